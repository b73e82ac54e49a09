/*
 * Reads the application settings into Monitor's static fields. It then brings up the subsystems in
 * a fixed order: PLC, then the remote and local database pools, then the web server, then the
 * payment scheme, number machine, broadcast board and terminal. After each stage it advances
 * Monitor.initializeState, and it returns at the first stage that fails. Stop releases each
 * subsystem that Init managed to create.
 */
using db;
using parkMonitor.language;
using parkMonitor.LOG;
using parkMonitor.tools;
using PLCS7;
using S7.Net;
using System;
using System.Collections.Concurrent;
using System.Configuration;

namespace Monitor
{
    class SystemInitializer
    {
        /// <summary>
        /// 系统初始化，initializeState 记录初始化进度：0:加载配置文件错误 1：plc初始化失败 2：数据库初始化失败
        /// 3：web服务器初始化失败 4：其他初始化失败 5：初始化成功
        /// </summary>
        internal void Init(IntPtr flpHandle)
        {
            // 系统初始化
            Log.WriteLog(LogType.process, LogFile.INFO, "***************** 初始化开始 ****************");
            //初始化配置中重要内容
            bool flag = false;
            //重试次数
            int retryCount = 0;
            string remoteDBConnStr = null;
            string localDBConnStr = null;
            int dbTimeout;
            // Measures only runs that reach the end of Init; early returns never call EndTiming.
            MyTimer timer = new MyTimer();
            timer.StartTiming();
            try
            {
                // Convert.ToInt32 turns a missing setting into 0. A retryCount of 0 makes PLCInit
                // run no passes and return false.
                retryCount = Convert.ToInt32(ConfigurationManager.AppSettings.Get("retryCount"));
                remoteDBConnStr = ConfigurationManager.AppSettings.Get("remoteDBConnStr");
                localDBConnStr = ConfigurationManager.AppSettings.Get("localDBConnStr");

                dbTimeout = Convert.ToInt32(ConfigurationManager.AppSettings.Get("DBtimeout"));
                //依次加载PLC的属性
                Monitor.plcIPAddr = ConfigurationManager.AppSettings.Get("plcIpAddress");
                Monitor.plcRack = Convert.ToInt32(ConfigurationManager.AppSettings.Get("plcRack"));
                Monitor.plcSlot = Convert.ToInt32(ConfigurationManager.AppSettings.Get("plcSlot"));
                // A missing plcDatablockId makes Split throw; the catch below then ends Init.
                Monitor.plcDatablockConfig = ConfigurationManager.AppSettings.Get("plcDatablockId").Split(',');
                Monitor.plcTerminalCount = Convert.ToInt32(ConfigurationManager.AppSettings.Get("plcTerminalCount"));
                Monitor.plcParkingSpaceCount = Convert.ToInt32(ConfigurationManager.AppSettings.Get("plcParkingSpaceCount"));
                Monitor.plcRefreshInterval = Convert.ToInt32(ConfigurationManager.AppSettings.Get("plcRefreshInterval"));

                Monitor.allInOneMachineIP = ConfigurationManager.AppSettings.Get("allInOneMachineIP");//allInOne机ip地址
                Monitor.allInOneMachinePort = Convert.ToInt32(ConfigurationManager.AppSettings.Get("allInOneMachinePort"));//allInOne机端口地址
                Monitor.webPort = Convert.ToInt32(ConfigurationManager.AppSettings.Get("webPort"));//web端口

                Monitor.garageID = Convert.ToInt32(ConfigurationManager.AppSettings.Get("garageID")); //当前停车场ID
                // Marks that the settings loaded, so a failure from here on is reported as a PLC
                // stage failure.
                Monitor.initializeState = 1;
                flag = true;
            }
            catch (Exception e)
            {
                // initializeState keeps its previous value, which is 0 on a first run because
                // static ints default to 0.
                Console.WriteLine("初始化，" + e.Message);
                return;
            }

            // flag is true at this point, so the result is just that of PLCInit. An exception from
            // PLCInit, such as a bad datablock entry, leaves Init and faults the task that Start
            // created.
            flag = flag && this.PLCInit(retryCount);
            if (!flag)
            {
                return;
            }
            Monitor.initializeState = 2;

            //数据库的初始化
            Monitor.remoteDBOper = new DBOperation(remoteDBConnStr, dbTimeout);
            Monitor.localDBOper = new DBOperation (localDBConnStr, dbTimeout);

            // The && short-circuits, so if the remote pool fails the local pool is never
            // initialized.
            flag = flag && Monitor.remoteDBOper.InitConnPooling(10);
            flag = flag && Monitor.localDBOper.InitConnPooling(10);

            if (!flag)
            {
                return;
            }
            Monitor.initializeState = 3;

            //webserver
            Monitor.webServer = new WebServer.CentralForWeb();
            // flag is now decided by the web server alone.
            flag = Monitor.webServer.Start(Monitor.webPort);
            if (!flag)
            {
                return;
            }
            Monitor.initializeState = 4;
            
            Terminal.PaymentScheme.ins = Terminal.PaymentScheme.GetCurrentPaymentScheme(1);

            // The number machine receives the same window handle that was passed to Start.
            Monitor.numMachineLinker = new NumMachine.NumMachineLinker(flpHandle);
            Monitor.numMachineLinker.Start();
            
            Monitor.allInOneMachine = new BroadcastModule.BroadcastBoard (Monitor.allInOneMachineIP, Monitor.allInOneMachinePort,10);

            Terminal.Terminal.Start();
            
            if (!flag)
            {
                return;
            }

            // Only successful runs reach this line.
            Monitor.initializeState = 5;
            timer.EndTiming();
            Console.WriteLine("初始化耗时：" + timer.GetInterval().TotalSeconds);
            Log.WriteLog(LogType.process, LogFile.INFO, "初始化完成");

            // Every failure path returns earlier, so initializeState is 5 here and only the
            // success message is printed.
            switch (Monitor.initializeState)
            {
                case 0:
                    Console.WriteLine("配置文件读写异常");
                    break;
                case 1:
                    Console.WriteLine("PLC初始化异常");
                    break;
                case 2:
                    Console.WriteLine("数据库初始化异常");
                    break;
                case 3:
                    Console.WriteLine("webServer初始化异常");
                    break;
                case 4:
                    Console.WriteLine("其他异常");
                    break;
                case 5:
                    Console.WriteLine("初始化成功");
                    break;
            }
        }

