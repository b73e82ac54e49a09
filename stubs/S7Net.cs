// Stand-in for the S7 PLC library and for the Siemens S7 PLC itself (a device this machine lacks).
// Only the members that PLCS7.PLCLinker calls are here. The PLC at address ip is the folder
// plc/<ip>/ under the working directory, and its datablock n is the file plc/<ip>/DB<n>.bin: a
// person or a test plays the PLC by writing bytes into those files (big-endian, as S7 stores them).
using System;
using System.IO;

namespace S7.Net
{
    public enum CpuType
    {
        S71500
    }

    public enum DataType
    {
        DataBlock
    }

    public class Plc
    {
        private readonly string folder;
        private bool opened;

        public Plc(CpuType cpu, string ip, short rack, short slot)
        {
            folder = Path.GetFullPath(Path.Combine("plc", ip));
        }

        public bool IsConnected
        {
            get { return opened && Directory.Exists(folder); }
        }

        public void Open()
        {
            opened = false;
            if (!Directory.Exists(folder))
            {
                throw new IOException("PLC unreachable: " + folder + " does not exist");
            }
            opened = true;
        }

        public void Close()
        {
            opened = false;
        }

        /// <summary>
        /// Bytes past the end of the block file read as zeros.
        /// </summary>
        public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
        {
            byte[] res = new byte[count];
            using (FileStream fs = OpenBlock(db))
            {
                fs.Seek(startByteAdr, SeekOrigin.Begin);
                int read = 0, n;
                while (read < count && (n = fs.Read(res, read, count - read)) > 0)
                {
                    read += n;
                }
            }
            return res;
        }

        public void WriteBytes(DataType dataType, int db, int startByteAdr, byte[] value)
        {
            using (FileStream fs = OpenBlock(db))
            {
                fs.Seek(startByteAdr, SeekOrigin.Begin);
                fs.Write(value, 0, value.Length);
            }
        }

        private FileStream OpenBlock(int db)
        {
            if (!IsConnected)
            {
                throw new IOException("PLC not connected");
            }
            return new FileStream(Path.Combine(folder, "DB" + db + ".bin"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        }
    }
}
