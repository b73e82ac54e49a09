/*
 * Holds one plate read from a camera, filled through SetLic. Equality uses only the camera ip and
 * the plate, so id, time and status play no part when nodes are compared or used as dictionary
 * keys. Clone gives a shallow copy.
 */
using System;

namespace parkMonitor.entity
{
    /// <summary>
    /// 号牌机节点：号牌机ip、闸机口编号、识别到的号牌、识别时间与状态。
    /// 同一号牌机读到的同一号牌视为相等，与时间无关。
    /// </summary>
    public class NumberMachineNode : ICloneable
    {
        public string ip;
        public int id;
        public string LicenseNum;
        public string TimeRecord;
        public EnumNumberMachineStatus status;

        public NumberMachineNode()
        {
        }

        public NumberMachineNode(string ip, int id, string license, string time, int status)
        {
            SetLic(ip, id, license, time, status);
        }

        public void SetLic(string ip, int id, string license, string time, int status)
        {
            this.ip = ip;
            this.id = id;
            this.LicenseNum = license;
            this.TimeRecord = time;
            // The int is cast without a range check, so a value outside the enum is stored as it
            // is.
            this.status = (EnumNumberMachineStatus)status;
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            NumberMachineNode other = obj as NumberMachineNode;
            return other != null && ip == other.ip && LicenseNum == other.LicenseNum;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so equal nodes always hash alike.
            return (ip + "|" + LicenseNum).GetHashCode();
        }
    }
}
