// Stand-in for Daheng's GxIAPINET SDK and camera: neither can be had here. It simulates Mono8 GigE
// Mercury cameras, one for each serial number in the environment variable GXSTUB_CAMERAS
// (comma-separated), written from the calls of the Daheng camera part alone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace GxIAPINET
{
    public enum GX_ACCESS_STATUS
    {
        GX_ACCESS_STATUS_READWRITE,
        GX_ACCESS_STATUS_NOACCESS
    }

    public enum GX_ACCESS_MODE
    {
        GX_ACCESS_EXCLUSIVE
    }

    public enum GX_RESET_DEVICE_MODE
    {
        GX_MANIPULATOR_RESET_DEVICE
    }

    public enum GX_FRAME_STATUS_LIST
    {
        GX_FRAME_STATUS_SUCCESS,
        GX_FRAME_STATUS_INCOMPLETE
    }

    public delegate void CaptureDelegate(object objUserParam, IFrameData objIFrameData);

    public delegate void DeviceOfflineHandler(object objUserParam);

    public class GX_DEVICE_OFFLINE_CALLBACK_HANDLE
    {
        internal object m_objUserParam;
        internal DeviceOfflineHandler m_handler;
    }

    public class IGXFactory
    {
        private static readonly IGXFactory s_instance = new IGXFactory();
        private static readonly Dictionary<string, IGXDeviceInfo> s_cameras = new Dictionary<string, IGXDeviceInfo>();

        public static IGXFactory GetInstance()
        {
            return s_instance;
        }

        private bool m_bIsInit;

        //工厂在 Init 之后、Uninit 之前可用
        public void Init()
        {
            m_bIsInit = true;
        }

        public void Uninit()
        {
            m_bIsInit = false;
        }

        /// <summary>
        /// Devices come from the comma-separated serial numbers in the GXSTUB_CAMERAS environment
        /// variable, each created once per process, and the timeout is ignored; the GxIAPINET SDK
        /// instead enumerates the cameras it actually finds, waiting up to the timeout.
        /// </summary>
        public void UpdateDeviceList(uint nTimeout, List<IGXDeviceInfo> objDeviceInfoList)
        {
            if (!m_bIsInit) throw new InvalidOperationException("GxIAPINET is not initialized");
            objDeviceInfoList.Clear();
            lock (s_cameras)
            {
                foreach (string item in (Environment.GetEnvironmentVariable("GXSTUB_CAMERAS") ?? "").Split(','))
                {
                    string sn = item.Trim();
                    if (sn.Length == 0) continue;
                    if (!s_cameras.ContainsKey(sn)) s_cameras[sn] = new IGXDeviceInfo(sn, "00-21-49-00-00-" + s_cameras.Count.ToString("X2"));
                    objDeviceInfoList.Add(s_cameras[sn]);
                }
            }
        }

        /// <summary>
        /// 断开相机的占用者：其掉线回调被调用，相机重新空闲
        /// </summary>
        public void GigEResetDevice(string strMAC, GX_RESET_DEVICE_MODE emResetMode)
        {
            List<IGXDeviceInfo> cameras = new List<IGXDeviceInfo>();
            UpdateDeviceList(0, cameras);
            IGXDeviceInfo camera = cameras.Find(c => c.GetMAC() == strMAC);
            IGXDevice holder = camera == null ? null : camera.m_holder;
            if (holder != null) holder.__Drop();
        }

        public IGXDevice OpenDeviceBySN(string strSN, GX_ACCESS_MODE emAccessMode)
        {
            List<IGXDeviceInfo> cameras = new List<IGXDeviceInfo>();
            UpdateDeviceList(0, cameras);
            IGXDeviceInfo camera = cameras.Find(c => c.GetSN() == strSN);
            if (camera == null) throw new ArgumentException("No camera " + strSN);
            lock (camera)
            {
                if (camera.m_holder != null) throw new InvalidOperationException("Camera " + strSN + " is opened by another caller");
                camera.m_holder = new IGXDevice { m_objCamera = camera };
                return camera.m_holder;
            }
        }
    }

    /// <summary>
    /// 一台模拟相机：自己的特性值与占用者
    /// </summary>
    public class IGXDeviceInfo
    {
        private readonly string m_strSN, m_strMAC;
        internal IGXDevice m_holder;
        internal readonly Dictionary<string, object> m_features = new Dictionary<string, object>
        {
            { "Width", 640L }, { "Height", 480L }, { "WidthMax", 640L }, { "HeightMax", 480L },
            { "ExposureTime", 1000d }, { "Gain", 0d }, { "AcquisitionFrameRate", 25d }, { "TriggerFilterRaisingEdge", 0d },
            { "AutoExposureTimeMin", 20d }, { "AutoExposureTimeMax", 1000000d }, { "DeviceModelName", "MER-SIM-GigE" },
            { "AcquisitionMode", "Continuous" }, { "TriggerMode", "Off" }, { "TriggerSource", "Line0" },
            { "TriggerActivation", "RisingEdge" }, { "ExposureAuto", "Off" }
        };

        internal IGXDeviceInfo(string sn, string mac)
        {
            m_strSN = sn;
            m_strMAC = mac;
        }

        public string GetSN()
        {
            return m_strSN;
        }

        public string GetMAC()
        {
            return m_strMAC;
        }

        public GX_ACCESS_STATUS GetAccessStatus()
        {
            return m_holder == null ? GX_ACCESS_STATUS.GX_ACCESS_STATUS_READWRITE : GX_ACCESS_STATUS.GX_ACCESS_STATUS_NOACCESS;
        }
    }

    /// <summary>
    /// 与相机的一个连接：关闭或掉线后，对它及其流的调用都抛出异常
    /// </summary>
    public class IGXDevice
    {
        internal IGXDeviceInfo m_objCamera;
        internal IGXStream m_objStream;
        private bool m_bAcquiring;
        private string m_strGone;
        private long m_nLastFrameTicks;
        private double m_dMeasuredFps;
        private readonly List<GX_DEVICE_OFFLINE_CALLBACK_HANDLE> m_offlineHandles = new List<GX_DEVICE_OFFLINE_CALLBACK_HANDLE>();

        public IGXFeatureControl GetRemoteFeatureControl()
        {
            __Check();
            return new IGXFeatureControl { m_objDevice = this };
        }

        public IGXStream OpenStream(uint nStreamID)
        {
            __Check();
            m_objStream = new IGXStream { m_objDevice = this };
            return m_objStream;
        }

        public GX_DEVICE_OFFLINE_CALLBACK_HANDLE RegisterDeviceOfflineCallback(object objUserParam, DeviceOfflineHandler callBackFunc)
        {
            lock (m_objCamera)
            {
                __Check();
                m_offlineHandles.Add(new GX_DEVICE_OFFLINE_CALLBACK_HANDLE { m_objUserParam = objUserParam, m_handler = callBackFunc });
                return m_offlineHandles[m_offlineHandles.Count - 1];
            }
        }

        public void UnregisterDeviceOfflineCallback(GX_DEVICE_OFFLINE_CALLBACK_HANDLE handle)
        {
            lock (m_objCamera)
            {
                __Check();
                m_offlineHandles.Remove(handle);
            }
        }

        public void Close()
        {
            lock (m_objCamera)
            {
                __Check();
                __Disconnect("Device is closed");
            }
        }

        internal void __Check()
        {
            if (m_strGone != null) throw new InvalidOperationException(m_strGone);
        }

        internal void __Drop()
        {
            lock (m_objCamera)
            {
                __Disconnect("Device is offline: " + m_objCamera.GetSN());
            }
            foreach (GX_DEVICE_OFFLINE_CALLBACK_HANDLE handle in m_offlineHandles.ToArray())
            {
                handle.m_handler(handle.m_objUserParam);
            }
        }

        private void __Disconnect(string reason)
        {
            m_strGone = reason;
            if (m_objStream != null) m_objStream.m_grabThread = null;
            m_objCamera.m_holder = null;
        }

        internal object __GetValue(string name)
        {
            lock (m_objCamera)
            {
                __Check();
                return name == "CurrentAcquisitionFrameRate" ? m_dMeasuredFps : m_objCamera.m_features[name];
            }
        }

        internal void __SetValue(string name, object value)
        {
            lock (m_objCamera)
            {
                __Check();
                if (!m_objCamera.m_features.ContainsKey(name)) throw new ArgumentException("No feature " + name);
                m_objCamera.m_features[name] = value;
            }
        }

        internal void __Execute(string name)
        {
            lock (m_objCamera)
            {
                __Check();
                if (name == "AcquisitionStart" || name == "AcquisitionStop")
                {
                    m_bAcquiring = name == "AcquisitionStart";
                }
                else if (name != "TriggerSoftware")
                {
                    throw new ArgumentException("No command " + name);
                }
                else if (Equals(__GetValue("TriggerMode"), "On") && Equals(__GetValue("TriggerSource"), "Software"))
                {
                    __SendFrame();
                }
            }
        }

        /// <summary>
        /// 按曝光时长与增益生成一帧交给正在采集的流（调用方持有相机锁）
        /// </summary>
        internal void __SendFrame()
        {
            IGXStream stream = m_objStream;
            if (!m_bAcquiring || stream == null || stream.m_grabThread == null || stream.m_captureCallback == null) return;

            long now = Stopwatch.GetTimestamp();
            if (m_nLastFrameTicks != 0) m_dMeasuredFps = (double)Stopwatch.Frequency / (now - m_nLastFrameTicks);
            m_nLastFrameTicks = now;

            long width = (long)__GetValue("Width"), height = (long)__GetValue("Height");
            // In this stub every pixel gets one gray level, ExposureTime / 40 × 10^(Gain / 20)
            // capped at 255, e.g. 2000 at 0 dB gives 50; the SDK delivers the sensor's real image.
            double level = (double)__GetValue("ExposureTime") / 40 * Math.Pow(10, (double)__GetValue("Gain") / 20);
            byte[] pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)Math.Min(255, level);
            }
            GCHandle hPixels = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                stream.m_captureCallback(stream.m_objUserParam, new IFrameData { m_pBuffer = hPixels.AddrOfPinnedObject(), m_nWidth = width, m_nHeight = height });
            }
            finally
            {
                hPixels.Free();
            }
        }
    }

    public class IGXStream
    {
        internal IGXDevice m_objDevice;
        internal Thread m_grabThread;
        internal CaptureDelegate m_captureCallback;
        internal object m_objUserParam;

        //流没有自己的特性，交出设备的
        public IGXFeatureControl GetFeatureControl()
        {
            return m_objDevice.GetRemoteFeatureControl();
        }

        //帧直接交给回调，不缓存
        public void SetAcqusitionBufferNumber(ulong nBufferNum)
        {
        }

        public void RegisterCaptureCallback(object objUserParam, CaptureDelegate callBackFunc)
        {
            lock (m_objDevice.m_objCamera)
            {
                m_objDevice.__Check();
                m_objUserParam = objUserParam;
                m_captureCallback = callBackFunc;
            }
        }

        public void UnregisterCaptureCallback()
        {
            RegisterCaptureCallback(null, null);
        }

        /// <summary>
        /// 采集中且 TriggerMode 为 Off 时，按 AcquisitionFrameRate 连续出帧
        /// </summary>
        public void StartGrab()
        {
            lock (m_objDevice.m_objCamera)
            {
                m_objDevice.__Check();
                if (m_grabThread != null) return;
                m_grabThread = new Thread(__GrabLoop) { IsBackground = true };
                m_grabThread.Start();
            }
        }

        public void StopGrab()
        {
            lock (m_objDevice.m_objCamera)
            {
                m_objDevice.__Check();
                m_grabThread = null;
            }
        }

        public void Close()
        {
            StopGrab();
            m_objDevice.m_objStream = null;
        }

        private void __GrabLoop()
        {
            while (m_grabThread == Thread.CurrentThread)
            {
                Thread.Sleep((int)(1000 / (double)m_objDevice.m_objCamera.m_features["AcquisitionFrameRate"]));
                lock (m_objDevice.m_objCamera)
                {
                    if (m_grabThread == Thread.CurrentThread && Equals(m_objDevice.__GetValue("TriggerMode"), "Off")) m_objDevice.__SendFrame();
                }
            }
        }
    }

    public class IGXFeatureControl
    {
        internal IGXDevice m_objDevice;

        public IGXFeature<string> GetEnumFeature(string strName)
        {
            return new IGXFeature<string> { m_objDevice = m_objDevice, m_strName = strName };
        }

        public IGXFeature<double> GetFloatFeature(string strName)
        {
            return new IGXFeature<double> { m_objDevice = m_objDevice, m_strName = strName };
        }

        public IGXFeature<long> GetIntFeature(string strName)
        {
            return new IGXFeature<long> { m_objDevice = m_objDevice, m_strName = strName };
        }

        public IGXFeature<string> GetStringFeature(string strName)
        {
            return GetEnumFeature(strName);
        }

        public IGXFeature<string> GetCommandFeature(string strName)
        {
            return GetEnumFeature(strName);
        }
    }

    /// <summary>
    /// 相机特性：枚举与字符串为 string，浮点为 double，整数为 long；命令用 Execute
    /// </summary>
    public class IGXFeature<T>
    {
        internal IGXDevice m_objDevice;
        internal string m_strName;

        public T GetValue()
        {
            return (T)m_objDevice.__GetValue(m_strName);
        }

        public void SetValue(T value)
        {
            m_objDevice.__SetValue(m_strName, value);
        }

        public void Execute()
        {
            m_objDevice.__Execute(m_strName);
        }
    }

    public class IBaseData
    {
        internal IntPtr m_pBuffer;
        internal long m_nWidth, m_nHeight;

        public long GetWidth()
        {
            return m_nWidth;
        }

        public long GetHeight()
        {
            return m_nHeight;
        }

        //width×height 个 Mono8 像素，仅在采集回调期间有效
        public IntPtr GetBuffer()
        {
            return m_pBuffer;
        }
    }

    public class IFrameData : IBaseData
    {
        public GX_FRAME_STATUS_LIST GetStatus()
        {
            // Always success in this stub; the SDK reports each frame's real status, such as an
            // incomplete frame.
            return GX_FRAME_STATUS_LIST.GX_FRAME_STATUS_SUCCESS;
        }
    }
}
