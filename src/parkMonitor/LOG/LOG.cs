namespace parkMonitor.LOG
{
    /// <summary>
    /// No explicit values, so reordering members changes their numbers (database is 0).
    /// </summary>
    public enum LogType
    {
       database,  // 数据
       process    // 流程
    }

    /// <summary>
    /// Values follow declaration order from 0; insert new members at the end to keep existing
    /// numbers.
    /// </summary>
    public enum LogFile
    {
        LOG, RESET, ERROR, WARNING, INFO, ERROR_NUMBERPLATE
    }
}
