/*
 * Loads a flat table of UI texts, stored as triples of key, Chinese text and English text, into a
 * dictionary once, then exposes each entry through a read-only property named after its key,
 * shared through the static ins instance. The constructor walks the table in steps of three and
 * takes the column whose offset equals the numeric LangType value, then adds one fixed about-box
 * string. Every getter only reads the dictionary, so each property name must have a matching key.
 * PropertyChanged lets data-bound views re-read values when outside code calls
 * FirePropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace parkMonitor.language
{
    /// <summary>
    /// The numeric values are column offsets inside each triple of lng: 1 picks the Chinese text, 2
    /// the English; a third language would need a new column at offset 3 and a stepValue of 4.
    /// </summary>
    public enum LangType
    {
        zh_cn = 1,  // 中文
        en_us=2     // 英文
    }
    
    /// <summary>
    /// Each instance builds its own mapLng from the same table; ins is the shared one, created when
    /// the class is first used.
    /// </summary>
    public class Language: INotifyPropertyChanged
    {
        /// <summary>
        /// 语言
        /// </summary>
        public static Language ins = new Language();
        /// <summary>
        /// 语言类型
        /// </summary>
        public LangType lngType = LangType.zh_cn;

        /// <summary>
        /// Filled only by the constructor, so it holds the language lngType named at construction,
        /// which is zh_cn from its field initializer; assigning lngType later does not reload it.
        /// </summary>
        private Dictionary<string, string> mapLng = new Dictionary<string, string>();

        /// <summary>
        /// 语言数组库
        /// </summary>
        private string[] lng = new string[] {
            // 部分界面中使用
            "autoPackSys","智能泊车系统","Intelligent Pack System",
            "central","中控","Central",
            "centralPort","中控端","Central",
            "webServer", "Web服务器", "Web Server",
            "plc","PLC","PLC",
            "numMachinePort", "号牌机端", "Num Plate Machine",
            "numMachine","号牌机","Num Plate Machine",
            "measurePort","测量端","measuring",
            "laser", "激光","Laser",
            "trayPort","托盘端", "Tray",
            "tray", "托盘", "Tray",
            "robotPort","机械手端", "Robot",
            "robot", "机械手","Robot",
            "robotTongs", "机械手","Robot",
            "raster", "光栅","Raster",
            "ultrasonic", "超声波","Ultrasonic",
            "sensor", "传感器","Sensor",
            "garage", "车库","Central",
            "car", "车辆","Car",
            "carObject", "车辆物体","Car",
            "ortherObject", "其他物体","Orther Object",
            "cpu", "CPU","CPU",
            "mem", "内存","Mem",
            "hostNmae", "主机名","Host Name",
            "gpu", "显卡","GPU",
            "os","操作系统","OS",
            "version", "版本","Version",
            "mainPanel", "主界面", "Main Panel",
            "name", "名称", "Name",
            "info", "信息", "Info",
            "detail", "详细信息", "Details",
            "alarmInfo","报警信息", "Alarm Info",
            "serNum","编号","SN",
            "log","日志","Log",
            "ok","确定","Ok",
            "cancel","取消","Cancel",
            "sureExit","确定退出？","Sure Exit?",
            "devInfo","设备信息","Device Info",
            "devList","设备列表","Device List",
            "devName","设备名","Device Name",
            "reset","复位","Reset",
            "write", "写入","Write",
            // 菜单栏
            "file","文件","File",
            "open", "打开","Open",
            "close", "关闭","Close",
            "import", "导入","Import",
            "exit", "退出","Exit",
            "noDev", "无设备","No Device",
            "run","启动", "Run",
            "all","全部","All",
            "transferSys","转运系统","Transfer Sys",
            "laserRadar","激光雷达","Laser & Radar",
            "robotHand","机械手","Robot Hand",
            "measureSys","测量系统","Measure Sys",
            "restartProcess","重启上次流程", "restart last process", 
            "view","视图","View",
            "carView","车位视图", "Car View",
            "robotView","机械手","Robot View",
            "alarm","预警","Alarm",
            "check","检查","Check",
            "help","帮助","Help",
            "sysInfo","系统信息","Sys Info",
            "helpDoc","使用帮助","Help Doc",
            "aboutUs","关于我们","About Us",
            "cmd", "命令","Command",
            "startClient", "启动客户端","Start Client",
            "startServer", "启动服务器","Start Server",
            "server","服务器","Server",
            "client", "客户端","Client",
            "offline","离线","Offline",
            "normal","正常","Normal",
            "canReset","可复位","Can Reset",
            "warning","警告","Warn",
            "error","错误","Error",
            "aFrew", "个", " ",
            "connect","连接", "Connect",
            "disconnect","断开", "Disconnect",
            "search","搜索","Search",
                  };

        /// <summary>
        /// 类初始化加载
        /// </summary>
        public Language()
        {
            // 加载语言
            int stepValue = 3;
            // Field initializers run before this body, so lngType is already zh_cn here and
            // valIndex is 1; with en_us it would be 2.
            int nameIndex = 0, valIndex = (int)lngType;

            // lng.Length must be a multiple of 3, or the last partial row reads past the end; that
            // IndexOutOfRangeException, thrown while ins is created, surfaces as a
            // TypeInitializationException on first use of the class.
            for (int i = 0; i < lng.Length; i += stepValue)
            {
                // Example: at i = 3 the row is "central","中控","Central", so with valIndex 1
                // mapLng["central"] becomes "中控". The indexer overwrites instead of throwing, so a
                // repeated key keeps the text of its last row.
                mapLng[lng[i + nameIndex]] = lng[i + valIndex];
            }

            //  添加自定义的语言 部分中文以与原软件保持一致 
            mapLng["aboutWinText"] = "智能泊车系统 中控端\r\n\r\n示例机构\r\n\r\nCopyRight(C) 2013 - 2018\r\n保留所有权利";
        }


        /// <summary>
        /// 智能停车系统
        /// </summary>
        public string autoPackSys
        {
            // A key missing from mapLng makes the Dictionary indexer throw KeyNotFoundException
            // rather than return null, so every new property needs a matching triple in lng.
            get { return mapLng["autoPackSys"]; }
        }
        /// <summary>
        /// 中控
        /// </summary>
        public string central
        {
            // central and garage both hold "Central" as English text but differ in Chinese, so
            // only Chinese mode tells them apart.
            get { return mapLng["central"]; }
        }
        /// <summary>
        /// 中控端
        /// </summary>
        public string centralPort
        {
            get { return mapLng["centralPort"]; }
        }
        /// <summary>
        /// web服务器
        /// </summary>
        public string webServer
        {
            get { return mapLng["webServer"]; }
        }
        /// <summary>
        /// PLC
        /// </summary>
        public string plc
        {
            // Both text columns of the plc row are "PLC", so this value is the same in either
            // language.
            get { return mapLng["plc"]; }
        }
        /// <summary>
        /// 号牌机端
        /// </summary>
        public string numMachinePort
        {
            get { return mapLng["numMachinePort"]; }
        }
        /// <summary>
        /// 号牌机
        /// </summary>
        public string numMachine
        {
            get { return mapLng["numMachine"]; }
        }
        /// <summary>
        /// 测量端
        /// </summary>
        public string measurePort
        {
            get { return mapLng["measurePort"]; }
        }
        /// <summary>
        /// 激光
        /// </summary>
        public string laser
        {
            get { return mapLng["laser"]; }
        }
        /// <summary>
        /// 托盘端
        /// </summary>
        public string trayPort
        {
            get { return mapLng["trayPort"]; }
        }
        /// <summary>
        /// 托盘
        /// </summary>
        public string tray
        {
            get { return mapLng["tray"]; }
        }
        /// <summary>
        /// 机械手端
        /// </summary>
        public string robotPort
        {
            get { return mapLng["robotPort"]; }
        }
        /// <summary>
        /// 机械手
        /// </summary>
        public string robot
        {
            // robot and robotTongs are separate keys that hold the same texts; either can be
            // changed without touching the other.
            get { return mapLng["robot"]; }
        }

        /// <summary>
        /// 机械手
        /// </summary>
        public string robotTongs
        {
            get { return mapLng["robotTongs"]; }
        }
        /// <summary>
        /// 光栅
        /// </summary>
        public string raster
        {
            get { return mapLng["raster"]; }
        }
        /// <summary>
        /// 超声波
        /// </summary>
        public string ultrasonic
        {
            get { return mapLng["ultrasonic"]; }
        }
        /// <summary>
        /// 传感器
        /// </summary>
        public string sensor
        {
            get { return mapLng["sensor"]; }
        }
        /// <summary>
        /// 车库
        /// </summary>
        public string garage
        {
            get { return mapLng["garage"]; }
        }
        /// <summary>
        /// 车辆
        /// </summary>
        public string car
        {
            get { return mapLng["car"]; }
        }
        /// <summary>
        /// 车辆物体
        /// </summary>
        public string carObject
        {
            get { return mapLng["carObject"]; }
        }
        /// <summary>
        /// 其他物体
        /// </summary>
        public string ortherObject
        {
            // The property name and the lng key must match character for character, including the
            // spelling ortherObject.
            get { return mapLng["ortherObject"]; }
        }
        /// <summary>
        /// CPU
        /// </summary>
        public string cpu
        {
            get { return mapLng["cpu"]; }
        }
        /// <summary>
        /// 内存
        /// </summary>
        public string mem
        {
            get { return mapLng["mem"]; }
        }
        /// <summary>
        /// 主机名
        /// </summary>
        public string hostNmae
        {
            // Same rule: the key is spelled hostNmae in both the table and here.
            get { return mapLng["hostNmae"]; }
        }
        /// <summary>
        /// 显卡
        /// </summary>
        public string gpu
        {
            get { return mapLng["gpu"]; }
        }
        /// <summary>
        /// 操作系统
        /// </summary>
        public string os
        {
            get { return mapLng["os"]; }
        }
        /// <summary>
        /// 版本
        /// </summary>
        public string version
        {
            get { return mapLng["version"]; }
        }
        /// <summary>
        /// 主界面
        /// </summary>
        public string mainPanel
        {
            get { return mapLng["mainPanel"]; }
        }
        /// <summary>
        /// 名称
        /// </summary>
        public string name
        {
            get { return mapLng["name"]; }
        }
        /// <summary>
        /// 信息
        /// </summary>
        public string info
        {
            get { return mapLng["info"]; }
        }
        /// <summary>
        /// 详细信息
        /// </summary>
        public string detail
        {
            get { return mapLng["detail"]; }
        }
        /// <summary>
        /// 报警信息
        /// </summary>
        public string alarmInfo
        {
            get { return mapLng["alarmInfo"]; }
        }
        /// <summary>
        /// 编号
        /// </summary>
        public string serNum
        {
            get { return mapLng["serNum"]; }
        }
        /// <summary>
        /// The getters from here on carry no doc comment but follow the same pattern, passing their
        /// own name as the key string.
        /// </summary>
        public string log
        {
            get { return mapLng["log"]; }
        }
        public string ok
        {
            get { return mapLng["ok"]; }
        }
        public string cancel
        {
            get { return mapLng["cancel"]; }
        }
        public string sureExit
        {
            get { return mapLng["sureExit"]; }
        }
        public string devInfo
        {
            get { return mapLng["devInfo"]; }
        }
        public string devList
        {
            get { return mapLng["devList"]; }
        }
        public string devName
        {
            get { return mapLng["devName"]; }
        }
        public string reset
        {
            get { return mapLng["reset"]; }
        }
        public string write
        {
            get { return mapLng["write"]; }
        }
        public string file
        {
            get { return mapLng["file"]; }
        }
        public string open
        {
            get { return mapLng["open"]; }
        }
        public string close
        {
            get { return mapLng["close"]; }
        }
        public string import
        {
            get { return mapLng["import"]; }
        }
        public string exit
        {
            get { return mapLng["exit"]; }
        }
        public string noDev
        {
            get { return mapLng["noDev"]; }
        }
        public string run
        {
            get { return mapLng["run"]; }
        }
        public string all
        {
            get { return mapLng["all"]; }
        }
        public string transferSys
        {
            get { return mapLng["transferSys"]; }
        }
        public string laserRadar
        {
            get { return mapLng["laserRadar"]; }
        }
        public string robotHand
        {
            get { return mapLng["robotHand"]; }
        }
        public string measureSys
        {
            get { return mapLng["measureSys"]; }
        }
        public string restartProcess
        {
            get { return mapLng["restartProcess"]; }
        }
        public string view
        {
            get { return mapLng["view"]; }
        }
        public string carView
        {
            get { return mapLng["carView"]; }
        }
        public string alarm
        {
            get { return mapLng["alarm"]; }
        }
        public string check
        {
            get { return mapLng["check"]; }
        }
        public string help
        {
            get { return mapLng["help"]; }
        }
        public string sysInfo
        {
            get { return mapLng["sysInfo"]; }
        }
        public string helpDoc
        {
            get { return mapLng["helpDoc"]; }
        }
        public string aboutUs
        {
            get { return mapLng["aboutUs"]; }
        }
        public string cmd
        {
            get { return mapLng["cmd"]; }
        }
        public string startClient
        {
            get { return mapLng["startClient"]; }
        }
        public string startServer
        {
            get { return mapLng["startServer"]; }
        }
        public string server
        {
            get { return mapLng["server"]; }
        }
        public string client
        {
            get { return mapLng["client"]; }
        }
        public string offline
        {
            get { return mapLng["offline"]; }
        }
        public string normal
        {
            get { return mapLng["normal"]; }
        }
        public string canReset
        {
            get { return mapLng["canReset"]; }
        }
        public string warning
        {
            get { return mapLng["warning"]; }
        }
        public string error
        {
            get { return mapLng["error"]; }
        }
        /// <summary>
        /// The English text of aFrew is a single space, so English output gets a space where
        /// Chinese output gets 个.
        /// </summary>
        public string aFrew
        {
            get { return mapLng["aFrew"]; }
        }
        public string connect
        {
            get { return mapLng["connect"]; }
        }
        public string disconnect
        {
            get { return mapLng["disconnect"]; }
        }
        public string search
        {
            get { return mapLng["search"]; }
        }
        // 自定义的语言 部分
        public string aboutWinText
        {
            // aboutWinText is not in lng; the constructor adds it after the loop, so it returns
            // the same text whatever lngType is and would replace any lng row with that key.
            get { return mapLng["aboutWinText"]; }
        }


        // 对外表示修改了该类 
        public virtual event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Raises PropertyChanged for one property name and does nothing when no handler is
        /// attached. By the INotifyPropertyChanged convention, a null or empty name tells listeners
        /// every property changed, which works here because each getter reads mapLng afresh.
        /// </summary>
        public virtual void FirePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
