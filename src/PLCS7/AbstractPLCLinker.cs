using System.Collections.Generic;

namespace PLCS7
{
    /// <summary>
    /// PLC连接：连接、读取数据块、写入中控设定的数据
    /// </summary>
    public abstract class AbstractPLCLinker
    {
        public abstract bool isConnected { get; }

        public abstract void PLCConnect();

        /// <summary>
        /// stateInfo 给出主块及其后的各终端，parkingSpace 给出各车位；读取失败时为 null
        /// </summary>
        public abstract List<object> ReadFromPLC(PLCDataType dataType);

        /// <summary>
        /// 只写中控设定的字段，失败时为 false
        /// </summary>
        public abstract bool WriteToPLC(object obj, PLCDataType dataType);
    }
}
