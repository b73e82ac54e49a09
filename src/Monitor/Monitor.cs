/*
 * Holds process-wide static state for the parking monitor: the PLC link, the remote and local
 * database operations, the broadcast board, the number-machine linker, the web server and the
 * settings that SystemInitializer.Init loads into these static members. Start needs a non-zero
 * window handle; it runs Init and PLCUpdate on two separate tasks with no ordering between them.
 * Stop hands shutdown to the same SystemInitializer. The sysInfo helpers query WMI for a readable
 * host summary. GetParkingRecords reads the local database and so depends on Init having created
 * localDBOper.
 */
using BroadcastModule;
using db;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NumMachine;
using parkMonitor.language;
using parkMonitor.LOG;
using parkMonitor.model;
using parkMonitor.tools;
using PLCS7;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Management;
using System.Net;
using System.Threading.Tasks;
using WebServer;


namespace Monitor {
    public partial class Monitor: IMonitor {
        public static bool globalStatus;
        /// <summary>
        /// Set by SystemInitializer.Init to the next stage it attempts (1 to 5), so after an early
        /// return it names the stage that failed.
        /// </summary>
        public static int initializeState;  

        /// <summary>
        /// Created by PLCInit on its first pass and kept across later retries.
        /// </summary>
        public static PLCS7.AbstractPLCLinker PLC;
        public static DBOperation remoteDBOper;
        /// <summary>
        /// Also used as the lock object in GetParkingRecords, so it must be created before that
        /// method is called.
        /// </summary>
        public static DBOperation localDBOper;

        public static BroadcastBoard allInOneMachine;
        public static INumMachineLinker numMachineLinker;
        public static IntPtr flpHandle;
        public static IWebServer webServer;
        internal static SystemInitializer sysInitializer;

        #region commonStructs
        public static Monitor ins { get; set; }
        public static string plcIPAddr { get; set; }
        public static int plcRack { get; set; }
        public static int plcSlot { get; set; }
        /// <summary>
        /// Filled by splitting the plcDatablockId setting on commas; PLCInit parses the first three
        /// entries as integers.
        /// </summary>
        public static string[] plcDatablockConfig { get; set; }//PLC的初始化；
        public static int plcTerminalCount { get; set; }
        public static int plcParkingSpaceCount { get; set; }
        public static int plcRefreshInterval { get; set; }
        /// <summary>
        /// Set to true by Stop before the subsystems are shut down.
        /// </summary>
        private bool isClosing;
        public static MainBlockStru mainBlockInfo { get; set; }
        public static List<ParkingSpaceStru> parkingSpaceInfo { get; set; }
        public static String allInOneMachineIP { get; set; }
        public static int allInOneMachinePort { get; set; }
        public static int webPort { get; set; }
        public static int garageID;
        #endregion

