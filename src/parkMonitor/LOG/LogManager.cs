using System;
using System.Collections.Generic;
using System.Text;
using System.IO; //IO命名空间下包含了执行io操作的类
using System.Configuration;
using parkMonitor.model;

namespace parkMonitor.LOG
{
    public class LogManager                                                          //声明一个公共类LogManager
    {
        //全局声明
        public static string logAddress;                                             //声明log文件存储路径变量
        public static string logAddressStr = "LogAddress";                           //声明log文件存储路径变量字符串，和app.config配置中的变量相关
        private string logFileExtName = "log";                                       //声明log文件后缀名log
        private System.Text.Encoding logFileEncoding = Encoding.UTF8;                //声明log文件编码为UTF-8
        private string logFileName = string.Empty;                                   //声明初始log文件名
        private static object obj = new object();                                    //声明对象锁
        private string logPath = "";                                                 //声明初始化log存储文件夹名
        private bool writeLogTime = true;                                            //声明初始化log日志记录时间
        private DateTime time;                                                       //声明log文件夹的变量时间，用于创建新的文件夹命名
        private bool writeStatus;                                                    //声明log文件写入操作状态

        public static void Init()
        {                                                                             //静态方法，从配置中读取log文件存储路径
            try
            {
                LogManager.logAddress = ConfigurationManager.AppSettings[logAddressStr];//通过字符串得到log文件存储路径
            }
            catch
            {
                Console.WriteLine("配置文件有误");                                       //如果出错则报打印配置文件有误
            }

        }
                                   
        public string CreateLogPath()
        {                                                                             //该方法用于创建当前log日志文件夹
            //当logPath为空或logPath不是时间文件夹时，创建一个新的log文件夹地址，以本机的时间命名
            if (logPath == null || logPath == string.Empty || time.ToString("yyyy-MM-dd") != DateTime.Now.ToString("yyyy-MM-dd"))
            {
                try
                {
                    time = DateTime.Now;                                                                   //记录当前时间
                    logPath = Path.Combine(logAddress, time.ToString("yyyy-MM-dd"));                       //通过路径合成和时间命名得到新的log文件的文件名
                }
                catch
                {
                    Console.WriteLine("路径合成失败");                                                       //路径合成失败时报错打印路径合成失败
                }
            }

            if (!logPath.EndsWith("\\"))
            {                                                                                             //如果log文件名不以"\\"结尾，则后面加上"\\"
                logPath += "\\";
            }
                                                    

            if (!Directory.Exists(logPath))
            {                                                                                             //判断log文件夹是否存在，如果不存在则创建该log文件夹
                try
                {
                    Directory.CreateDirectory(logPath);
                }
                catch
                {
                    Console.WriteLine("创建文件路径失败");
                }
            }

            return logPath;                                                                               //返回log文件夹名
        }
        public void WriteLog(LogType logType, string logFile, string msg)
        {                                                                                                 //以日志类型、日志记录文件签名、日志记录文件信息的方式创建文件

            CreateLogPath();                                                                              //创建文件文件夹
            lock (obj)
            {                                                                                             //声明对象锁

                try
                {
                    //声明log文件名为：文件夹名+日志类型 + 文件后缀名
                    logFileName = string.Format("{0}{1}.{2}", logPath,logType,logFileExtName);

                    using (StreamWriter sw = new StreamWriter(logFileName, true, logFileEncoding))
                    {
                        if (logType == LogType.database)
                        {
                            writeLogTime = false;
                        }
                        else
                        {
                            writeLogTime = true;
                        }

                        if (writeLogTime)                                                                //写入带时间的日志
                        {
                            sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:") + logFile + ":" + msg);
                        }
                        else                                                                             //写入不带时间的日志
                        {
                            sw.WriteLine(logFile + ":" + msg);
                        }
                    }
                }
                catch
                {
#if DEBUG
                    Console.WriteLine("写入日志文件失败");
#endif
                }
            }                                                                                                   //关闭对象锁
        }
        public void WriteLog(LogType logType, LogFile logFile, string msg)
        {                            //以LogFile枚举类型的日志类型记录文件
            this.WriteLog(logType, logFile.ToString(), msg);
        }
        public void WriteLog(LogType logType, string msg)
        {                                                                  //日志信息文件名为空
            this.WriteLog(logType, string.Empty, msg);
        }
        public void ReadLog(out string sqlStatus, out string sqlMsg, out int count)
        {                                                                                         //读取日志，返回数据库操作状态，数据库消息，和日志有多少行
            sqlStatus = null;                                                                     //初始化数据库状态为空
            sqlMsg = null;                                                                        //初始化数据库消息为空
            count = 0;                                                                            //初始化日志行数为0

            string nowTime = DateTime.Now.ToString("yyyy-MM-dd");                                 //获取现在的时间字符串并设置成对应的形式
            string dbLogAddress = LogManager.logAddress + "\\\\" + nowTime + "\\\\DATABASE.log";  //声明数据库登取日志文件的文件地址

            try
            {
                List<string> allLines = null;

                if (File.Exists(dbLogAddress))
                {
                    allLines = new List<string>(File.ReadAllLines(dbLogAddress));                     //确认文件是否存在，如果存在则把所有文件读取到字符串内
                }

                if (allLines != null)
                {                                                                                      //确认字符串不为空，如果不为空则读取第一行的文件
                    count = allLines.Count;
                    string config = allLines[0];

                    sqlStatus = config.Substring(0, 1);                                                //获取文件状态
                    sqlMsg = config.Substring(2, config.Length - 2);                                   //获取该项文件的错误信息

                    allLines.RemoveAt(0);                                                              //将该行删除
                    File.WriteAllLines(dbLogAddress, allLines.ToArray());                              //并将文件写回文件中
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);                                                            //打印错误字符串
            }

        }

    }
}
