namespace parkMonitor.entity
{
    /// <summary>
    /// 号牌机状态
    /// </summary>
    public enum EnumNumberMachineStatus
    {
        /// <summary>
        /// Offline is 0, the default value of the enum, so an unset field reads as Offline.
        /// </summary>
        Offline = 0, // 离线
        Normal = 1   // 正常
    }
}
