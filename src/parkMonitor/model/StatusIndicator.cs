namespace parkMonitor.model
{
    /// <summary>
    /// Numbers are explicit, so values stored or sent elsewhere stay stable; add new types with new
    /// numbers.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,
        WebServer = 1, // web服务器
        Mobile = 2, // 手机
        Central = 3, // 中控端 (服务器)
        PLC = 4, //PLC端 (客户端)
        NumMachine = 5, // 号牌机端 (服务器)
        Laser = 6, // 激光测量端 (杂物表) (客户端)
        Tray = 7, // 托盘端 (服务器)
        Robot = 8, // 机械手 (客户端)
        Raster = 9, // 光栅 (汽车表) (客户端)
        Ultrasonic = 10, // 超生波 (汽车表) (客户端)
        Sensor = 11, // 传感器 (汽车表) (客户端)
        Garage = 12, // 车库
        Car = 13, // 汽车
        OrtherObject = 14, // 车上物体
        OrtherDevice = 15  // 其他设备
    }

    /// <summary>
    /// Offline is 1 here, but 2 in AlarmStatus and 0 in EnumNumberMachineStatus. Don't cast
    /// numerically between these enums.
    /// </summary>
    public enum ComInfoStatus// 用于设备状态表示  不再详细区分服务端和客户端
    {
        None = 0,
        Offline = 1, // 客户端离线 
        Normal = 2,  // 设备无报警 正常运行
        Warning = 3, // 服务器报警
        Error = 4,    // 服务器错误
        Wait = 5,  // 等待运行  等待plc指令
        Working = 6, // 正在运行
        Maintain = 7 //  检修中
    }

    /// <summary>
    /// Ordered from None up to Error.
    /// </summary>
    public enum AlarmStatus{  // 预警状态 
       None = 0, Normal = 1, Offline = 2, Info = 3, Reset = 4, Warning = 5,  Error = 6
    }


}
