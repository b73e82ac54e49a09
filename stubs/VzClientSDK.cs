// Stand-in for the plate camera maker's SDK (a wrapper over its native Windows library) and for
// the plate-reading cameras themselves (devices this machine lacks). Only the members that
// NumMachine.NumMachineLinker calls are here. The camera at address x is the text file
// cameras/<x> under the working directory: it holds the plate in front of the camera, or nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace VzClientSDKDemo
{
    public class VzClientSDK
    {
        public delegate void VZLPRC_FIND_DEVICE_CALLBACK_EX(string pStrDevName, string pStrIPAddr, ushort usPort1, ushort usPort2, uint SL, uint SH, string netmask, string gateway, IntPtr pUserData);

        public delegate int VZLPRC_PLATE_INFO_CALLBACK(int handle, IntPtr pUserData, IntPtr pResult, uint uNumPlates, VZ_LPRC_RESULT_TYPE eResultType, IntPtr pImgFull, IntPtr pImgPlateClip);

        public enum VZ_LPRC_RESULT_TYPE
        {
            VZ_LPRC_RESULT_REALTIME,
            VZ_LPRC_RESULT_FORCE_TRIGGER
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct TH_PlateResult
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public char[] license;
        }

        public struct VZ_LPR_MSG_PLATE_INFO
        {
            public string plate;
        }

        private const string NO_PLATE = "_无_";

        private static readonly object sync = new object();
        private static readonly Dictionary<int, string> handleIpMap = new Dictionary<int, string>();
        private static readonly Dictionary<int, VZLPRC_PLATE_INFO_CALLBACK> callbackMap = new Dictionary<int, VZLPRC_PLATE_INFO_CALLBACK>();
        private static int lastHandle = 0;
        private static int findGeneration = 0;

        private static string CameraFile(string ip)
        {
            return Path.Combine("cameras", ip);
        }

        private static string HandleIp(int handle)
        {
            lock (sync)
            {
                string ip;
                return handleIpMap.TryGetValue(handle, out ip) ? ip : null;
            }
        }

        public static int VzLPRClient_Setup()
        {
            return 0;
        }

        /// <summary>
        /// Reports every camera file named by an IP address, about once a second, until stopped.
        /// </summary>
        public static int VZLPRClient_StartFindDeviceEx(VZLPRC_FIND_DEVICE_CALLBACK_EX func, IntPtr pUserData)
        {
            int generation = Interlocked.Increment(ref findGeneration);
            Thread finder = new Thread(() =>
            {
                while (generation == findGeneration)
                {
                    string[] files = Directory.Exists("cameras") ? Directory.GetFiles("cameras") : new string[0];
                    foreach (string file in files)
                    {
                        IPAddress addr;
                        string ip = Path.GetFileName(file);
                        if (generation == findGeneration && IPAddress.TryParse(ip, out addr))
                        {
                            func("camera " + ip, ip, 80, 0, 0, 0, "255.0.0.0", "0.0.0.0", pUserData);
                        }
                    }
                    Thread.Sleep(1000);
                }
            });
            finder.IsBackground = true;
            finder.Start();
            return 0;
        }

        public static int VZLPRClient_StopFindDevice()
        {
            Interlocked.Increment(ref findGeneration);
            return 0;
        }

        /// <summary>
        /// 0 when no camera has that address.
        /// </summary>
        public static int VzLPRClient_Open(string pStrIP, ushort wPort, string pStrUserName, string pStrPassword)
        {
            // The port, user name and password are ignored, and only whether the camera file
            // exists decides. The SDK instead logs in to the device with them.
            if (!File.Exists(CameraFile(pStrIP)))
            {
                return 0;
            }
            lock (sync)
            {
                handleIpMap.Add(++lastHandle, pStrIP);
                return lastHandle;
            }
        }

        public static int VzLPRClient_Close(int handle)
        {
            lock (sync)
            {
                callbackMap.Remove(handle);
                return handleIpMap.Remove(handle) ? 0 : -1;
            }
        }

        public static int VzLPRClient_SetVideoEncodeType(int handle, int cmd)
        {
            return HandleIp(handle) == null ? -1 : 0;
        }

        public static int VzLPRClient_SetPlateInfoCallBack(int handle, VZLPRC_PLATE_INFO_CALLBACK func, IntPtr pUserData, int bEnableImage)
        {
            lock (sync)
            {
                callbackMap[handle] = func;
            }
            return 0;
        }

        /// <summary>
        /// There is no video to show: the window stays as it is.
        /// </summary>
        public static int VzLPRClient_StartRealPlay(int handle, IntPtr hWnd)
        {
            return HandleIp(handle) == null ? 0 : handle;
        }

        public static int VzLPRClient_StopRealPlay(int hRealHandle)
        {
            return 0;
        }

        public static int VzLPRClient_IsConnected(int handle, ref byte pStatus)
        {
            string ip = HandleIp(handle);
            pStatus = (byte)(ip != null && File.Exists(CameraFile(ip)) ? 1 : 0);
            return ip == null ? -1 : 0;
        }

        public static unsafe int VzLPRClient_GetDeviceIP(int handle, ref byte ip, int max_count)
        {
            string addr = HandleIp(handle);
            if (addr == null)
            {
                return -1;
            }
            byte[] bytes = Encoding.ASCII.GetBytes(addr);
            fixed (byte* buffer = &ip)
            {
                for (int i = 0; i < bytes.Length && i < max_count - 1; i++)
                {
                    buffer[i] = bytes[i];
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the plate in front of the camera and hands it, as a final result, to the
        /// callback set for the handle.
        /// </summary>
        public static int VzLPRClient_ForceTrigger(int handle)
        {
            string ip = HandleIp(handle);
            VZLPRC_PLATE_INFO_CALLBACK callback;
            lock (sync)
            {
                callbackMap.TryGetValue(handle, out callback);
            }
            string plate;
            try
            {
                plate = ip == null ? null : File.ReadAllText(CameraFile(ip)).Trim();
            }
            catch (IOException)
            {
                plate = null;
            }
            if (plate == null)
            {
                return -1;
            }
            if (callback != null)
            {
                int size = Marshal.SizeOf(typeof(TH_PlateResult));
                byte[] result = new byte[size];
                byte[] text = Encoding.UTF8.GetBytes(plate == "" ? NO_PLATE : plate);
                Array.Copy(text, 0, result, (int)Marshal.OffsetOf(typeof(TH_PlateResult), "license"), Math.Min(text.Length, size - 1));
                IntPtr pResult = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.Copy(result, 0, pResult, size);
                    callback(handle, IntPtr.Zero, pResult, 1, VZ_LPRC_RESULT_TYPE.VZ_LPRC_RESULT_FORCE_TRIGGER, IntPtr.Zero, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeHGlobal(pResult);
                }
            }
            return 0;
        }

        /// <summary>
        /// The camera sends no picture: a blank placeholder JPEG is written at the path.
        /// </summary>
        public static int VzLPRClient_ImageSaveToJpeg(IntPtr pImgInfo, string pFullPathName, int nQuality)
        {
            // pImgInfo and nQuality are ignored here, whereas the SDK encodes the image that
            // pImgInfo points to at that quality.
            try
            {
                using (System.Drawing.Bitmap blank = new System.Drawing.Bitmap(16, 16))
                {
                    blank.Save(pFullPathName, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