        /// <summary>
        /// The first pass only constructs the linker, and later passes check the connection or
        /// reconnect. The connection is checked once more after the last pass, so a linker that
        /// connected on construction or on the last reconnect counts as connected.
        /// </summary>
        internal bool PLCInit(int retryCount)
        {
            int i = retryCount;
            // The condition i-- > 0 runs exactly retryCount passes. For example, with 3 passes the
            // first builds the linker and the second and third check or reconnect. With zero or a
            // negative count, PLC stays null and the final check returns false.
            while (i-- > 0)
            {
                if (Monitor.PLC == null)
                {
                    // Fewer than three datablock entries, or non-numeric ones, throw here; the
                    // exception is not caught inside PLCInit.
                    Monitor.PLC = new PLCLinker(
               CpuType.S71500,
               Monitor.plcIPAddr,
               (short)Monitor.plcRack,
               (short)Monitor.plcSlot,
               int.Parse(Monitor.plcDatablockConfig[0]),
               int.Parse(Monitor.plcDatablockConfig[1]),
               int.Parse(Monitor.plcDatablockConfig[2]),
               Monitor.plcTerminalCount,
               Monitor.plcParkingSpaceCount);
                }
                else
                {
                    if (Monitor.PLC.isConnected)
                    {
                        return true;
                    }
                    // The result of this reconnect is only seen on the next pass or in the final
                    // check.
                    Monitor.PLC.PLCConnect();
                }
            }

            return Monitor.PLC != null && Monitor.PLC.isConnected;
        }

        /// <summary>
        /// Every subsystem reference is null-checked, because Init may have returned before
        /// creating it.
        /// </summary>
        internal void Stop()
        {
            if (Monitor.numMachineLinker != null)
            {
                Monitor.numMachineLinker.Stop();
            }
            if (Monitor.webServer != null)
            {
                Monitor.webServer.Stop();
            }
            if (Monitor.remoteDBOper != null)
            {
                Monitor.remoteDBOper.DBClose();
            }
            if (Monitor.localDBOper != null)
            {
                Monitor.localDBOper.DBClose();
            }
            Terminal.Terminal.Stop();
        }
    }
}
