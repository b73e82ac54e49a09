/*
 * Sends play commands to the all-in-one voice and LED unit. Each Play call formats its arguments
 * as one comma-joined line and opens a new TCP connection, with the wait bounded by the timeout.
 * It then writes the line's UTF-8 bytes and closes the connection. Between calls the object keeps
 * only the address, port and timeout given to the constructor.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace BroadcastModule
{
    /// <summary>
    /// 一体机（语音播报与LED屏）。每次播放作为一行UTF-8文本经TCP发给一体机：
    /// id,模式,文本,arg1,arg2,arg3,arg4
    /// </summary>
    public class BroadcastBoard
    {
        public enum PlayMode
        {
            SpeakedMedia,   // 语音播报
            AddText,        // 显示文字
            DeletePlay      // 清除
        }

        private readonly string ip;
        private readonly int port;
        private readonly int timeoutSeconds;

        /// <param name="timeoutSeconds">等待一体机的时间（秒）</param>
        public BroadcastBoard(string ip, int port, int timeoutSeconds)
        {
            this.ip = ip;
            this.port = port;
            this.timeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// 一体机无法连接时只打印提示，不抛出
        /// </summary>
        public void Play(int id, PlayMode mode, string text, int arg1, int arg2, int arg3, int arg4)
        {
            // Enum values are joined by name, and text goes in as is. For example, Play(1,
            // AddText, "鄂A12345", 0, 0, 0, 0) gives "1,AddText,鄂A12345,0,0,0,0" plus a newline,
            // and empty text leaves an empty field, as in "1,DeletePlay,,0,0,0,0".
            string line = string.Join(",", id, mode, text, arg1, arg2, arg3, arg4) + "\n";
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // Wait gives up after timeoutSeconds * 1000 ms, so 1 s gives 1000 ms. A
                    // refused connect faults the task and Wait throws an AggregateException, so
                    // the catch reports the message of GetBaseException rather than the wrapper's.
                    if (!client.ConnectAsync(ip, port).Wait(timeoutSeconds * 1000))
                    {
                        throw new TimeoutException("连接超时");
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(line);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("一体机" + ip + ":" + port + "无法连接，" + ex.GetBaseException().Message);
            }
        }
    }
}
