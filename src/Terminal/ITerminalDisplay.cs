/*
 * Terminal-device contract: query terminal state, then start or stop the display.
 */
namespace Terminal
{
    /// <summary>
    /// 终端设备展示
    /// </summary>
    public interface ITerminalDisplay
    {
        void GetTerminalState();
        void Start();
        void Stop();
    }
}