        #region sysInfo
        /// <summary>
        /// 获取CPU名称
        /// </summary>
        /// <returns></returns>
        static private string getCPUName() {
            try {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc) {
                    return mo["Name"].ToString();
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Falls back to "Windows 10" when WMI fails. For a Name such as "Microsoft Windows 10
        /// Pro|C:\WINDOWS|...", only the text before the first '|' is kept and "Microsoft" is
        /// removed, which gives "Windows 10 Pro".
        /// </summary>
        public static String getOsVersion() {
           String osVersion = "Windows 10";
           try {
               ManagementClass mc = new ManagementClass("Win32_OperatingSystem");
               ManagementObjectCollection moc = mc.GetInstances();
               foreach (ManagementObject mo in moc) {
                   String[] os = mo["Name"].ToString().Split('|');
                   osVersion = os[0].Replace("Microsoft","").Trim();
                    break;
               }
           }
            catch { }
            return osVersion;
        }

        public static String getGPUName() {
            try {
                ManagementClass ManClass = new ManagementClass("Win32_VideoController");
                ManagementObjectCollection ManCollect = ManClass.GetInstances();
                    foreach (ManagementObject obj in ManCollect) {
                        return obj["VideoProcessor"].ToString();
                     }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Adds up the Capacity of every memory module and returns "-GB" if any value fails to
        /// parse. The WMI query is outside any try, so its exceptions reach the caller. For
        /// example, two 8589934592-byte modules give 17179869184 / 0x40000000 = 16, returned as
        /// "16.0GB".
        /// </summary>
        public static String getMenSize() {

            ManagementObjectSearcher searcher = new ManagementObjectSearcher();
            searcher.Query = new SelectQuery("Win32_PhysicalMemory", "", new string[] { "Capacity" });
            ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator();

            long total = 0;
            while (enumerator.MoveNext()) {
                ManagementBaseObject current = enumerator.Current;
                if (current.Properties["Capacity"].Value != null) {
                    try {
                        total += long.Parse(current.Properties["Capacity"].Value.ToString());
                    } catch {
                        return "-GB";
                    }
                }
            }
            return ((double)total / 0x40000000).ToString("0.0") + "GB";
        }

        /// <summary>
        /// Each new instance stores the handle statically and replaces the shared parking-space
        /// list and main-block info.
        /// </summary>
        public Monitor(IntPtr flpHandle) {
            Monitor.flpHandle = flpHandle;
            parkingSpaceInfo = new List<ParkingSpaceStru>();
            mainBlockInfo = new MainBlockStru();
        }

        public void DisplayPLCInfo() {

        }

        public void DisplayTerminalState() {

        }

        public void DisplayLicensePlate() {

        }

        public void DisplayImage() {

        }

        /// <summary>
        /// Every entry is followed by a blank line. If a helper throws, such as getMenSize, the
        /// text built up to that entry is returned.
        /// </summary>
        public static String GetSysInfo()
        {
            String res = "";
            Language language = Language.ins;
            try
            {
                String ED = "\r\n";
                res += language.autoPackSys + " " + language.centralPort + ED + ED;
                res += language.version + "：" + SysConst.version() + ED + ED;
                res += language.hostNmae + "：" + Dns.GetHostName() + ED + ED;
                res += language.os + "：" + getOsVersion() + ED + ED;
                res += language.cpu + "：" + getCPUName() + ED + ED;
                res += language.mem + "：" + getMenSize() + ED + ED;
                res += language.gpu + "：" + getGPUName() + ED + ED;
            }
            catch (Exception e)
            {

            }
            return res;
        }
        #endregion
        #region orders and records
        /// <summary>
        /// Matches on the text prefix of realParkTime, so this covers three calendar days (today,
        /// yesterday and the day before) rather than the last 72 hours. It relies on realParkTime
        /// starting with a yyyy-MM-dd date.
        /// </summary>
        public static List<object[]> GetParkingRecords() {
            DateTime now = DateTime.Now;
            DateTime yesterday = DateTime.Now - new TimeSpan(1, 0, 0, 0);
            DateTime dayBeforeYesterday = DateTime.Now - new TimeSpan(2, 0, 0, 0);
            List<object[]> res = new List<object[]>();
            string strSQL = "select parkingRecordsID,userID,numberPlate,parkingSpaceID,realParkTime,realGetTime,receiptNum,parkingPrice from parkingrecords where realParkTime like '" + yesterday.ToString("yyyy-MM-dd") + "%' or realParkTime like '" + now.ToString("yyyy-MM-dd") + "%' or realParkTime like '" + dayBeforeYesterday.ToString("yyyy-MM-dd") + "%';";

            // Serializes use of the local database with any other code that locks the same object.
            lock (localDBOper)
            {
                try
                {
                    MySqlDataAdapter adapter = localDBOper.Display(strSQL);
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    DataTable dt = ds.Tables[0];
                    for (int i = 0; i < dt.Rows.Count; i++) {
                        // The query selects eight columns, so slots 8 and 9 of each row stay null.
                        object[] tmp = new object[10];
                        for (int j = 0; j < dt.Columns.Count; j++) {
                            tmp[j] = dt.Rows[i][j];
                        }
                        res.Add(tmp);
                    }
                    adapter.Dispose();
                }catch (Exception e)
                {
                    // A failure is printed and the method then returns whatever rows were added
                    // before it, usually none.
                    System.Console.WriteLine(e.Message);
                }
            }
            // The query has no ORDER BY, so the database's row order is what gets reversed.
            res.Reverse();
            return res;  
        }

        public static List<object[]> GetOrderRecords()
        {
            return null;
        }
        #endregion

        //外部应用控制相关函数
        //启动主体系统
        public void Start() {
            // Does nothing when the handle is zero.
            if (Monitor.flpHandle != IntPtr.Zero) {
                // The initializer is created once and reused on later calls.
                if (Monitor.sysInitializer == null) {
                    Monitor.sysInitializer = new SystemInitializer();
                }

                // Init runs on a worker thread, so Start returns before initialization finishes.
                Task.Factory.StartNew(() => {
                    Monitor.sysInitializer.Init(Monitor.flpHandle);

                });

                // Runs at the same time as Init, not after it.
                Task.Factory.StartNew(() => {
                    this.PLCUpdate();

                });
            }
        }

        //关闭主体系统
        public void Stop()
        {
            this.isClosing = true;
            Monitor.sysInitializer.Stop();
        }
    }

}
