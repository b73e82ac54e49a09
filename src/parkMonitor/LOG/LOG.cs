/*
 * Static Log owns one LogManager, created on first use of the class after LogManager.Init runs,
 * and funnels every WriteLog call through a lock on that instance.
 */
namespace parkMonitor.LOG
{
    public enum LogType
    {
       database,  // 数据
       process    // 流程
    }

    public enum LogFile
    {
        LOG, RESET, ERROR, WARNING, INFO, ERROR_NUMBERPLATE
    }

    /// <summary>
    /// 日志入口：第一次写入前由 LogManager.Init 读取日志目录，之后共用一个 LogManager
    /// </summary>
    public static class Log
    {
        private static readonly LogManager logManager = CreateLogManager();

        /// <summary>
        /// Init runs before the constructor, and the static initializer runs this only once.
        /// </summary>
        private static LogManager CreateLogManager()
        {
            LogManager.Init();
            return new LogManager();
        }

        public static void WriteLog(LogType logType, LogFile logFile, string msg)
        {
            lock (logManager)
            {
                logManager.WriteLog(logType, logFile, msg);
            }
        }
    }
}
