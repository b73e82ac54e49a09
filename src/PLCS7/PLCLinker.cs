/*
 * Links to an S7 PLC through S7.Net by reading and writing raw byte ranges of three data blocks
 * and decoding them by hand at fixed offsets. ReadFromPLC returns boxed structs: either the main
 * block followed by one per terminal, or one per space. PLCUpdate casts these back. WriteToPLC
 * encodes only the fields the central controller sets. Connect, read and write all lock the Plc
 * instance, so a reconnect cannot interleave with a read or write from another thread.
 */
using parkMonitor.LOG;
using S7.Net;
using System;
using System.Collections.Generic;

namespace PLCS7
{
    /// <summary>
    /// S7 PLC的连接。数据块中的值为大端序，布局（字节偏移）：
    /// 状态块：主块 numMachineLaunch 0, parkingRunning 2, processCompleted 4, terminalID 6, fetchingRunning 8；
    ///         其后每个终端26字节：terminalID 0, terminalStatus 2, btnStatus 4, receiptNum 6, licenseCodeA-D 10/14/18/22
    /// 终端块：licenseReceived 0；其后每个终端8字节：paymentStatus 0, licVerification 2, parkingFee 4, userType 6
    /// 车位块：每个车位14字节：parkingSpace 0, coordX 2, coordY 4, floorNo 6, spaceStatus 8, receiptNum 10
    /// 终端按 terminalID 从1起依次排列。
    /// </summary>
    public class PLCLinker : AbstractPLCLinker
    {
        /// <summary>
        /// Byte sizes of one record in each block; they must match the PLC layout because offsets
        /// are size times index. For example, terminal 3's state record starts at 10 + 26 * 2 = 62.
        /// </summary>
        private const int MAIN_SIZE = 10;
        private const int TERMINAL_STATE_SIZE = 26;
        private const int LICENSE_RECEIVED_SIZE = 2;
        private const int TERMINAL_OUTPUT_SIZE = 8;
        private const int PARKING_SPACE_SIZE = 14;

        private readonly Plc plc;
        private readonly int stateDB;
        private readonly int terminalDB;
        private readonly int parkingSpaceDB;
        /// <summary>
        /// Every read covers exactly this many terminals or spaces, whatever the PLC block actually
        /// holds.
        /// </summary>
        private readonly int terminalCount;
        private readonly int parkingSpaceCount;

        public PLCLinker(CpuType cpu, string ip, short rack, short slot, int stateDB, int terminalDB, int parkingSpaceDB, int terminalCount, int parkingSpaceCount)
        {
            plc = new Plc(cpu, ip, rack, slot);
            this.stateDB = stateDB;
            this.terminalDB = terminalDB;
            this.parkingSpaceDB = parkingSpaceDB;
            this.terminalCount = terminalCount;
            this.parkingSpaceCount = parkingSpaceCount;
            // Connects at construction. A failure is only logged, so the object is still created
            // and callers must check reads for null.
            PLCConnect();
        }

        public override bool isConnected
        {
            get { return plc.IsConnected; }
        }

        public override void PLCConnect()
        {
            lock (plc)
            {
                try
                {
                    // Closes before opening so that a broken link is dropped first. This lets
                    // PLCUpdate call PLCConnect again after every failed read.
                    plc.Close();
                    plc.Open();
                }
                catch (Exception ex)
                {
                    Log.WriteLog(LogType.process, LogFile.ERROR, "PLC连接失败");
                    Console.WriteLine("PLC连接失败，" + ex.Message);
                }
            }
        }

