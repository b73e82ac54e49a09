/*
 * Discovers plate-recognition cameras through the Vz client SDK, opens each device it finds, and
 * shows each video stream in a picture box inside the window whose handle the constructor
 * receives. Plate results arrive through an SDK callback and are recorded on a per-device node.
 * After GetLicensePlate opens a filtering window for a gate id, the results are voted on, and
 * winning plates go into LicBuffer. Clients read plates through GetMessage or GetLicensePlate and
 * mark them used through SetMessage; a Command message requests one JPEG snapshot from a gate's
 * next result. Most state lives in static collections that are shared by the discovery callback
 * thread, the Run loop, the per-device status tasks and client calls, and each collection is
 * locked on itself. Start launches discovery, Run and the clock task, and Stop closes every open
 * handle and clears the device maps.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VzClientSDKDemo;
using static VzClientSDKDemo.VzClientSDK;
using static System.Windows.Forms.Control;
using parkMonitor.entity;
using Monitor;
using System.Drawing;

namespace NumMachine
{
    /// <summary>
    /// Nearly all fields are static, so every instance shares devices, maps, the plate buffer and
    /// nmMsg; only idCountMap belongs to each instance.
    /// </summary>
    public class NumMachineLinker : INumMachineLinker
    {
        /// <summary>
        /// The window handle goes into a static field, so the most recently constructed instance
        /// decides where CreatePic puts new video boxes. If SDK setup throws, the config read is
        /// skipped. If the "filterRatio" setting is missing or not a number, its parse throws, and
        /// in both cases filterRatio keeps 0.7.
        /// </summary>
        public NumMachineLinker(IntPtr flpHandle)
        {
            flowLayoutPanel1 = flpHandle;
            try
            {                
                VzClientSDK.VzLPRClient_Setup();
                filterRatio = double.Parse(ConfigurationManager.AppSettings.Get("filterRatio"));
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message + ",号牌机配置文件异常");
            }

        }

        //键值对 dev 每个设备图片句柄
        private static Dictionary<int, IntPtr> devPicMap = new Dictionary<int, IntPtr>();//字典，存放设备句柄和图像句柄

        /// <summary>
        /// Keys are "PictureBox0" to "PictureBox19", and a key that is present marks that slot as
        /// taken. Entries are removed only by Stop.
        /// </summary>
        private static Dictionary<string, IntPtr> namePicMap = new Dictionary<string, IntPtr>();//字典，存放图形名字和图形句柄


        /// <summary>
        /// 反向列表
        /// </summary>
        private static Dictionary<string, int> ipIdMap = new Dictionary<string, int>();

        /// <summary>
        /// Maps a device address, without its port, to the handle the SDK returned on open. An
        /// entry exists only for an open that succeeded, and DeviceLink uses that presence to
        /// ignore repeat discovery reports.
        /// </summary>
        private static Dictionary<string, int> ipHandleMap = new Dictionary<string, int>();

        /// <summary>
        /// Holding the delegate here keeps it referenced from managed code for as long as native
        /// code may call it. DeviceLink adds a null entry first, and VideoOutput sets a callback
        /// only for handles that already have an entry.
        /// </summary>
        private static Dictionary<int, VzClientSDK.VZLPRC_PLATE_INFO_CALLBACK> handleCallbackMap = new Dictionary<int, VzClientSDK.VZLPRC_PLATE_INFO_CALLBACK>();

        /// <summary>
        /// Holds the winning plate nodes. A node whose ip has been set to "" counts as used by a
        /// client, and Run drops it on its next pass.
        /// </summary>
        private static Queue<NumberMachineNode> LicBuffer = new Queue<NumberMachineNode>();

        /// <summary>
        /// Per device address, a vote count for each plate node read in the current window. Reads
        /// are merged only when NumberMachineNode's own equality treats the nodes as equal.
        /// </summary>
        private static Dictionary<string, Dictionary<NumberMachineNode, int>> filterMap = new Dictionary<string, Dictionary<NumberMachineNode, int>>();

        /// <summary>
        /// Total of all votes in the filter that FilterLic is processing, recomputed from zero on
        /// each call.
        /// </summary>
        private static int filterCount = 0;

        private static double filterRatio = 0.7d;

        /// <summary>
        /// Ends the loops in DateTimeInfo, UpdateStatus and Run. Start sets it to false and Stop
        /// sets it to true.
        /// </summary>
        private static bool isClosing = false;

        /// <summary>
        /// -1 means no snapshot is pending. SetMessage sets a device handle here, and OnPlateResult
        /// resets it to -1 after that device's next final result.
        /// </summary>
        private static int snapshotDevHandle = -1;

        /// <summary>
        /// When true, a requested snapshot is saved even if the read contains the no-plate marker
        /// "_无_".
        /// </summary>
        private static bool enableEmptySnapshot = true;

        /// <summary>
        /// The single message object returned to every GetMessage caller. data holds one status
        /// node per device, and aNode holds the plate currently offered to the client.
        /// </summary>
        private static NumberMachineMessage nmMsg = new NumberMachineMessage();

        private const int MSG_PLATE_INFO = 2305;

        private const int MSG_DEVICE_INFO = 2306;

        //初始化相关设备连接
        private static VzClientSDK.VZLPRC_FIND_DEVICE_CALLBACK_EX find_DeviceCB = null;//用于初始化并设置枚举设备回调函数,会消耗大量时间

        //FlowLayoutPanel水平布局面板句柄,监控界面虚拟图片存放容器的句柄
        public static IntPtr flowLayoutPanel1;

        //定义数据过滤相关常量                
        /// <summary>
        /// 刷新时间
        /// </summary>
        public const int REFRESHINGTIME = 500;

        /// <summary>
        /// Used in two ways. A filtering window lasts this many plate callbacks, and a decision
        /// needs this many votes. DeviceLink starts each gate's count at this value, so no
        /// filtering happens until GetLicensePlate resets the count to 0.
        /// </summary>
        public const int FILTERINGNUMBER = 8;//半秒*8=4S 刷新一次 初定4秒一次过滤，采集次数增加，时间浪费

        /// <summary>
        /// 起点event
        /// </summary>
        public delegate void Begin_Read();

        //异步线程委托
        public delegate void SetDateTime();
        /// <summary>
        /// 更新stripstatuslabel的状态显示
        /// </summary>
        public static ToolStripStatusLabel timeLabel = null;

        /// <summary>
        /// id计数
        /// </summary>
        private Dictionary<int, int> idCountMap = new Dictionary<int, int>();


        private void FormSiemens_Load(object sender, EventArgs e)
        {              

        }

        //窗体关闭事件
        private void FormSiemens_FormClosing(object sender, FormClosingEventArgs e)
        {
            Stop();
        }

        /// <summary>
        /// 更新时间
        /// </summary>
        private void DateTimeInfo()
        {

            // The delegate runs synchronously on this pool thread. If timeLabel is null, the
            // NullReferenceException is caught below and the clock loop ends.
            try
            {
                while (!isClosing)
                {
                    new SetDateTime(delegate ()
                    {
                        timeLabel.Text = DateTime.Now.ToString();
                    }).Invoke();

                    Thread.Sleep(1000);
                }
            }
            catch(Exception)
            {
            }
           

        }

        /// <summary>
        /// 更新设备状态
        /// </summary>
        /// <param name="nmn"></param>
        private void UpdateStatus(NumberMachineNode nmn)
        {
            // Counts consecutive failed checks. A successful check resets it, so only an unbroken
            // run of failures can reach the removal threshold.
            int failCount = 0;
            while (!isClosing)
            {
                // GetStatus returns -1 for an address with no open handle, so a device whose open
                // failed is polled as a failure on every pass.
                if (GetStatus(nmn.ip) == 1)
                {
                    nmn.status = EnumNumberMachineStatus.Normal;
                    failCount = 0;
                    Thread.Sleep(REFRESHINGTIME);
                }
                else
                {
                    failCount++;
                    nmn.status = EnumNumberMachineStatus.Offline;
                    // Only the first failure in a run is logged. On the 30th consecutive failure,
                    // after about 290 seconds of 10-second waits, the node is removed from the
                    // message data and its polling ends; a later discovery report starts both anew.
                    if (failCount == 1)
                    {
                        Console.WriteLine("正在与ip为 " + nmn.ip + " 的号牌机 进行连接。");
                    }else if(failCount == 30)
                    {
                        lock (nmMsg.data)
                        {
                            nmMsg.data.Remove(nmn);
                        }
                        return;
                    }

                    Thread.Sleep(10000);
                }
            }
        }

        /// <summary>
        /// 更新ip与id的映射关系
        /// </summary>
        private void UpdateIpId()
        {
            
        }

        //专门起一个线程
        /// <summary>
        /// 主动触发识别并清理缓存
        /// </summary>
        private void Run()
        {
            // Any exception from the loop body is swallowed here and ends the loop for good.
            try
            {
                while (!isClosing)
                {
                    Thread.Sleep(REFRESHINGTIME);

                    // Force-triggers every open device every 500 ms, so results arrive even
                    // without a vehicle-triggered read. The lock makes DeviceLink wait before
                    // adding a new handle.
                    lock (ipHandleMap)
                    {

                        foreach (var kvp in ipHandleMap)
                        {
                            ActivateSnap(kvp.Value);
                        }
                    }

                    //清除已被客户端使用的车牌缓存
                    lock (LicBuffer)
                    {
                        // Takes each node from the front and puts a clone at the back only if its
                        // ip is not "". Nodes marked used by SetMessage are dropped this way, and
                        // the nodes kept stay in their order.
                        for (int i = 0; i < LicBuffer.Count; i++)
                        {
                            NumberMachineNode node = (NumberMachineNode)LicBuffer.Dequeue().Clone();

                            if (node.ip != "")
                            {
                                LicBuffer.Enqueue((NumberMachineNode)node.Clone());


                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
            }            
        }

        /// <summary>
        /// 设备回调函数
        /// </summary>
        /// <param name="pStrDevName"></param>
        /// <param name="pStrIPAddr"></param>
        /// <param name="usPort1"></param>
        /// <param name="usPort2"></param>
        /// <param name="SL"></param>
        /// <param name="SH"></param>
        /// <param name="netmask"></param>
        /// <param name="gateway"></param>
        /// <param name="pUserData"></param>
        private void FIND_DEVICE_CALLBACK_EX(System.String pStrDevName, System.String pStrIPAddr, System.UInt16 usPort1, System.UInt16 usPort2, System.UInt32 SL, System.UInt32 SH, String netmask, String gateway, System.IntPtr pUserData)
        {
            // Builds an "address:port" string in the form that GetIpEndPoint splits back apart.
            string spIp = pStrIPAddr + ":" + usPort1.ToString();
            string serialNO = SL.ToString() + ":" + SH.ToString() + ":" + netmask + ":" + gateway;
            //进行设备连接
            DeviceLink(spIp, serialNO);
        }

       
        //设备连接
        private void DeviceLink(string pStrDev, string serialNO)//数据连接层
        {                                   
            // Only the address part is used from here on. The port from discovery is not passed
            // on, and the open below uses port 80.
            GetIpEndPoint(pStrDev, out IPEndPoint ipe);
            string strIP = ipe.Address.ToString();
            // A device that is already open is reported again by discovery and is ignored here. A
            // device whose earlier open failed has no entry, so each new report retries the open.
            if (ipHandleMap.ContainsKey(strIP))//该设备已调用
            {
                return;
            }

            int lprHandle = 0;

            // The node and its status-polling task are created before the open is attempted, so a
            // device whose open fails still shows up, as Offline. A device reported again after a
            // failed open keeps its node and its task.
            NumberMachineNode node;
            bool isNewNode;
            lock (nmMsg.data)
            {
                node = nmMsg.data.Find(existing => existing.ip == strIP);
                isNewNode = node == null;
                if (isNewNode)
                {
                    node = new NumberMachineNode(strIP, 0, "", "", 1);
                    nmMsg.data.Add(node);
                }
            }

            // Blocks this discovery callback thread until the SDK returns.
            lprHandle = VzLPRClient_Open(strIP, 80, "admin", "admin");//打开指定连接设备，返回0为打开失败，返回非零为打开成功

            if (isNewNode)
            {
                Task.Factory.StartNew(() => UpdateStatus(node));
            }

            if (lprHandle == 0)//没连接到号牌机
            {
                return;
            }

            VzLPRClient_SetVideoEncodeType(lprHandle, 0);
            lock (ipHandleMap)
            {
                ipHandleMap.Add(strIP, lprHandle);
            }

            lock (handleCallbackMap)
            {
                // This placeholder entry is what lets VideoOutput attach the plate callback to
                // this handle.
                handleCallbackMap.Add(lprHandle, null);//留个位
            }
            //建立ip地址与闸机口Id的映射关系，lprHandle对应设备全局变量
            lock (ipIdMap)
            {
                // Gate ids come from an appSetting whose key is the device address. If that key is
                // missing, int.Parse throws, the message below is printed, and the device gets no
                // id, so FilterLic never votes for it. If two addresses map to the same id,
                // idCountMap.Add throws after ipIdMap.Add has already succeeded.
                if (!ipIdMap.ContainsKey(strIP))
                {
                    
                    try
                    {
                        int id = int.Parse(ConfigurationManager.AppSettings.Get(strIP));    //配置文件读出闸机口编号
                        ipIdMap.Add(strIP, id);
                        // Starting at FILTERINGNUMBER leaves the gate idle until GetLicensePlate
                        // sets its count to 0.
                        idCountMap.Add(id, FILTERINGNUMBER);

                    }
                    catch(Exception)
                    {
                        System.Console.WriteLine("读取号牌机编号映射失败，配置文件填写有误");
                    }
                }
            }            
            VideoOutput(lprHandle);   
        }



        //Start
        private void VideoOutput(int handle)
        {
            // Exceptions are swallowed, so a failed setup leaves the device open but possibly with
            // no stream or callback. Locks are taken in the order devPicMap, then
            // handleCallbackMap.
            try
            {
                lock (devPicMap)
                {
                    lock (handleCallbackMap)
                    {
                        // A handle that already has a picture box only has its stream restarted.
                        // The plate callback is cleared, the real-time play is started on the same
                        // window handle, and then OnPlateResult is attached again.
                        if (devPicMap.ContainsKey(handle))//该设备之前的PictureBox还在
                        {
                            VzLPRClient_SetPlateInfoCallBack(handle, null, IntPtr.Zero, 0);// 如果set参数为系统所有报数据之后再启动，那么显示画面会有一定的延迟。

                            IntPtr pic;
                            if (devPicMap.TryGetValue(handle, out pic))
                            { //重启视频流

                                if (handleCallbackMap.ContainsKey(handle))
                                {
                                    VzLPRClient_StartRealPlay(handle, pic);
                                    //回调写在这里了，用于产生特殊处理
                                    handleCallbackMap[handle] = OnPlateResult;//重置留空回调
                                    VzLPRClient_SetPlateInfoCallBack(handle, handleCallbackMap[handle], IntPtr.Zero, 1);//设置车牌信息回调函数

                                }

                            }


                        }
                        else//生成视频流
                        {
                            //创建图片框

                            for (int i = 0; i < 20; i++)//点位超过20个则不显示视频                       
                            {
                                string name = "PictureBox" + Convert.ToString(i);
                                lock (namePicMap)
                                {
                                    if (!namePicMap.ContainsKey(name))
                                    {
                                        if (handleCallbackMap.ContainsKey(handle))
                                        {
                                            // CreatePic checks the name again under its own lock
                                            // and returns false if it has been taken, in which
                                            // case the loop tries the next index.
                                            if (CreatePic(i, handle, out IntPtr pic))
                                            {
                                                //从分配完成到启动视频流必须保证原子性，因此要加锁


                                                devPicMap.Add(handle, pic);
                                                VzLPRClient_SetPlateInfoCallBack(handle, null, IntPtr.Zero, 0);// 如果set参数为系统所有报数据之后再启动，那么显示画面会有一定的延迟。
                                                VzLPRClient_StartRealPlay(handle, pic);

                                                // Storing the delegate in the map is what keeps it
                                                // alive while native code holds the callback.
                                                handleCallbackMap[handle] = OnPlateResult;//重置留空回调
                                                VzLPRClient_SetPlateInfoCallBack(handle, handleCallbackMap[handle], IntPtr.Zero, 1);//设置车牌信息回调函数
                                                break;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
                
            }
            catch(Exception)
            {
            }
  
        }

        /// <summary>
        /// 识别回调函数
        /// </summary>
        /// <param name="handle"></param>
        /// <param name="pUserData"></param>
        /// <param name="pResult"></param>
        /// <param name="uNumPlates"></param>
        /// <param name="eResultType"></param>
        /// <param name="pImgFull"></param>
        /// <param name="pImgPlateClip"></param>
        /// <returns></returns>
        int OnPlateResult(int handle, IntPtr pUserData, IntPtr pResult, UInt32 uNumPlates, VZ_LPRC_RESULT_TYPE eResultType, IntPtr pImgFull, IntPtr pImgPlateClip)
        {
            // Real-time preview results are ignored. Only the other result types are recorded,
            // filtered or used for snapshots.
            if (VZ_LPRC_RESULT_TYPE.VZ_LPRC_RESULT_REALTIME != eResultType)
            {
                // The plate text is a fixed character array, and everything from the first NUL
                // character on is cut off.
                TH_PlateResult pstPlateResult = (TH_PlateResult)Marshal.PtrToStructure(pResult, typeof(TH_PlateResult));

                //create LicenseString
                string license = new string(pstPlateResult.license).Split('\0')[0];

                //创建车牌信息类
                VZ_LPR_MSG_PLATE_INFO plateInformation = new VZ_LPR_MSG_PLATE_INFO
                {
                    plate = license
                };

                //创建车牌详细信息类 
                SetDetail(plateInformation, Get_IP(handle));

                // A snapshot request is served by the first qualifying result from the chosen
                // device. The flag is reset even when the image is skipped because the read has no
                // plate, so one request writes at most one file.
                if (handle == snapshotDevHandle)
                {
                    if (enableEmptySnapshot || !license.Contains("_无_"))
                    {
                        // The folder is the LogPath setting followed by a yyyyMMdd subfolder. The
                        // file name is the device address and the HH_mm_ss time, so two snapshots
                        // from one device in the same second use the same path.
                        string directory = ConfigurationManager.AppSettings["LogPath"] + DateTime.Now.ToString("yyyyMMdd") + "\\";
                        if(!Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);//不存在该文件夹，创建
                        }
                        string node_ip = Get_IP(handle);

                        string path = directory + node_ip + '-' + DateTime.Now.ToString("HH_mm_ss") + ".jpg";
                        // The image is saved at JPEG quality 50. A return value of -1 is treated
                        // as a failed save.
                        if (VzLPRClient_ImageSaveToJpeg(pImgFull, path, 50) != -1)
                        {
                            Console.WriteLine("号牌机" + node_ip + "已拍照，图片保存于 " + directory);
                        }
                        else
                        {
                            Console.WriteLine("图片保存失败");
                        }
                    }
                    snapshotDevHandle = -1;
                }

            }
            // The return value is the same for every result.
            return 0;
        }

        /// <summary>
        /// 设置信息
        /// </summary>
        /// <param name="plateInformation"></param>
        /// <param name="strIP"></param>
        private void SetDetail(VZ_LPR_MSG_PLATE_INFO plateInformation, string strIP)
        {
            GetStatus(strIP);//check if it is disconnected
            // Records whether any node in nmMsg.data already has this address. If none does, the
            // second block below adds one.
            bool isGetIp = false;
            int id = 0;
            // Every node with this IP in nmMsg.data is updated, and each one feeds FilterLic. The
            // list is locked, as the status tasks and discovery change it from other threads.
            lock (nmMsg.data)
            foreach (NumberMachineNode node in nmMsg.data)
            {
                if (node.ip == strIP)//存在该报数据的设备在服务器
                {
                    isGetIp = true;
                    if (!plateInformation.plate.Contains("_无_"))
                    {
                        // The node's stored id is kept, and only the plate, the time and the
                        // current status are replaced.
                        node.SetLic(strIP, node.id, plateInformation.plate, DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), GetStatus(strIP));
                        
                        // The filter gets a clone, so later SetLic calls on the list node do not
                        // change the counted copy.
                        FilterLic(strIP, (NumberMachineNode)node.Clone());
                    }
                    else
                    {
                        // A no-plate read still goes to FilterLic with null, which uses up one
                        // callback of the window without adding a vote.
                        node.SetLic(strIP, node.id, "", "", GetStatus(strIP));
                        FilterLic(strIP, null);
                    }
                }
            }
            // The same instance is put into both the list and the filter. If the address has no
            // gate id, the node gets id 0 and no plate.
            lock (nmMsg.data)
            if (!isGetIp)
            {
                lock (ipIdMap)
                {
                    if (!plateInformation.plate.Contains("_无_") && ipIdMap.TryGetValue(strIP, out id))
                    {
                        NumberMachineNode node = new NumberMachineNode(strIP, id, plateInformation.plate, DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), GetStatus(strIP));
                        NumberMachineNode node_clone = (NumberMachineNode)node.Clone();
                        nmMsg.data.Add(node_clone);
                        
                        FilterLic(strIP, node_clone);
                    }
                    else
                    {
                        nmMsg.data.Add(new NumberMachineNode(strIP, id, "", "", GetStatus(strIP)));
                        FilterLic(strIP, null);
                    }
                }
            }
        }


        /// <summary>
        /// 过滤车牌
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="nmn"></param>
        private void FilterLic(string ip, NumberMachineNode nmn)
        {
            // Worked case: GetLicensePlate sets the gate's count to 0. The first call clears old
            // votes, and each call raises the count by one until it reaches 8. Each call can add
            // at most one vote, so the total reaches 8 only on the eighth call, and only if all
            // eight reads had a plate.
            int id = 0;
            int count = 0;

            // Filtering runs only for an address that has a gate id and a count below
            // FILTERINGNUMBER.
            if (ipIdMap.TryGetValue(ip, out id) && idCountMap.TryGetValue(id, out count) && count < FILTERINGNUMBER)//有映射关系，但数据没准备好，无法手动触发
            {
                Dictionary<NumberMachineNode, int> filter;
                if (!filterMap.ContainsKey(ip))
                {
                    //初始化
                    filter = new Dictionary<NumberMachineNode, int>();
                    filterMap.Add(ip, filter);

                }
                else
                {
                    if (!filterMap.TryGetValue(ip, out filter))
                    {
                        return;
                    }
                    else
                    {
                        // A count of 0 means GetLicensePlate has just opened a new window, so
                        // votes left over from an earlier window are removed.
                        if (count == 0)
                        {
                            filter.Clear();//开始刷新                            
                        }
                    }
                }

                // The count rises even for a null read, so no-plate reads use up the window.
                idCountMap[id] = count + 1;
                int nodeCount = 0;
                if(nmn == null)
                {
                    return;
                }
                else
                {
                    // The first read of a node adds it with one vote, and a repeated read adds one
                    // more.
                    if (filter.ContainsKey(nmn) && filter.TryGetValue(nmn, out nodeCount))
                    {
                        filter[nmn] = ++nodeCount;
                    }
                    else
                    {
                        filter.Add(nmn, 1);
                    }
                }
                
                filterCount = 0;                
                foreach (int nCount in filter.Values)//计数
                {
                    filterCount += nCount;
                }                

                // Example: 6 reads of plate A and 2 of plate B total 8, so nMax is 6 and only A is
                // queued. With 4 and 4, both reach the maximum and both are queued.
                if (filterCount >= FILTERINGNUMBER)
                {
                    lock (LicBuffer)
                    {
                        Dictionary<NumberMachineNode, int>.Enumerator enumerator = filter.GetEnumerator();

                        int nMax = filter.Values.Max();
                        NumberMachineNode numberMachineNode = null;

                        // Only the entries with the most votes are queued. Entries already in
                        // LicBuffer, and entries with the same plate as the one the client is
                        // currently handling, are skipped.
                        while (enumerator.MoveNext())//找出有效车牌信息
                        {
                            //记录回调得到最多的车牌信息
                            if (enumerator.Current.Value >= nMax)
                            {
                                if (enumerator.Current.Key != null)
                                {
                                    if (!LicBuffer.Contains(enumerator.Current.Key))
                                    {
                                        // A plate equal to the one the client currently holds in
                                        // aNode is not queued again.
                                        if (nmMsg.aNode?.LicenseNum != null && (nmMsg.aNode.LicenseNum == enumerator.Current.Key.LicenseNum))
                                        {
                                            continue;
                                        }
                                        nMax = enumerator.Current.Value;
                                        
                                        numberMachineNode = (NumberMachineNode)enumerator.Current.Key.Clone();
                                        // The clone's id is refreshed from ipIdMap. A node whose
                                        // address has lost its mapping is not queued.
                                        if (numberMachineNode != null && ipIdMap.TryGetValue(numberMachineNode.ip, out numberMachineNode.id))
                                        {
                                            LicBuffer.Enqueue((NumberMachineNode)numberMachineNode.Clone());

                                            if (numberMachineNode.id == 1)//id为1为 有感大门，播放欢迎语
                                            {
                                                string licenseNum = numberMachineNode.LicenseNum;
                                                // Runs on its own task so the 5-second display does
                                                // not hold LicBuffer. licenseNum is copied out
                                                // first, so the task does not depend on the node
                                                // after this point.
                                                Task.Factory.StartNew(() =>
                                                {
                                                    if (Monitor.Monitor.allInOneMachine != null)
                                                    {
                                                        Monitor.Monitor.allInOneMachine.Play(1, BroadcastModule.BroadcastBoard.PlayMode.SpeakedMedia, licenseNum, 6, 0, 0, 0);
                                                        Monitor.Monitor.allInOneMachine.Play(1, BroadcastModule.BroadcastBoard.PlayMode.AddText, licenseNum + "，入场", 0, 0, 0, 0);

                                                        Thread.Sleep(5000);
                                                        Monitor.Monitor.allInOneMachine.Play(1, BroadcastModule.BroadcastBoard.PlayMode.DeletePlay, "", 0, 0, 0, 0);

                                                    }
                                                });
                                            }
                                        }

                                    }
                                }                                    
                            }
                            
                        }

                    }
                    // Votes are discarded after each decision. A window that never reaches 8 votes
                    // keeps its votes until the next window clears them.
                    filterCount = 0;
                    filter.Clear();//过滤完毕
                }
            }
        }

        /// <summary>
        /// 停止图像
        /// </summary>
        /// <param name="handleInput"></param>
        private void StopPlay(int handleInput)
        {
            // Handle 0 means no device, so nothing is stopped.
            if (handleInput != 0)
            {
                VzLPRClient_StopRealPlay(handleInput);
            }

        }

        /// <summary>
        /// 主动触发
        /// </summary>
        /// <param name="handle"></param>
        private void ActivateSnap(int handle)
        {
            // Only positive handles are triggered.
            if (handle > 0)
            {
                VzLPRClient_ForceTrigger(handle);
            }
        }

        /// <summary>
        /// 获取端
        /// </summary>
        /// <param name="ipp"></param>
        /// <param name="ipe"></param>
        private void GetIpEndPoint(string ipp, out IPEndPoint ipe)
        {
            // convert address given to an IP endpoint
            IPAddress addr = IPAddress.Parse(ipp.Remove(ipp.LastIndexOf(':')));
            // The address is taken before the last colon and the port after the first. For an IPv4
            // string these are the same colon, so port text "80" becomes port 80.
            string target = ipp.Substring(ipp.IndexOf(':') + 1);
            ipe = new IPEndPoint(addr, int.Parse(target));
        }

        /// <summary>
        /// Returns true once the name has been registered in namePicMap, even if building the
        /// controls threw. In that case pic is IntPtr.Zero.
        /// </summary>
        private bool CreatePic(int index, int handle, out IntPtr pic)//创建图片
        {
            pic = IntPtr.Zero;
            //创建图片框  
            PictureBox picVideoOut = new PictureBox
            {
                Width = 179,
                Height = 127,
                Name = "PictureBox" + Convert.ToString(index)
            };

            lock (namePicMap)
            {
                if (!namePicMap.ContainsKey(picVideoOut.Name))
                {
                    //添加到集合
                    IntPtr picHandle = IntPtr.Zero;
                    try
                    {
                        Control flp = FromHandle(flowLayoutPanel1);

                        string strIP = Get_IP(handle);
                        // An unmapped address leaves id at 0, so the label and the panel name show
                        // 0.
                        ipIdMap.TryGetValue(strIP, out int id);
                        //创建表框
                        TableLayoutPanel tlp = new TableLayoutPanel()
                        {
                            Name = "tlp" + Convert.ToString(id),
                            ColumnCount = 1,
                            RowCount = 2,
                            Size = new Size(185, 168),
                            TabIndex = 3
                        };

                        Label lb_numMachine = new Label
                        {
                            Text = "编号" + id + "\nIP:" + strIP,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Size = new Size(179, 27)
                        };
                        // The label sits in the top row (20%) and the video in the bottom row
                        // (80%).
                        tlp.Controls.Add(picVideoOut, 0, 1);
                        tlp.Controls.Add(lb_numMachine, 0, 0);
                        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
                        tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 80F));

                        // On a thread other than the UI thread, Invoke blocks until the controls
                        // are added, so picHandle is set before this method returns. Example: a
                        // 1000x600 panel gives a 300x294 table, a 295x232 picture and a 295x55
                        // label.
                        if (flp.InvokeRequired)
                        {
                            flp.Invoke(new Action(() =>
                            {
                                tlp.Width = (int)(flp.Width * 0.30);
                                tlp.Height = (int)(flp.Height * 0.49);

                                picVideoOut.Width = tlp.Width - 5;
                                picVideoOut.Height = (int)(tlp.Height * 0.79);

                                lb_numMachine.Width = tlp.Width - 5;
                                lb_numMachine.Height = (int)(tlp.Height * 0.19);
                                
                                flp.Controls.Add(tlp);  
                                
                                picHandle = picVideoOut.Handle;
                            }));
                        }
                        else
                        {
                            // When already on the UI thread, only the picture box is added, with
                            // no table or label.
                            flp.Controls.Add(picVideoOut);
                            picHandle = picVideoOut.Handle;
                        }                                                             
                    }
                    catch(Exception e)
                    {                        
                        Console.WriteLine(e.Message);
                    }
                    
                    namePicMap.Add(picVideoOut.Name, picHandle);
                    pic = picHandle;
                    return true;
                }
                else
                {
                    return false;
                }
            }            
        }

        /// <summary>
        /// 获取连接状态
        /// </summary>
        /// <param name="devIP"></param>
        /// <returns></returns>
        private int GetStatus(string devIP)
        {
            // Returns the SDK's connection byte, which UpdateStatus treats as connected when it is
            // 1. An address with no open handle gives -1.
            int handle;
            byte status = 0;
            if (ipHandleMap.TryGetValue(devIP, out handle))
            {
                VzLPRClient_IsConnected(handle, ref status);                
                return status;
            }
            return -1;            
        }

        /// <summary>
        /// 获取IP
        /// </summary>
        /// <param name="lprHandle"></param>
        /// <returns></returns>
        private string Get_IP(int lprHandle)
        {
            // The SDK writes the address into a 32-byte buffer that starts at ip[0]. The text is
            // decoded with the system default encoding, and trailing NULs are trimmed.
            byte[] ip = new byte[32];
            int nMaxIPLen = 32;
            VzLPRClient_GetDeviceIP(lprHandle, ref ip[0], nMaxIPLen);
            return System.Text.Encoding.Default.GetString(ip).TrimEnd('\0');
        }

        /// <summary>
        /// 检测节点是否合法
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        private bool NodeValidation(NumberMachineNode node)
        {
            // A node is valid only with a non-empty ip that is not "used" and a non-empty plate. A
            // used node, whose ip is "", therefore fails.
            if (node != null && node.ip != null && node.ip != "" && node.ip != "used" && node.LicenseNum != null && node.LicenseNum != "")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 开始
        /// </summary>
        public void Start()
        {
            //异步连接，减少拆分建立chanel开销耗时。
            Task.Factory.StartNew(() =>
            {
                // Discovery is stopped before it is started, so a repeated Start does not register
                // the callback twice. The static field keeps the delegate referenced while native
                // code uses it.
                isClosing = false;
                //设备连接
                try
                {
                    VzClientSDK.VZLPRClient_StopFindDevice();
                    find_DeviceCB = new VzClientSDK.VZLPRC_FIND_DEVICE_CALLBACK_EX(FIND_DEVICE_CALLBACK_EX);//初始化初始化并设置枚举设备回调函数
                    VzClientSDK.VZLPRClient_StartFindDeviceEx(find_DeviceCB, IntPtr.Zero);
                }
                catch (System.Exception)
                {
                }
            });
 
            //开启过滤线程
            Task.Factory.StartNew(() =>
            {
                Run();
            });
            // Run and the clock task start right away, possibly before the discovery task has
            // reset isClosing.
            Task.Factory.StartNew(DateTimeInfo);
            

        }

        /// <summary>
        /// 结束
        /// </summary>
        public void Stop()
        {
            // Discovery is stopped first, so no further DeviceLink calls can add handles while the
            // maps are being cleared.
            VzClientSDK.VZLPRClient_StopFindDevice();

            lock (devPicMap)
            {
                Dictionary<int,IntPtr>.Enumerator it = devPicMap.GetEnumerator();
                while(it.MoveNext())
                {
                    // Each device with a picture box has its stream stopped before its handle is
                    // closed.
                    if (it.Current.Key != 0)
                    {
                        StopPlay(it.Current.Key);
                        VzLPRClient_Close(it.Current.Key);
                    }
                }
                // Devices opened without a picture box are closed too.
                lock (ipHandleMap)
                foreach (int handle in ipHandleMap.Values)
                {
                    if (!devPicMap.ContainsKey(handle))
                    {
                        VzLPRClient_Close(handle);
                    }
                }
                // handleCallbackMap, LicBuffer, filterMap, idCountMap and nmMsg are not cleared
                // here and keep their contents.
                isClosing = true;
                devPicMap.Clear();
            }

            lock (namePicMap)
            {
                namePicMap.Clear();
            }

            lock (ipIdMap)
            {
                ipIdMap.Clear();
            }

            lock (ipHandleMap)
            {
                ipHandleMap.Clear();
            }

        }

        /// <summary>
        /// 得到消息，客户端调用该方法
        /// </summary>
        /// <returns></returns>
        public AbstractMessage GetMessage()
        {
            //返回号牌机识别到的抬杆车牌的最新消息
            lock (LicBuffer)
            {
                // A new plate is fetched only when the current aNode is invalid, so a valid plate
                // is offered again on every call until SetMessage consumes it.
                if (!NodeValidation(nmMsg.aNode))
                {
                    // Makes one rotation through the queue. Nodes that do not match go back to the
                    // end, so their order is kept.
                    for (int i = 0; i < LicBuffer.Count; i++)
                    {
                        NumberMachineNode node = LicBuffer.Dequeue();

                        if (NodeValidation(node))
                        {
                            // The previous aNode, for example one already marked used, is put back
                            // as a clone so that Run can drop it later.
                            if (nmMsg.aNode?.ip != null)
                            {
                                LicBuffer.Enqueue((NumberMachineNode)nmMsg.aNode.Clone());
                            }
                            nmMsg.aNode = node;
                            break;
                        }
                        else
                        {
                            LicBuffer.Enqueue(node);
                        }
                    }

                    // If no valid node was found, aNode is returned to the queue when it has an ip
                    // and is then set to null, so the caller receives nmMsg with no plate.
                    if (!NodeValidation(nmMsg.aNode))
                    {
                        if (nmMsg.aNode?.ip != null)
                        {
                            LicBuffer.Enqueue((NumberMachineNode)nmMsg.aNode.Clone());
                        }
                        nmMsg.aNode = null;
                    }
                }
            }
            // Every caller gets the same shared object rather than a copy.
            return nmMsg;
        }

        /// <summary>
        /// 设置消息，设置节点“已经被用掉的消息”，消息一定是节点
        /// </summary>
        /// <param name="message"></param>
        public void SetMessage(AbstractMessage message)
        {
            // The exact type is compared, so a subclass of NumberMachineMessage or Command is not
            // handled.
            if (message.GetType().Equals(typeof(NumberMachineMessage)))
            {
                NumberMachineNode node = ((NumberMachineMessage)message).aNode;

                lock (LicBuffer)
                {
                    // A consumed plate is signalled by a node whose ip is "". If its plate matches
                    // aNode, aNode is marked, queued for Run to drop, and cleared, so the next
                    // GetMessage moves on to the next plate.
                    if (node != null && node.ip != null && node.ip == "")
                    {
                        if (nmMsg != null && nmMsg.aNode != null && nmMsg.aNode.LicenseNum == node.LicenseNum)
                        {
                            nmMsg.aNode.ip = "";
                            LicBuffer.Enqueue((NumberMachineNode)nmMsg.aNode.Clone());
                            nmMsg.aNode = null;
                        }
                        else
                        {
                            // Otherwise only the first buffered node with the same plate is marked
                            // used. The rotation puts every node back, so the queue order is kept.
                            for (int i = 0; i < LicBuffer.Count; i++)
                            {
                                NumberMachineNode LICnode = LicBuffer.Dequeue();
                                if (LICnode.LicenseNum == node.LicenseNum)
                                {
                                    LICnode.ip = "";//标为已经被客户端使用
                                    LicBuffer.Enqueue(LICnode);
                                    break;//目的是匹配并更改ip，找到对应车牌后break
                                }
                                else
                                {
                                    LicBuffer.Enqueue(LICnode);
                                }
                            }
                        }
                    }
                }
            }
            if(message.GetType().Equals(typeof(Command)))
            {
                Command command = (Command)message;

                // The gate id is turned into its address and then into an open handle. If the id
                // has no open device, nothing is set and nothing is printed.
                if(command != null && command.id != 0)
                {
                    lock (ipIdMap)
                    {
                        foreach(var ipidpair in ipIdMap)
                        {
                            int ipHandle = 0;
                            if (ipidpair.Value == command.id)
                            {
                                if(ipHandleMap.TryGetValue(ipidpair.Key, out ipHandle))
                                {
                                    snapshotDevHandle = ipHandle;
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    Console.WriteLine("参数错误，图片未保存");
                }
                
            }

        }

        /// <summary>
        /// 根据闸机口号获取实时的信息
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string GetLicensePlate(int id)
        {           
            string license = "";
            lock (idCountMap)
            {
                // Setting the count to 0 opens an 8-read filtering window for this gate in
                // FilterLic.
                if (idCountMap.ContainsKey(id))
                {
                    idCountMap[id] = 0;
                }
            }
            // The caller is blocked until this task ends: up to 8 passes, each followed by a sleep
            // of about 1 second.
            Task.Factory.StartNew(() =>
            {
                NumberMachineNode node = null;
                int waitingSencond = 8;
                while (node == null && waitingSencond-- > 0)
                {
                    lock (LicBuffer)
                    {
                        for (int i = 0; i < LicBuffer.Count; i++)
                        {
                            // A node with the wanted gate id is removed and not put back, so each
                            // queued plate is returned once. Other nodes are rotated back in
                            // order.
                            node = LicBuffer.Dequeue();
                            if (node != null)
                            {
                                if (node.id == id)
                                {
                                    license = node.LicenseNum;
                                    break;
                                }
                                else
                                {
                                    LicBuffer.Enqueue(node);
                                    node = null;
                                }
                            }                                                      
                        }
                    }
                    // The sleep also follows the pass that found a node, so even an immediate
                    // match returns after about 1 second.
                    Thread.Sleep(1000);
                    if(waitingSencond == 0)
                    {
                        Console.WriteLine("本次未找到号牌");
                    }
                }
            }).Wait();

            // Returns "" when no plate for this gate arrived within the passes.
            return license;
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public Image GetImage(int id)
        {
            return null;
        }
    }
}
