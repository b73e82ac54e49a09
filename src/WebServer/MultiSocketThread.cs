/*
 * Runs a single request and reply exchange over one accepted TCP connection. Run sends the
 * prepared message as JSON and reads one reply into a buffer of at most 256 bytes. It parses the
 * reply as a MessageUTF8, enqueues it into CentralForWeb's shared queue unless parsing failed, and
 * then closes the stream.
 */
using parkMonitor.entity;
using parkMonitor.Tools;
using System;
using System.Net.Sockets;

namespace WebServer
{
    /// <summary>
    /// 一次性通讯线程
    /// </summary>
    public class MultiSocketThread
    {
        private MessageUTF8 message;
        public TcpClient tcpClient { get; set; }
        public NetworkStream ns { get; set; }

        public MultiSocketThread(TcpClient tcpClient)
        {
            this.tcpClient = tcpClient;
            this.ns = tcpClient.GetStream();
            message = new MessageUTF8();
            // This command '0' message is what Run sends first on every connection.
            message.cmd = '0';
        }

        public MultiSocketThread()
        {
            
        }
        public void SendMessage(AbstractMessage message)
        {
            byte[] send = JsonByByteToObjectTools.ObjToJsonByte(message); 
            ns.Write(send, 0, send.Length);
            ns.Flush();
        }

        public AbstractMessage ReceiverMessage()
        {
            try
            {
                byte[] recv = new byte[256];
                // One Read fills at most 256 bytes, and the array is trimmed to the count actually
                // read. A longer reply, or one split across reads, is parsed from this first chunk
                // only.
                Array.Resize(ref recv, ns.Read(recv, 0, recv.Length));
                message = parkMonitor.Tools.JsonByByteToObjectTools.JsonByteToObj<MessageUTF8>(recv);
                ns.Flush();
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
                // Any read or parse failure gives null, which Run checks before it enqueues.
                message = null;
            }
            return message;
        }

        public void Run()    
        {
            SendMessage(message);   
            MessageUTF8 received=(MessageUTF8)ReceiverMessage();
            // A reply that could not be read or parsed is not queued.
            if (received != null)
            {
                CentralForWeb.blockingQueue.Enqueue(received);
            }
            // The stream is closed whether or not a reply was queued.
            Close();
        }

        public void Close()
        {
            ns.Close();   
            return;
        }
    }
}
