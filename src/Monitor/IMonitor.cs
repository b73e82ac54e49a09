/*
 * Monitor contract: display PLC info, terminal state, licence plate and photo; start and stop.
 */
namespace Monitor
{
    public interface IMonitor
    {
        void DisplayPLCInfo();
        void DisplayTerminalState();
        void DisplayLicensePlate(); // 显示车牌
        void DisplayImage(); // 展示车牌的图片
        void Start();
        void Stop();
    }
}
