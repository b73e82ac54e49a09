/*
 * Value types that mirror the PLC data blocks, plus the enum that selects which block a read or
 * write targets. Field values are filled and written by PLCLinker at fixed byte offsets.
 * MainBlockStru and TerminalStru each hold fields from the state block next to fields that the
 * central controller writes to the terminal block.
 */
using System;

namespace PLCS7
{
    /// <summary>
    /// PLC数据块：状态块由PLC写入，终端块由中控写入，车位块由PLC写入
    /// </summary>
    public enum PLCDataType
    {
        /// <summary>
        /// ReadFromPLC treats every value other than parkingSpace like stateInfo, so a read with
        /// terminal also returns the state block.
        /// </summary>
        stateInfo,      // 状态块：主块与各终端状态
        terminal,       // 终端块：号牌接收结果与各终端的输出
        parkingSpace    // 车位块
    }

    /// <summary>
    /// 主块；licenseReceived 在终端块中，其余在状态块中
    /// </summary>
    public struct MainBlockStru
    {
        public Int16 numMachineLaunch;
        public Int16 parkingRunning;
        public Int16 processCompleted;
        public Int16 terminalID;
        public Int16 fetchingRunning;
        public Int16 licenseReceived;
    }

    /// <summary>
    /// 终端；paymentStatus、licVerification、parkingFee、userType 在终端块中，其余在状态块中
    /// </summary>
    public struct TerminalStru
    {
        public Int16 terminalID;
        public Int16 terminalStatus;
        public Int16 btnStatus;
        public Int32 receiptNum;
        public Int32 licenseCodeA;
        public Int32 licenseCodeB;
        public Int32 licenseCodeC;
        public Int32 licenseCodeD;
        public Int16 paymentStatus;
        public Int16 licVerification;
        public Int16 parkingFee;
        public Int16 userType;
    }

    /// <summary>
    /// 车位
    /// </summary>
    public struct ParkingSpaceStru
    {
        public Int16 parkingSpace;
        public Int16 coordX;
        public Int16 coordY;
        public Int16 floorNo;
        public Int16 spaceStatus;
        public Int32 receiptNum;
    }
}
