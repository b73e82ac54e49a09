/*
 * Accepts TCP connections from the web side and hands each one to a background worker that
 * exchanges one message and queues the reply. Start first connects to a configured probe host to
 * learn which local address to listen on, then stores the address and port and calls Run. Run
 * starts a task that starts the shared listener and accepts clients in a loop. If the listener
 * cannot start, the task retries it every ten seconds. Stop sets the closing flag and stops the
 * listener, which ends the loop.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net;
using parkMonitor.tools;

namespace WebServer
{
    public class CentralForWeb : IWebServer
    {
        /// <summary>
        /// Set by Start before Run is called. Run's task reads it when it creates the listener.
        /// </summary>
        private int port;
        private IPAddress localAddr;
        /// <summary>
        /// Set only by Stop. Every loop in Run's task checks it, so once it is true the task
        /// finishes its current step and exits.
        /// </summary>
        private bool isClosing = false;
        
        /// <summary>
        /// Static, so every MultiSocketThread worker enqueues its parsed reply into this one shared
        /// queue.
        /// </summary>
        public static BlockingQueue blockingQueue = new BlockingQueue();

        
        /// <summary>
        /// Holds only the most recent connection, because each accept replaces it. The Close calls
        /// in WebConnect and at the end of Run reach only that connection.
        /// </summary>
        public MultiSocketThread multiSocketThread { get; set; }

        /// <summary>
        /// 创建连接
        /// </summary>
        /// <param name="listener"></param>

        private void WebConnect(TcpListener listener)  
        {
      
            try
            {
                if (listener != null) //判断连接成功,连接成功执行创建多线程进行与web服务器相连
                {
                    // Blocks until a client connects. Stopping the listener makes this call throw,
                    // which is how Stop breaks the loop.
                    TcpClient tcpClient = listener.AcceptTcpClient();
                    multiSocketThread = new MultiSocketThread(tcpClient);
                    Thread thread = new Thread(multiSocketThread.Run); 
                    // A background thread does not keep the process alive after the foreground
                    // threads end.
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                if (multiSocketThread != null) 
                {
                    multiSocketThread.Close();
                }
                
                Console.WriteLine(ex.Message);
                // The new exception is caught in Run's loop. Because linked is still true there,
                // the retry loop is skipped and accepting resumes after the five-second pause.
                throw new Exception();
            }
        }

        /// <summary>
        /// 长时间阻塞接受URL请求
        /// </summary>
        private void Run()
        {
            // Written inside the task and read by both the accept loop and the retry loop, to
            // decide which of them runs.
            bool linked = false;
            Task.Factory.StartNew(() =>
            {
                TcpListener listener=null;
                try
                {
                    // The singleton keeps the first address and port it was given, so later calls,
                    // including the retries, get the same listener object.
                    listener = LazySingleton.GetInstance(localAddr, port);
                    listener.Start();
                    linked = true;
                }
                catch (Exception)
                {
                    Console.WriteLine("未能与Web服务器连接,本地ip错误或网络异常");
                    linked = false;
                }
                while (!isClosing)
                {
                    try
                    {
                        while (linked && !isClosing)
                        {
                            WebConnect(listener);
                        }
                        if (!linked)
                        {
                            // Routes an unstarted listener into the catch block, where the retry
                            // loop lives.
                            throw new Exception();
                        }
                    }
                    catch (Exception)
                    {

                        parkMonitor.tools.MyTimer timer = new parkMonitor.tools.MyTimer();
                        timer.StartTiming();
                        // Retries every ten seconds until the listener starts or Stop is called.
                        // An error message is printed only when the timer's IsLonger check passes.
                        while (!linked && !isClosing)
                        {
                            Thread.Sleep(10000);
                            try
                            {
                                listener = LazySingleton.GetInstance(localAddr, port);
                                listener.Start();
                                linked = true;
                                Console.WriteLine("web已成功重连");
                                break;
                            }
                            catch (Exception)
                            {
                                timer.EndTiming();
                                int error;
                                if (timer.IsLonger(30, 1.0, true, out error))
                                {
                                    Console.WriteLine("未能与Web服务器连接,本地ip错误或网络异常");
                                }
                            }
                        }
                    }
                    Thread.Sleep(5000);
                }
                if (multiSocketThread != null)
                {
                    multiSocketThread.Close();
                    
                }
            });
        }

        private void DownloadAds()
        {
            
        }

        public bool Start(int port)
        {
            try
            {
                
                TcpClient client = new TcpClient();
                // Both the probe host and the probe port come from appSettings. The local end of
                // this connection shows which interface address reaches that host, and that
                // address becomes the listening address.
                client.Connect(ConfigurationManager.AppSettings.Get("localAddrProbeHost"), Convert.ToInt32(ConfigurationManager.AppSettings.Get("localAddrProbePort")));
                string ipStr = ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
                client.Close();
                this.localAddr = IPAddress.Parse(ipStr);
                this.port=port;
                Console.WriteLine(ipStr);
                

            }
            catch (Exception)
            {
                Console.WriteLine("wrong ipAddr");
                return false;
            }
            // Run only starts the task and returns at once, so true means an address was found,
            // not that the listener started.
            Run();
            
            return true;
        }

        public void Stop()
        {
            isClosing = true;
            // Stopping the listener ends the accept that Run is blocked in.
            if (localAddr != null)
            {
                // GetInstance returns the same listener that Run started, so stopping it here ends
                // the blocked accept.
                LazySingleton.GetInstance(localAddr, port).Stop();
            }
        }

        public CentralForWeb()
        {
           
        }


        public void ParkBooking()
        {
        }

        public void FetchBooking()
        {
        }

        public void bookParkRecord()
        {
        }

        public void bookFetchRecord()
        {
        }
    }

    /// <summary>
    /// Holds one process-wide TcpListener.
    /// </summary>
    class LazySingleton
    {
        private LazySingleton() { }

        private static TcpListener listener = null;
        private static readonly object syncRoot = new object();

        public static TcpListener GetInstance(IPAddress localAddr, int port)
        {

            // Double-checked locking means only the first call creates the listener, and the
            // arguments of later calls are ignored.
            if (listener == null)
            {
                lock (syncRoot)
                {
                    if (listener == null)
                    {
                        listener = new TcpListener(localAddr, port);
                    }
                }
            }
            return listener;
        }
    }
}