        public override List<object> ReadFromPLC(PLCDataType dataType)
        {
            List<object> res = new List<object>();
            try
            {
                lock (plc)
                {
                    if (dataType == PLCDataType.parkingSpace)
                    {
                        // One request covers the whole block, for example 14 bytes * 50 spaces =
                        // 700 bytes, and each field is sliced out of that buffer.
                        byte[] b = plc.ReadBytes(DataType.DataBlock, parkingSpaceDB, 0, PARKING_SPACE_SIZE * parkingSpaceCount);
                        for (int i = 0; i < parkingSpaceCount; i++)
                        {
                            int o = PARKING_SPACE_SIZE * i;
                            res.Add(new ParkingSpaceStru
                            {
                                parkingSpace = Int16At(b, o),
                                coordX = Int16At(b, o + 2),
                                coordY = Int16At(b, o + 4),
                                floorNo = Int16At(b, o + 6),
                                spaceStatus = Int16At(b, o + 8),
                                receiptNum = Int32At(b, o + 10)
                            });
                        }
                    }
                    else
                    {
                        // Reads the main block and all terminal state records in one request; with
                        // 2 terminals that is 10 + 26 * 2 = 62 bytes.
                        byte[] b = plc.ReadBytes(DataType.DataBlock, stateDB, 0, MAIN_SIZE + TERMINAL_STATE_SIZE * terminalCount);
                        // licenseReceived is not in this block, so it stays 0 in the returned
                        // struct.
                        res.Add(new MainBlockStru
                        {
                            numMachineLaunch = Int16At(b, 0),
                            parkingRunning = Int16At(b, 2),
                            processCompleted = Int16At(b, 4),
                            terminalID = Int16At(b, 6),
                            fetchingRunning = Int16At(b, 8)
                        });
                        // Terminal i's record starts at 10 + 26 * i. For example, i = 1 gives 36,
                        // so that terminal's licenseCodeA is read at 46.
                        for (int i = 0; i < terminalCount; i++)
                        {
                            int o = MAIN_SIZE + TERMINAL_STATE_SIZE * i;
                            // paymentStatus, licVerification, parkingFee and userType belong to
                            // the terminal block and are not read here, so they come back as 0.
                            res.Add(new TerminalStru
                            {
                                terminalID = Int16At(b, o),
                                terminalStatus = Int16At(b, o + 2),
                                btnStatus = Int16At(b, o + 4),
                                receiptNum = Int32At(b, o + 6),
                                licenseCodeA = Int32At(b, o + 10),
                                licenseCodeB = Int32At(b, o + 14),
                                licenseCodeC = Int32At(b, o + 18),
                                licenseCodeD = Int32At(b, o + 22)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("读取PLC失败，" + ex.Message);
                // Any exception gives null rather than a partial list, and PLCUpdate treats null
                // as the signal to reconnect.
                return null;
            }
            return res;
        }

        /// <summary>
        /// MainBlockStru 写 licenseReceived；TerminalStru 以 terminal 写该终端的四个输出，以 stateInfo 写其 btnStatus
        /// </summary>
        public override bool WriteToPLC(object obj, PLCDataType dataType)
        {
            try
            {
                lock (plc)
                {
                    // A boxed MainBlockStru writes only licenseReceived: 2 bytes at offset 0 of
                    // the terminal block. dataType is ignored in this case.
                    if (obj is MainBlockStru)
                    {
                        byte[] b = new byte[LICENSE_RECEIVED_SIZE];
                        PutInt16(b, 0, ((MainBlockStru)obj).licenseReceived);
                        plc.WriteBytes(DataType.DataBlock, terminalDB, 0, b);
                    }
                    else
                    {
                        // Any object other than a MainBlockStru is cast to TerminalStru. Another
                        // type throws InvalidCastException, which the catch turns into false.
                        TerminalStru ts = (TerminalStru)obj;
                        if (dataType == PLCDataType.terminal)
                        {
                            byte[] b = new byte[TERMINAL_OUTPUT_SIZE];
                            PutInt16(b, 0, ts.paymentStatus);
                            PutInt16(b, 2, ts.licVerification);
                            PutInt16(b, 4, ts.parkingFee);
                            PutInt16(b, 6, ts.userType);
                            // Terminal IDs count from 1, so terminal 3's outputs go to 2 + 8 * 2 =
                            // 18 through 25. An ID of 0 would give offset -6.
                            plc.WriteBytes(DataType.DataBlock, terminalDB, LICENSE_RECEIVED_SIZE + TERMINAL_OUTPUT_SIZE * (ts.terminalID - 1), b);
                        }
                        else
                        {
                            byte[] b = new byte[2];
                            PutInt16(b, 0, ts.btnStatus);
                            // Writes only btnStatus, which sits 4 bytes into the terminal's state
                            // record; terminal 2 gives 10 + 26 + 4 = 40. Every dataType other than
                            // terminal lands here.
                            plc.WriteBytes(DataType.DataBlock, stateDB, MAIN_SIZE + TERMINAL_STATE_SIZE * (ts.terminalID - 1) + 4, b);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog(LogType.process, LogFile.ERROR, "写入PLC失败");
                Console.WriteLine("写入PLC失败，" + ex.Message);
                return false;
            }
            return true;
        }

        private static short Int16At(byte[] b, int o)
        {
            // Big-endian: bytes 0x01, 0x2C give 300. The cast to short keeps the sign, so 0xFF,
            // 0xFE gives -2.
            return (short)(b[o] << 8 | b[o + 1]);
        }

        private static int Int32At(byte[] b, int o)
        {
            // Big-endian: 0x00, 0x01, 0x00, 0x00 gives 65536. Shifting the top byte by 24 already
            // sets the int's sign bit, so no cast is needed.
            return b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
        }

        private static void PutInt16(byte[] b, int o, short v)
        {
            // Writes the high byte first to match the PLC's order; the byte casts keep the low 8
            // bits, so -2 becomes 0xFF, 0xFE.
            b[o] = (byte)(v >> 8);
            b[o + 1] = (byte)v;
        }
    }
}
