/*
 * Runs a garage's parking terminals. Background loops poll PLC state shared on Monitor.Monitor:
 * one verifies plates when a car is parked, one records finished parkings, and one computes and
 * reports the fee when a car is fetched. Start launches three polling tasks that each repeat, with
 * a pause of plcRefreshInterval, until Stop sets isClosing. Records and vehicle rows are written
 * to both the local and the remote database through localDBOper and remoteDBOper, and replies go
 * back to the PLC as TerminalStru and MainBlockStru writes. idLicMap carries the plate recorded
 * during verification to the completion loop, and termUsedMap allows one fetch task per terminal
 * at a time.
 */
using db;
using MySql.Data.MySqlClient;
using parkMonitor.LOG;
using PLCS7;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Terminal
{
    /// <summary>
    /// The park and fetch workflow uses only the static members and static methods below, so it
    /// runs without an instance of this class.
    /// </summary>
    public class Terminal
    {



        public void FeeCal( )
        {
        }
        #region 方法
        public void GetTerminalState()
        {

        }
        private object SearchPaymentScheme()
        {

            return null;
        }

        private void UpdateParkingRecords(int Object)
        {

        }
        /// <summary>
        /// 转义拼入SQL字符串的值
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Null becomes an empty string, so callers can concatenate the result directly. Any
            // other value is escaped by MySqlHelper.EscapeString for use inside a single-quoted
            // SQL literal.
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }
        /// <summary>
        /// 从车牌匹配对象中获得车牌
        /// </summary>
        /// <param name="ts"></param>
        /// <returns></returns>
        private static string GetLicenseFromTerm(TerminalStru ts)
        {
            // Each code field is turned into its raw bytes by BitConverter, in the machine's byte
            // order, and read as ASCII. licB and licC keep any zero bytes, while licD below is
            // stripped of them.
            string licB = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(ts.licenseCodeB));
            // The first two characters of licB are a mapped string. They are replaced by the
            // matching NumberPlateHeader from numberplatemapping, and kept as they are when no row
            // is found or the query throws.
            string licensePlate = licB.Substring(0, 2);
            string licBRest = licB.Substring(2);
            string licC = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(ts.licenseCodeC));

            byte[] licDBytes = BitConverter.GetBytes(ts.licenseCodeD);
            List<byte> licDChars = new List<byte>();
            // Zero bytes anywhere in licenseCodeD are dropped, so padding does not reach the plate
            // string.
            for (int i = 0; i < licDBytes.Length; i++)
            {
                if (licDBytes[i] != 0)
                {
                    licDChars.Add(licDBytes[i]);
                }
            }
            string licD = System.Text.Encoding.ASCII.GetString(licDChars.ToArray());
            // The log shows the raw codes before the header mapping is applied.
            Log.WriteLog(LogType.process, LogFile.INFO, string.Concat("已从终端", ts.terminalID, "获得号牌：", licB, licC, licD));
            string sql = "select NumberPlateHeader from numberplatemapping where mappedString = '" + EscapeSql(licensePlate) + "';";
            // localDBOper is locked for the query and for the reader's whole life, the same lock
            // UpdateAllParkingSpace and the fetch task take.
            lock (Monitor.Monitor.localDBOper)
            {
                MySqlDataReader reader = Monitor.Monitor.localDBOper.Query(sql);
                try
                {
                    if (reader != null)
                    {
                        if (reader.Read())
                        {
                            if (reader.HasRows)
                            {
                                licensePlate = reader.GetString("NumberPlateHeader");
                            }
                        }
                    }
                }
                catch { }
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
            // The result joins the mapped header, the rest of licB, licC and the zero-stripped
            // licD.
            return licensePlate + licBRest + licC + licD;
        }
        /// <summary>
        /// 仅在第一次程序启动时更新全部车位
        /// </summary>
        private static void UpdateAllParkingSpace()
        {
            // Every stored parking space ID is read first, so each entry of
            // Monitor.Monitor.parkingSpaceInfo can be sent either as an update or as an insert.
            // ParkCompleteSubProcess calls this after every completed parking.
            string sql1 = "select parkingSpaceID from parkingspace;";
            HashSet<int> havedParkingSpace = new HashSet<int>();

            lock (Monitor.Monitor.localDBOper)
            {
                // Rows are read while the lock is held, and the reader is closed before the lock
                // is released.
                MySqlDataReader reader = Monitor.Monitor.localDBOper.Query(sql1);

                if (reader != null)
                {
                    while (reader.Read())
                    {
                        if (reader.HasRows)
                        {
                            havedParkingSpace.Add(reader.GetInt32("parkingSpaceID"));
                        }
                    }
                }
                try
                {
                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                }
                catch { }
            }


            // sql1s collects updates for spaces already in the table and sql2s collects inserts
            // for new ones. Both write coordX, coordY, floorNo as parkingSpaceZ, and spaceStatus.
            List<string> sql1s = new List<string>();
            List<string> sql2s = new List<string>();
            // Example: if the table holds spaces 1 and 2 and parkingSpaceInfo lists 1, 2 and 3,
            // spaces 1 and 2 get updates and space 3 an insert. Spaces found only in the table are
            // left as they are.
            for (int i = 0; i < Monitor.Monitor.parkingSpaceInfo.Count; i++)
            {
                if (havedParkingSpace.Contains(Monitor.Monitor.parkingSpaceInfo[i].parkingSpace))
                {
                    //更新
                    sql1s.Add(string.Concat(new object[]{"update parkingspace set parkingSpaceX = ", Monitor.Monitor.parkingSpaceInfo[i].coordX, ",parkingSpaceY = ", Monitor.Monitor.parkingSpaceInfo[i].coordY, ",parkingSpaceZ = ", Monitor.Monitor.parkingSpaceInfo[i].floorNo, ",parkingSpaceState = ", Monitor.Monitor.parkingSpaceInfo[i].spaceStatus, " where (parkingSpaceID = ", Monitor.Monitor.parkingSpaceInfo[i].parkingSpace, ");"}));
                }
                else
                {
                    //插入
                    sql2s.Add(string.Concat(new object[]{"insert into parkingspace (parkingSpaceID,parkingSpaceX,parkingSpaceY,parkingSpaceZ,parkingSpaceState) values (", Monitor.Monitor.parkingSpaceInfo[i].parkingSpace, ",", Monitor.Monitor.parkingSpaceInfo[i].coordX, ",", Monitor.Monitor.parkingSpaceInfo[i].coordY, ",", Monitor.Monitor.parkingSpaceInfo[i].floorNo, ",", Monitor.Monitor.parkingSpaceInfo[i].spaceStatus, ");"}));
                }
            }
            // Updates run before inserts, both under the localDBOper lock. A failure is logged and
            // printed rather than thrown, so the park-completion loop carries on.
            try
            {
                lock (Monitor.Monitor.localDBOper)
                {
                    Monitor.Monitor.localDBOper.UpdateTransaction(sql1s);
                    Monitor.Monitor.localDBOper.Insert(sql2s);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog(LogType.process, LogFile.ERROR, "更新本地所有车位异常");
                Console.WriteLine("更新本地所有车位异常" + ex.Message);
            }

        }
        /// <summary>
        /// Upserts the vehicle row for plate lic in the local database, or in the remote one when
        /// remote is true. An existing row always gets vehiclepParkState = state. With park set and
        /// a positive parkingRecordsID it also gets parkingRecordsID, plus parkingSpaceID when that
        /// is non-zero. A missing row is inserted only when park is true. For a fetch, a missing
        /// row is logged as an error and nothing is written. An empty plate does nothing at all.
        /// </summary>
        private static void UpdateVehicle(string lic, int state, int parkingRecordsID, bool park, bool remote, int parkingSpaceID)
        {
            if (lic != "")
            {
                // The plate is escaped once here, and the escaped value is used in both the select
                // and the later update or insert.
                lic = EscapeSql(lic);
                string sql1 = "select * from vehicle where numberPlate = '" + lic + "';";
                MySqlDataReader reader;
                // No lock is taken inside this method. The fetch task holds the matching database
                // object's lock around its calls.
                if (!remote)
                {
                    reader = Monitor.Monitor.localDBOper.Query(sql1);
                }
                else
                {
                    reader = Monitor.Monitor.remoteDBOper.Query(sql1);
                }
                if (reader != null)
                {
                    if (reader.Read())
                    {
                        if (reader.HasRows)
                        {
                            try
                            {
                                // The reader is closed before the update is sent through the same
                                // database object.
                                reader.Close();
                                reader.Dispose();
                            }
                            catch { }
                            //已存在于数据库中
                            string sql2 = "";
                            if (park)
                            {
                                // Example: state 1, record 57 and space 12 update all three
                                // columns. Record 57 with space 0 leaves parkingSpaceID unchanged.
                                // Record 0 changes only the state.
                                if (parkingRecordsID > 0)
                                {
                                    if (parkingSpaceID == 0)
                                    {
                                        sql2 = string.Concat(new object[]{"update vehicle set vehiclepParkState = ", state, " ,parkingRecordsID = ", parkingRecordsID, " where numberPlate = '", lic, "';"});
                                    }
                                    else
                                    {
                                        sql2 = string.Concat(new object[]{"update vehicle set vehiclepParkState = ", state, " ,parkingRecordsID = ", parkingRecordsID, ",parkingSpaceID = ", parkingSpaceID, " where numberPlate = '", lic, "';"});
                                    }
                                }
                                else
                                {
                                    sql2 = string.Concat(new object[]{"update vehicle set vehiclepParkState = ", state, " where numberPlate = '", lic, "';"});
                                }
                            }
                            else
                            {
                                sql2 = string.Concat(new object[]{"update vehicle set vehiclepParkState = ", state, " where numberPlate = '", lic, "';"});
                            }
                            List<string> sqls = new List<string>();
                            sqls.Add(sql2);
                            if (!remote)
                            {
                                Monitor.Monitor.localDBOper.UpdateTransaction(sqls);
                            }
                            else
                            {
                                Monitor.Monitor.remoteDBOper.UpdateTransaction(sqls);
                            }
                            return;
                        }
                    }
                }
                //不存在于数据库中
                reader?.Close();
                string sql = "";
                if (park)
                {
                    if (parkingRecordsID > 0)
                    {
                        // The state is written as a quoted literal and vehicleTypeID is left NULL.
                        // The record ID column is included only for a positive ID.
                        sql = string.Concat(new object[]{"insert into vehicle (numberPlate,vehicleTypeID,vehiclepParkState,parkingRecordsID) values ('", lic, "',NULL,'", state, "',", parkingRecordsID, ");"});
                    }
                    else
                    {
                        sql = string.Concat(new object[]{"insert into vehicle (numberPlate,vehicleTypeID,vehiclepParkState) values ('", lic, "',NULL,'", state, "');"});
                    }
                }
                else
                {
                    // A fetch for a plate with no vehicle row writes nothing and only logs the
                    // error.
                    Log.WriteLog(LogType.process, LogFile.ERROR, "取车无法获得车辆信息");
                    Console.WriteLine("明显异常，取车发现无车辆");
                    return;
                }
                List<string> sqls2 = new List<string>();
                sqls2.Add(sql);
                if (!remote)
                {
                    Monitor.Monitor.localDBOper.Insert(sqls2);
                }
                else
                {
                    Monitor.Monitor.remoteDBOper.Insert(sqls2);
                }
            }
        }

        /// <summary>
        /// Resets a terminal after a completed parking with two PLC writes. The first is a terminal
        /// block whose parkingFee is 32767, the largest short, which the fetch code also writes
        /// when a receipt is cleared. The second is a stateInfo block with btnStatus -1. Every
        /// other field keeps the default of a new TerminalStru.
        /// </summary>
        private static void ClearTerminal(int id)
        {
            TerminalStru ts = new TerminalStru
            {
                terminalID = (short)id,
                parkingFee = 32767
            };
            TerminalStru ts1 = new TerminalStru
            {
                terminalID = (short)id,
                btnStatus = -1
            };
            Monitor.Monitor.PLC.WriteToPLC(ts, PLCDataType.terminal);
            Monitor.Monitor.PLC.WriteToPLC(ts1, PLCDataType.stateInfo);
        }

        /// <summary>
        /// 存车取号的号牌验证子线程
        /// </summary>
        /// 

        private static void ParkNumSubProcess()
        {
            // numMachineLaunch holds the ID of the terminal asking for a plate. A value of 0 means
            // no request, so the pass does nothing.
            int id = Monitor.Monitor.mainBlockInfo.numMachineLaunch;
            if (id != 0)
            {
                for (int i = 0; i < terminalInfo.Count; i++)
                {
                    if (id == terminalInfo[i].terminalID)
                    {
                        int res = 0;

                        TerminalStru term = terminalInfo[i];
                        // Only a terminal whose terminalStatus is 1 is served. Any other status
                        // leaves the request for a later pass.
                        if (term.terminalStatus == 1)
                        {
                            // The plate comes from the number machine for this terminal, and an
                            // empty string is treated as no plate.
                            string lic = Monitor.Monitor.numMachineLinker.GetLicensePlate(id);
                            if (lic == "")
                            {
                                // Without a plate, the main block gets licenseReceived 2 and the
                                // terminal gets licVerification 2, the same codes sent when
                                // verification fails. This branch does not wait for
                                // numMachineLaunch to clear, so the next pass asks again.
                                MainBlockStru mbs1 = new MainBlockStru
                                {
                                    licenseReceived = 2
                                };
                                Monitor.Monitor.PLC.WriteToPLC(mbs1, PLCDataType.terminal);

                                TerminalStru ts1 = new TerminalStru
                                {
                                    terminalID = (short)id,
                                    paymentStatus = -1,
                                    parkingFee = -1,
                                    userType = -1,
                                    licVerification = 2
                                };
                                Monitor.Monitor.PLC.WriteToPLC(ts1, PLCDataType.terminal);

                                Log.WriteLog(LogType.process, LogFile.ERROR, "未获得号牌");
                            }
                            else
                            {
                                // idLicMap is shared with the park-completion task. The newest
                                // plate for a terminal replaces any earlier one.
                                lock(idLicMap)
                                {
                                    if (idLicMap.ContainsKey(id))
                                    {
                                        idLicMap[id] = lic;
                                    }
                                    else
                                    {
                                        idLicMap.Add(id, lic);
                                    }
                                }
                                Log.WriteLog(LogType.process, LogFile.ERROR, "号牌" + lic + "已记录");
                                // The reply sets paymentStatus, parkingFee and userType to -1.
                                // licVerification is filled in by the button branch below.
                                TerminalStru ts = new TerminalStru
                                {
                                    terminalID = (short)id,
                                    paymentStatus = -1,
                                    parkingFee = -1,
                                    userType = -1
                                };
                                // btnStatus 2 checks that the user in licenseCodeA owns the plate
                                // decoded from the terminal. btnStatus 1 accepts without a check.
                                // With any other value, res stays 0, no terminal reply is written,
                                // and licenseReceived is sent as 0.
                                if (term.btnStatus == 2)
                                {
                                    int usid = term.licenseCodeA;
                                    string lics = GetLicenseFromTerm(term);
                                    // A row for userID 1 is taken as proof that the remote
                                    // database answers. Without one, the plate is accepted with
                                    // licVerification 1 and a network error is logged.
                                    string sql = "select * from user where userID = 1;";
                                    MySqlDataReader reader = Monitor.Monitor.remoteDBOper.Query(sql);
                                    if (reader != null && reader.Read() && reader.HasRows)
                                    {
                                        try
                                        {
                                            reader.Close();
                                            reader.Dispose();
                                        }
                                        catch { }
                                        string sqlRelation = "select * from usercarrelation where userID = '" + usid + "'and numberPlate = '" + EscapeSql(lics) + "';";
                                        MySqlDataReader readerRelation = Monitor.Monitor.remoteDBOper.Query(sqlRelation);
                                        // Verification passes only if the relation row exists, the
                                        // user ID is non-zero and the decoded plate is non-empty.
                                        // For example, usid 0 fails even when a row is returned.
                                        if (readerRelation != null && readerRelation.Read() && readerRelation.HasRows && usid != 0 && lics != "")
                                        {

                                            ts.licVerification = 1;
                                            Monitor.Monitor.PLC.WriteToPLC(ts, PLCDataType.terminal);
                                            res = 1;
                                            Log.WriteLog(LogType.process, LogFile.INFO, "号牌验证成功");
                                        }
                                        else
                                        {
                                            ts.licVerification = 2;
                                            Monitor.Monitor.PLC.WriteToPLC(ts, PLCDataType.terminal);
                                            res = 2;
                                            Log.WriteLog(LogType.process, LogFile.WARNING, "号牌验证失败");
                                        }
                                        try
                                        {
                                            readerRelation.Close();
                                            readerRelation.Dispose();
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        reader?.Close();
                                        ts.licVerification = 1;
                                        Monitor.Monitor.PLC.WriteToPLC(ts, PLCDataType.terminal);
                                        res = 1;
                                        Log.WriteLog(LogType.process, LogFile.ERROR, "网络异常，无法验证号牌");
                                    }
                                }
                                else if (term.btnStatus == 1)
                                {
                                    res = 1;
                                    ts.licVerification = 1;
                                    Monitor.Monitor.PLC.WriteToPLC(ts, PLCDataType.terminal);
                                }
                                // licenseReceived mirrors the result: 1 for accepted, 2 for
                                // rejected, and 0 when neither button branch ran.
                                MainBlockStru mbs = new MainBlockStru
                                {
                                    licenseReceived = (short)res
                                };
                                Monitor.Monitor.PLC.WriteToPLC(mbs, PLCDataType.terminal);
                                // The loop then blocks, polling every two seconds, until the PLC
                                // clears numMachineLaunch, so each request is answered once.
                                while (Monitor.Monitor.mainBlockInfo.numMachineLaunch != 0)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                }
                            }
                        }
                    }

                }
            }

        }
        /// <summary>
        /// 存车完成的子线程
        /// </summary>
        /// 

        private static void ParkCompleteSubProcess()
        {
            // Work starts only when parkingRunning is 1 and processCompleted is 1. terminalID
            // picks the terminal whose parking has finished.
            short runningFlg = Monitor.Monitor.mainBlockInfo.parkingRunning;
            int resFlg = Monitor.Monitor.mainBlockInfo.processCompleted;
            int termID = Monitor.Monitor.mainBlockInfo.terminalID;
            if (runningFlg == 1)
            {
                if (resFlg == 1)
                {
                    for (int i = 0; i < terminalInfo.Count; i++)
                    {
                        string lic;
                        // The terminal must also have a non-empty plate in idLicMap, recorded
                        // earlier by ParkNumSubProcess.
                        if (terminalInfo[i].terminalID == termID && idLicMap.TryGetValue(termID, out lic) && lic!="")
                        {
                            TerminalStru ts = terminalInfo[i];
                            int spaceid = 0;
                            // The parking space is found by matching the terminal's receiptNum
                            // against parkingSpaceInfo, and the first match wins.
                            for (int j = 0; j < Monitor.Monitor.parkingSpaceInfo.Count; j++)
                            {
                                if (Monitor.Monitor.parkingSpaceInfo[j].receiptNum == ts.receiptNum)
                                {
                                    spaceid = Monitor.Monitor.parkingSpaceInfo[j].parkingSpace;
                                    break;
                                }
                            }
                            // With no matching space, the pass ends without any writes or
                            // clearing. It is tried again on the next pass for as long as the
                            // flags stay set.
                            if (spaceid == 0)
                            {
                                //未分配车位
                                break;
                            }
                            // Both vehicle rows are first created, or set to state 0, without a
                            // record. This way the later update with the record ID finds a row in
                            // each database.
                            UpdateVehicle(lic, 0, 0, true, false, 0);
                            UpdateVehicle(lic, 0, 0, true, true, 0);
                            string sqlInsertParkingRecords = "";
                            // licenseCodeA carries the user ID entered at the terminal, and 0
                            // stores userID 1 instead. The record gets state 3, the current local
                            // time as realParkTime, and a NULL price.
                            if (ts.licenseCodeA != 0)
                            {
                                sqlInsertParkingRecords = string.Concat(new object[]{"INSERT INTO parkingrecords (userID, numberPlate,parkingSpaceID,garageID,parkingRecordsState,realParkTime,receiptNum,parkingPrice)values ('", ts.licenseCodeA, "','", EscapeSql(lic), "','", spaceid, "','", Monitor.Monitor.garageID, "',3,'", DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), "','", ts.receiptNum, "',NULL);"});
                            }
                            else
                            {
                                sqlInsertParkingRecords = string.Concat(new object[]{"INSERT INTO parkingrecords (userID, numberPlate,parkingSpaceID,garageID,parkingRecordsState,realParkTime,receiptNum,parkingPrice)values ('", 1, "','", EscapeSql(lic), "','", spaceid, "','", Monitor.Monitor.garageID, "',3,'", DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), "','", ts.receiptNum, "',NULL);"});
                            }
                            
                            List<string> sqlInsertParkingRecordss = new List<string>();
                            sqlInsertParkingRecordss.Add(sqlInsertParkingRecords);
                            // The same statement goes to both databases, and each assigns its own
                            // parkingRecordsID. That is why the ID is read back from each database
                            // below.
                            Monitor.Monitor.localDBOper.Insert(sqlInsertParkingRecordss);
                            Monitor.Monitor.remoteDBOper.Insert(sqlInsertParkingRecordss);
                            Log.WriteLog(LogType.process, LogFile.INFO, "停车记录已插入");
                            //根据凭证号查询停车记录ID
                            string sqlfindlocalid = "select parkingRecordsID from parkingrecords where receiptNum = " + ts.receiptNum + ";";
                            MySqlDataReader readerl = Monitor.Monitor.localDBOper.Query(sqlfindlocalid);
                            MySqlDataReader readerr = Monitor.Monitor.remoteDBOper.Query(sqlfindlocalid);
                            int localparkingRecordsID = 0;
                            int remoteparkingRecordsID = 0;
                            try
                            {
                                if (readerl != null)
                                {
                                    if (readerl.Read())
                                    {
                                        // The reader is closed here on the success path. The Close
                                        // calls after the try cover the other paths.
                                        localparkingRecordsID = readerl.GetInt32("parkingRecordsID");
                                        try
                                        {
                                            if (readerl != null)
                                            {
                                                readerl.Close();
                                                readerl.Dispose();
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                if (readerr != null)
                                {
                                    if (readerr.Read())
                                    {
                                        remoteparkingRecordsID = readerr.GetInt32("parkingRecordsID");
                                        try
                                        {
                                            if (readerr != null)
                                            {
                                                readerr.Close();
                                                readerr.Dispose();
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                Log.WriteLog(LogType.process, LogFile.ERROR, "查询停车记录id失败");
                                Console.WriteLine(ex.Message);
                            }
                            // These closes run on every path, including after a read threw or
                            // returned no row.
                            readerl?.Close();
                            readerr?.Close();

                            // A zero ID means the lookup failed in that database, and its vehicle
                            // row then keeps state 0. Otherwise the vehicle gets state 1, the
                            // record ID and the space.
                            if (localparkingRecordsID != 0)
                            {
                                UpdateVehicle(lic, 1, localparkingRecordsID, true, false, spaceid);

                            }
                            if (remoteparkingRecordsID != 0)
                            {
                                UpdateVehicle(lic, 1, remoteparkingRecordsID, true, true, spaceid);
                            }
                            Log.WriteLog(LogType.process, LogFile.INFO, "停车记录表已更新");
                            // Every completed parking resynchronizes the whole local parkingspace
                            // table from parkingSpaceInfo.
                            UpdateAllParkingSpace();
                            // Waits, polling each second, until the PLC resets processCompleted,
                            // so the same completion is not recorded twice. Only then is the
                            // terminal cleared.
                            while (Monitor.Monitor.mainBlockInfo.processCompleted != 0)
                            {
                                System.Threading.Thread.Sleep(1000);
                            }
                            ClearTerminal(ts.terminalID);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Starts two independent polling tasks, one for plate requests and one for park
        /// completion. Each runs one pass and then sleeps plcRefreshInterval until isClosing is
        /// set. Both sub-processes block while waiting for the PLC, so either loop can stall
        /// without holding up the other.
        /// </summary>
        private static void ParkProcess()
        {
            Task.Factory.StartNew(() =>
            {
                while (!isClosing)
                {
                    ParkNumSubProcess();
                    System.Threading.Thread.Sleep(Monitor.Monitor.plcRefreshInterval);
                }
            });
            Task.Factory.StartNew(() =>
            {
                while (!isClosing)
                {
                    ParkCompleteSubProcess();
                    System.Threading.Thread.Sleep(Monitor.Monitor.plcRefreshInterval);
                }
            });
        }
        //存车处理完毕
        /// <summary>
        /// 根据凭证号查询本地停车记录
        /// </summary>
        /// 
        static bool FindLocalParkingRecord(int receipt, out int recordID, out int userID, out string numberPlate, out string realParkTime)
        {
            // The outputs are reset first. A missing row therefore yields ID 0, user 0 and empty
            // strings while the method still returns true. False means only that the query or a
            // cast threw.
            recordID = 0;
            userID = 0;
            numberPlate = "";
            realParkTime = "";
            string sql = "select parkingRecordsID,userID,numberPlate,realParkTime from parkingrecords where receiptNum = " + receipt + ";";
            MySqlDataReader reader = null;
            try
            {
                reader = Monitor.Monitor.localDBOper.Query(sql);
                if (reader != null)
                {
                    if (reader.Read())
                    {
                        object[] values = new object[4];
                        reader.GetValues(values);
                        // The casts expect the driver to return parkingRecordsID and userID as
                        // int, and numberPlate and realParkTime as string. Any other type throws
                        // and ends in the false branch.
                        recordID = (int)values[0];
                        userID = (int)values[1];
                        numberPlate = (string)values[2];
                        realParkTime = (string)values[3];
                    }
                    reader.Close();
                    reader.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLog(LogType.process, LogFile.ERROR, "根据凭证号查询停车记录失败");
                Console.WriteLine(ex.Message);
                reader?.Close();
                return false;
            }

            Log.WriteLog(LogType.process, LogFile.INFO, "根据凭证号查询停车记录成功");
            return true;
        }

        /// <summary>
        /// Returns the fee for a stay from parkTime until now, chosen by scheme.schemeType. It
        /// returns -1 if anything throws, such as a zero chargeInterval or an unparseable time
        /// string. An unknown scheme type leaves the fee at 0.
        /// </summary>
        static int FeeCalc(PaymentScheme scheme, DateTime parkTime, TimeSpan orderTimeLength)
        {
            int fee = 0;
            TimeSpan span;
            try
            {
                span = DateTime.Now - parkTime;
                // Hours are truncated toward zero, so 2 h 59 min counts as 2.
                int parkHours = (int)span.TotalHours;
                switch (scheme.schemeType)
                {
                    case 1:
                            // Type 1: the first charge covers stays of up to firstChargeTime
                            // hours. Beyond that, intervalCharge is added per chargeInterval hours
                            // over the whole stay, capped at upperBound. Example: firstCharge 5,
                            // intervalCharge 2, chargeInterval 1, firstChargeTime 2, upperBound 20
                            // and 4 hours give min(5 + 2*4/1, 20) = 13.
                            if (parkHours > scheme.firstChargeTime)
                            {
                                fee = Math.Min(scheme.firstCharge + scheme.intervalCharge * parkHours / scheme.chargeInterval, scheme.upperBound);
                            }
                            else
                            {
                                fee = scheme.firstCharge;
                            }                        
                        break;
                    case 2:
                            // Type 2: eachCharge once, plus overnightCharge for every full 24
                            // hours. Example: 50 hours gives day 2, so the fee is eachCharge + 2 *
                            // overnightCharge.
                            int day = parkHours / 24;
                            fee = scheme.eachCharge + day * scheme.overnightCharge;
                                        
                        break;
                    case 3:           
                            // Type 3 charges chargeStandard for each hour that falls in the daily
                            // window from startChargeTime to endChargeTime. It counts full windows
                            // for whole days, takes off the part of the first day's window before
                            // parking, and adds today's part.
                            TimeSpan nowSpan = DateTime.Now.TimeOfDay;
                            TimeSpan timeSpan = parkTime.TimeOfDay;
                            // Only the time-of-day part of each parsed string is used.
                            TimeSpan ChargeStartTime = DateTime.Parse(scheme.startChargeTime).TimeOfDay;
                            TimeSpan ChargeEndTime = DateTime.Parse(scheme.endChargeTime).TimeOfDay;
                            double chargingHours = ChargeEndTime.TotalHours - ChargeStartTime.TotalHours;
                            span = DateTime.Now-parkTime;
                            // Whole days from midnight of the park day to midnight today. Parking
                            // yesterday at 10:00 and fetching at 14:00 gives (28 - 14 + 10) / 24 = 1.
                            int exactDays = (int)Math.Round((span.TotalHours - nowSpan.TotalHours + timeSpan.TotalHours) / 24);
                            // Zero or a negative count of the hours of the first day's charging
                            // window that passed before parking. Parking two hours after the start
                            // gives -2, and parking after the end takes off the whole window.
                            int movementTime = (int)(-Math.Min(Math.Max(0d, timeSpan.TotalHours - ChargeStartTime.TotalHours), chargingHours));
                            // The hours charged today, counted from the start time and capped at
                            // the charging window. This is 0 before the start time.
                            int moveBackTime = (int)Math.Max(0d, Math.Min(nowSpan.TotalHours - ChargeStartTime.TotalHours, chargingHours));
                            // Example: a window from 8:00 to 18:00 gives 10 hours. Parking
                            // yesterday at 10:00 and fetching today at 14:00 gives exactDays 1,
                            // movementTime -2 and moveBackTime 6, so (10 - 2 + 6) = 14 hours are
                            // charged. That matches 8 hours yesterday and 6 today.
                            fee = (exactDays * (int)chargingHours + movementTime + moveBackTime) * scheme.chargeStandard;
                    
                        break;
                }
                Log.WriteLog(LogType.process, LogFile.INFO, "停车费用" + fee);
            }
            catch (Exception)
            {
                Console.WriteLine("费用计算异常");
                return -1;
            }
            return fee;
        }
        /// <summary>
        /// 取车证号验证及费用计算子线程
        /// </summary>
        /// 

        static void FetchFeeCalcSubProcess()
        {
            // A fetch starts only when fetchingRunning is 1 and the terminal named by
            // mainBlockInfo.terminalID shows a non-zero receipt.
            int fetchState = Monitor.Monitor.mainBlockInfo.fetchingRunning;
            int receiptNum = 0;
            int termID = -1;
            for (int i = 0; i < terminalInfo.Count; i++)
            {
                if (terminalInfo[i].terminalID == Monitor.Monitor.mainBlockInfo.terminalID)
                {
                    TerminalStru term = terminalInfo[i];
                    termID = term.terminalID;
                    receiptNum = term.receiptNum;
                    break;
                }
            }
            bool used;
            // termUsedMap must already hold a false entry for the terminal, and the Count >=
            // termID test also requires at least termID entries. The flag is set to true before
            // the task starts, so later passes do not start a second task for the same terminal.
            if (termID != -1 && termUsedMap.Count >= termID && termUsedMap.TryGetValue(termID, out used) && !used && fetchState == 1 && receiptNum != 0)
            {
                termUsedMap[termID] = true;
                Console.WriteLine("终端编号" + termID);
                // The fee work runs in its own task, so the polling loop keeps serving other
                // terminals while this one waits for its receipt to clear.
                Task.Factory.StartNew(() =>
                {
                    int recordID = 0;
                    int remoteRecordID = 0;
                    int uid = 0;
                    string lic = "";
                    string realParkTime = "";

                    // If the local lookup throws, the task stops before any fee is shown. A record
                    // that is not found leaves lic empty, and the task then skips all fee work.
                    if (!FindLocalParkingRecord(receiptNum, out recordID, out uid, out lic, out realParkTime)) return;

                    // The remote record ID is looked up by the same receipt number, and stays 0 if
                    // the lookup fails.
                    string sqlremote = "select parkingRecordsID from parkingrecords where receiptNum = " + receiptNum + ";";
                    try
                    {
                        MySqlDataReader reader = Monitor.Monitor.remoteDBOper.Query(sqlremote);
                        if (reader != null)
                        {
                            if (reader.Read())
                            {
                                object[] values = new object[1];
                                reader.GetValues(values);
                                remoteRecordID = (int)values[0];
                            }
                            reader.Close();
                            reader.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    if (lic != "")
                    {
                        int localscheme_ID = 0;
                        int schemeTrigger_id = -1;
                        string orderBeginTime = "";
                        TimeSpan orderTimeLength = new TimeSpan(0);

                        // orderRecordsID, monthCardType and monthCardTime are read into
                        // localscheme_ID, schemeTrigger_id and orderBeginTime. Each DBNull column
                        // keeps its default.
                        string sqlbill = "select orderRecordsID,monthCardType,monthCardTime from vehicle where numberPlate = '" + EscapeSql(lic) + "';";
                        MySqlDataReader readerl = null;
                        try
                        {
                            readerl = Monitor.Monitor.localDBOper.Query(sqlbill);
                            if (readerl != null)
                            {
                                if (readerl.Read())
                                {
                                    object[] values = new object[3];
                                    readerl.GetValues(values);
                                    Console.WriteLine(values[2].GetType());
                                    if (!values[0].GetType().Equals(typeof(DBNull)))
                                    {
                                        localscheme_ID = (int)values[0];
                                    }
                                    if (!values[1].GetType().Equals(typeof(DBNull)))
                                    {
                                        // The value must be boxed as uint for this cast, because
                                        // unboxing straight to int would throw.
                                        schemeTrigger_id = (int)(uint)values[1];
                                    }
                                    if (!values[2].GetType().Equals(typeof(DBNull)))
                                    {
                                        orderBeginTime = (string)values[2];
                                    }
                                    // orderTimeLength is the time left until monthCardTime. A time
                                    // already past sets schemeTrigger_id to 0, while a time two
                                    // days ahead gives about 48 hours and keeps the card type.
                                    orderTimeLength = DateTime.Parse(orderBeginTime) - DateTime.Now;
                                    if (orderTimeLength.TotalHours <= 0)
                                    {
                                        schemeTrigger_id = 0;
                                    }
                                    Log.WriteLog(LogType.process, LogFile.INFO, "已获取本地预约与月卡信息");
                                }
                                readerl.Close();
                                readerl.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                            readerl?.Close();
                        }
                        MySqlDataReader reader = null;
                        try
                        {
                            // The remote row can only raise the result. Its card type replaces the
                            // local one when its card time is still in the future and its type is
                            // larger. Example: local -1 and remote type 1 with a future time give
                            // 1.
                            reader = Monitor.Monitor.remoteDBOper.Query(sqlbill);
                            if (reader != null)
                            {
                                if (reader.Read())
                                {
                                    object[] values = new object[3];
                                    reader.GetValues(values);
                                    int tmp_schemeTrigger_id = (int)(uint)values[1];
                                    TimeSpan tmp_orderTimeLength = DateTime.Parse((string)values[2]) - DateTime.Now;
                                    if ((tmp_orderTimeLength.TotalHours > 0) && (tmp_schemeTrigger_id > schemeTrigger_id))
                                    {
                                        schemeTrigger_id = tmp_schemeTrigger_id;
                                        orderTimeLength = tmp_orderTimeLength;
                                    }
                                    Log.WriteLog(LogType.process, LogFile.INFO, "已获取云端预约与月卡信息");
                                }
                                reader.Close();
                                reader.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                            reader?.Close();
                        }

                        DateTime parkTime = DateTime.Parse(realParkTime);
                        DateTime fetchTime = DateTime.Now;
                        // The fee stays 32767 when no payment scheme is loaded or no vehicle row
                        // gave a card type. Nothing is sent to the PLC then, but 32767 is still
                        // stored as parkingPrice when the fetch completes.
                        int fee = 32767;
                        if (PaymentScheme.ins != null && schemeTrigger_id != -1)
                        {
                            // A card time still in the future makes the fetch free. Otherwise
                            // FeeCalc prices the stay from realParkTime.
                            if (orderTimeLength.TotalHours > 0)
                            {
                                fee = 0;
                            }
                            else
                            {
                                fee = FeeCalc(PaymentScheme.ins, parkTime, new TimeSpan(0));
                            }
                            try
                            {
                                if (Monitor.Monitor.PLC != null)
                                {
                                    TerminalStru ts = new TerminalStru();
                                    ts.terminalID = (short)termID;
                                    ts.paymentStatus = -1;
                                    ts.licVerification = -1;
                                    ts.parkingFee = (short)fee;
                                    // userType is the card type plus one, so 0 (expired) is sent
                                    // as 1 and a type 1 card as 2.
                                    ts.userType = (short)(schemeTrigger_id + 1);
                                    Console.WriteLine(ts);
                                    // Fee and card type reach the PLC only when
                                    // Monitor.Monitor.PLC is set. A failed write prints an error,
                                    // and the task still goes on to wait for the receipt.
                                    Monitor.Monitor.PLC.WriteToPLC(ts, PLCDataType.terminal);

                                    Log.WriteLog(LogType.process, LogFile.INFO, "停车费用已发送至PLC");
                                }
                            }
                            catch
                            {
                                Console.WriteLine("error");
                            }
                        }
                        // After reporting, the task polls every second until the PLC clears the
                        // terminal's receipt number, which marks the fetch as done.
                        while (!isClosing && termID != -1)
                        {
                            // Indexes terminalInfo by termID - 1, so terminal IDs must start at
                            // 1 and match their list position. Terminal 3 has to sit at index 2,
                            // or another terminal's receipt is watched.
                            if (terminalInfo[termID - 1].receiptNum == 0)
                            {
                                Log.WriteLog(LogType.process, LogFile.INFO, "检测到凭证号已被清除");
                                // The terminal is reset to payment 0, verification 0, fee 32767
                                // and user type 0.
                                TerminalStru ts = new TerminalStru
                                {
                                    terminalID = (short)termID,
                                    paymentStatus = 0,
                                    licVerification = 0,
                                    parkingFee = 32767,
                                    userType = 0
                                };
                                Monitor.Monitor.PLC.WriteToPLC(ts, PLCDataType.terminal);

                                // The record is closed with state 6, the fee, and fetchTime, which
                                // was taken when the fee was computed rather than when the receipt
                                // cleared.
                                string sqlUpdateRecord = "update parkingrecords set parkingRecordsState = 6,realGetTime = '" + fetchTime.ToString("yyyy-MM-dd HH:mm:ss") + "',parkingPrice = " + fee + " where receiptNum = '" + receiptNum + "';";
                                List<string> sqlUpdateRecordss = new List<string>();
                                sqlUpdateRecordss.Add(sqlUpdateRecord);
                                // Each database's record update and vehicle reset run under that
                                // database object's lock. UpdateVehicle's fetch path only sets
                                // state 0 on an existing row.
                                lock (Monitor.Monitor.localDBOper)
                                {
                                    Monitor.Monitor.localDBOper.UpdateTransaction(sqlUpdateRecordss);
                                    UpdateVehicle(lic, 0, recordID, false, false, 0);
                                }
                                lock (Monitor.Monitor.remoteDBOper)
                                {
                                    Monitor.Monitor.remoteDBOper.UpdateTransaction(sqlUpdateRecordss);
                                    UpdateVehicle(lic, 0, remoteRecordID, false, true, 0);
                                }
                                break;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                    }

                    // The continuation frees the terminal for the next fetch on every path out of
                    // the task, an early return or an exception included.
                }).ContinueWith(task => termUsedMap[termID] = false);
            }
        }

        /// <summary>
        /// Starts the single polling task for fetches. The per-terminal work is handed to tasks
        /// started inside FetchFeeCalcSubProcess.
        /// </summary>
        private static void FetchProcess()
        {
            Task.Factory.StartNew(() =>
            {
                while (!isClosing)
                {
                    FetchFeeCalcSubProcess();
                    System.Threading.Thread.Sleep(Monitor.Monitor.plcRefreshInterval);
                }
            });
        }

        #endregion

        #region 接口
        /// <summary>
        /// 启动存取车子线程
        /// </summary>
        public static void Start()
        {
            // Both park loops and the fetch loop are started without waiting. Each call starts
            // another set of loops, and Stop ends all of them.
            ParkProcess();
            FetchProcess();
        }

        /// <summary>
        /// 停止存取车子线程
        /// </summary>
        public static void Stop()
        {
            // Stop only sets the flag. Loops finish their current pass, including any PLC wait,
            // before they check it. Nothing resets the flag, so loops started by Start after Stop
            // exit at once.
            isClosing = true;
        }

        #region 变量
        /// <summary>
        /// 终端运行状态信息
        /// </summary>
        public static List<TerminalStru> terminalInfo = new List<TerminalStru>();


        //存车取车终端号和号牌
        public static Dictionary<int, string> idLicMap = new Dictionary<int, string>();

        //判断当前有没有线程在占用某个终端
        public static Dictionary<int, bool> termUsedMap = new Dictionary<int, bool>();

        /// <summary>
        /// Set by Stop, this flag is checked at the top of each polling loop, and every second by
        /// fetch tasks waiting for a receipt to clear.
        /// </summary>
        public static bool isClosing = false;
        #endregion
        #endregion
    }
}
