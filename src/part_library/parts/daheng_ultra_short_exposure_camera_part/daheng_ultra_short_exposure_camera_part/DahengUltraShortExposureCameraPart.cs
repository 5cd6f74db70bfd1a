/*
 * Drives one Daheng camera through the GxIAPINET SDK. DoInitialize finds the device whose serial
 * number matches the settings, opens it exclusively, opens stream 0, applies free-run settings,
 * copies the device state into the settings object and starts grabbing. Complete frames arrive on
 * the SDK capture callback, which turns each into an 8-bit NativeImage, stores it as the latest
 * image under a lock and raises frame events on the thread pool. Edits to the settings reach the
 * camera through delegates that UpdateSettings subscribes and DoRelease removes. The SDK factory
 * is static and shared by every instance, and a live-instance count decides when it is
 * uninitialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using VALNOTRA.Core.Logger;

using GxIAPINET;
using VALNOTRA.Core;
using VALNOTRA.Core.Attributes;
using VALNOTRA.Core.Utilities;
using VALNOTRA.Parts.Cameras;
using VALNOTRA.Core.Parts;

using VALNOTRA.Localization;

namespace VALNOTRA.Parts.DahengUltraShortExposureCameraPart
{
    /// <summary>
    /// Member names are sent as strings to the camera's TriggerSource feature and parsed back from
    /// it in UpdateSettings, so each name has to match a camera enum entry exactly.
    /// </summary>
    public enum EnumTriggerSource
    {
        Software,
        Line0,
        Line2,
        Line3
    }

    [PartUsage(
    Style = "Device",
    SubStyle = "Camera",
    SettingType = typeof(DahengUltraShortExposureCameraSettings),
    IsSimulated = false,
    Name = "Daheng Mercury series Camera Part",
    Description = "通用相机部件",
    Tag = CameraModelName.Daheng
    )]

    public class DahengUltraShortExposureCameraPart : CameraPartAbs
    {
        /// <summary>
        /// Guards curImage, which the SDK capture callback writes and GetCurrentImage reads from
        /// another thread.
        /// </summary>
        private readonly object syncObject = new object();
        private const uint PIXEL_FORMATE_BIT = 0x00FF0000;
        private const uint GX_PIXEL_8BIT = 0x00080000;

        private YsLogger Logger;
        private DahengUltraShortExposureCameraSettings _cameraSettings;
        private NativeImage curImage;
        /// <summary>
        /// Counts frames between the throttled OnCameraFrameReceivedHandler events raised in the
        /// capture callback.
        /// </summary>
        private int cnt;
        private FrameCounter fpsCounter;

        /// <summary>
        /// m_bIsOpen lets __CloseAll return early when nothing is open, and m_bIsSnap turns
        /// repeated StartSnap or StopSnap calls into no-ops. The two Registered flags let the close
        /// methods unregister only callbacks that were actually registered.
        /// </summary>
        private bool m_bIsOpen, m_bIsSnap, m_bIsOffLine, m_bIsFrameReceiveRegistered, m_bIsOffLineRegistered;
        /// <summary>
        /// Static, so all instances share one factory; the first DoInitialize creates it, and the
        /// finalizer uninitializes it once the instance count reaches zero.
        /// </summary>
        private static IGXFactory m_objIGXFactory;
        private static readonly object m_objFactoryLock = new object();
        private static int m_nPartCount;
        private IGXDevice m_objIGXDevice;
        private IGXStream m_objIGXStream;
        private IGXFeatureControl m_objIGXFeatureControl, m_objIGXStreamFeatureControl;
        private GX_DEVICE_OFFLINE_CALLBACK_HANDLE m_hCB;
        private Byte[] m_byMonoBuffer;

        protected override bool DoInitialize()
        {
            // A direct cast, so settings of any other type throw InvalidCastException here.
            _cameraSettings = (DahengUltraShortExposureCameraSettings)Settings;
            Logger = new YsLogger("DaHeng MER Camera : " + _cameraSettings.SerialNumber, "", 209715200, 10);

            if (m_objIGXFactory == null)
            {
                m_objIGXFactory = IGXFactory.GetInstance();
                m_objIGXFactory.Init();
            }

            // Releases any stream and device left from an earlier initialization before a new
            // device is opened; both calls do nothing when the fields are null.
            __CloseStream();
            __CloseDevice();

            List<IGXDeviceInfo> objIGXDeviceInfoList = new List<IGXDeviceInfo>();
            if (m_objIGXFactory != null)
            {
                //重新刷新列表，获取列表
                m_objIGXFactory.UpdateDeviceList(200, objIGXDeviceInfoList);
            }

            // An empty enumeration ends initialization with false and nothing opened.
            if (objIGXDeviceInfoList.Count <= 0)
            {
                return false;
            }

            string sn = string.Empty;
            GX_ACCESS_STATUS accessStatus = GX_ACCESS_STATUS.GX_ACCESS_STATUS_NOACCESS;
            foreach (var item in objIGXDeviceInfoList)
            {
                sn = item.GetSN();
                if (string.Equals(_cameraSettings.SerialNumber, sn))
                {
                    accessStatus = item.GetAccessStatus();
                    // A device that another process holds, or that cannot be written, gets a GigE
                    // reset and is not opened in this call; another DoInitialize is needed after
                    // it comes back.
                    if (accessStatus != GX_ACCESS_STATUS.GX_ACCESS_STATUS_READWRITE)
                    {
                        m_objIGXFactory.GigEResetDevice(item.GetMAC(), GX_RESET_DEVICE_MODE.GX_MANIPULATOR_RESET_DEVICE);
                        return false;
                    }
                    //以独占方式打开相机
                    m_objIGXDevice = m_objIGXFactory.OpenDeviceBySN(_cameraSettings.SerialNumber, GX_ACCESS_MODE.GX_ACCESS_EXCLUSIVE);
                    if (m_objIGXDevice == null)
                    {
                        return false;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            // Reached with a null device when no enumerated serial number equals the configured
            // one.
            if (m_objIGXDevice == null)
            {
                return false;
            }
            m_objIGXFeatureControl = m_objIGXDevice.GetRemoteFeatureControl();
            m_bIsOpen = true;

            fpsCounter = new FrameCounter(30);

            //打开设备流AcqusitionBuffer数量默认为10
            m_objIGXStream = m_objIGXDevice.OpenStream(0);
            m_objIGXStreamFeatureControl = m_objIGXStream.GetFeatureControl();
            m_objIGXStream.SetAcqusitionBufferNumber(10);

            // Puts the camera into free-run mode with a 1 ms exposure first, so that
            // UpdateSettings reads these values back into the settings.
            ApplyNoTriggerSettings();
            UpdateSettings();

            // The returned handle is kept in m_hCB because unregistering needs it in __CloseDevice
            // and __ProcessOffline.
            m_hCB = m_objIGXDevice.RegisterDeviceOfflineCallback(null, OnDeviceOfflineEvent);
            m_bIsOffLineRegistered = true;

            // The capture callback is registered before StartGrab and AcquisitionStart, so the
            // stream has its handler before any frame is delivered.
            m_objIGXStream.RegisterCaptureCallback(null, __OnFrameCallbackFun);
            m_bIsFrameReceiveRegistered = true;
            m_objIGXStream.StartGrab();

            StartSnap();

            return true;
        }

        public DahengUltraShortExposureCameraPart()
        {
            lock (m_objFactoryLock)
            {
                m_nPartCount++;
            }
        }

        ~DahengUltraShortExposureCameraPart()
        {
            //最后一个部件回收时才释放共享的工厂，并清空以便之后的部件重新初始化
            lock (m_objFactoryLock)
            {
                // The decrement happens before the comparison: with one instance left, the count
                // goes from 1 to 0, and the factory is uninitialized and set to null so a later
                // instance creates a fresh one.
                if(--m_nPartCount == 0 && m_objIGXFactory!=null)
                {
                    m_objIGXFactory.Uninit();
                    m_objIGXFactory = null;
                }
            }
        }

        /// <summary>
        /// Unsubscribes the setting delegates before closing the device, so later property edits no
        /// longer reach it. Any exception is logged and reported as false.
        /// </summary>
        protected override bool DoRelease()
        {
            try
            {
                _cameraSettings.actSetExposureTime -= SetExposureTime;
                _cameraSettings.actSetGain -= SetCameraGain;
                _cameraSettings.actSetTriggerMode -= SetTriggerMode;
                _cameraSettings.actSetTriggerSource -= SetTriggerSource;
                _cameraSettings.actSetTriggerFilter -= SetTriggerFilter;
                __CloseAll();
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Switches to external triggering on a rising edge of the line named by the TriggerSource
        /// setting, with a fixed exposure and trigger filter. Every write is skipped while no
        /// device is open.
        /// </summary>
        public override void ApplyHardwareTriggerSettings()
        {
            if (m_objIGXFeatureControl != null)
            {
                m_objIGXFeatureControl.GetEnumFeature("AcquisitionMode").SetValue("Continuous");
                m_objIGXFeatureControl.GetEnumFeature("TriggerMode").SetValue("On");
                m_objIGXFeatureControl.GetEnumFeature("TriggerSource").SetValue(_cameraSettings.TriggerSource.ToString());
                m_objIGXFeatureControl.GetEnumFeature("TriggerActivation").SetValue("RisingEdge");

                m_objIGXFeatureControl.GetEnumFeature("ExposureAuto").SetValue("Off");
                m_objIGXFeatureControl.GetFloatFeature("ExposureTime").SetValue(15);//15us
                m_objIGXFeatureControl.GetFloatFeature("TriggerFilterRaisingEdge").SetValue(5);//5us
            }
        }

        public override void ApplySoftwareTriggerSettings()
        {
            if (m_objIGXFeatureControl != null)
            {
                m_objIGXFeatureControl.GetEnumFeature("AcquisitionMode").SetValue("Continuous");
                m_objIGXFeatureControl.GetEnumFeature("TriggerMode").SetValue("On");
                m_objIGXFeatureControl.GetEnumFeature("TriggerSource").SetValue("Software");
                m_objIGXFeatureControl.GetEnumFeature("ExposureAuto").SetValue("Off");
                m_objIGXFeatureControl.GetFloatFeature("ExposureTime").SetValue(1000);//1000us = 1ms
            }
        }

        public override void ApplyNoTriggerSettings()
        {
            if (m_objIGXFeatureControl != null)
            {
                m_objIGXFeatureControl.GetEnumFeature("AcquisitionMode").SetValue("Continuous");
                m_objIGXFeatureControl.GetEnumFeature("TriggerMode").SetValue("Off");
                m_objIGXFeatureControl.GetEnumFeature("ExposureAuto").SetValue("Off");
                m_objIGXFeatureControl.GetFloatFeature("ExposureTime").SetValue(1000);//1000us = 1ms
            }
        }

        /// <summary>
        /// Copies the live device state into the settings and then subscribes the setting
        /// delegates. Each call adds one more subscription of each handler, and DoRelease removes
        /// one. Returns without doing anything when no device is open.
        /// </summary>
        public void UpdateSettings()
        {
            if (m_objIGXFeatureControl == null) return;
            _cameraSettings["#frameWidthCurrent"] = m_objIGXFeatureControl.GetIntFeature("Width").GetValue();
            _cameraSettings["#frameHeightCurrent"] = m_objIGXFeatureControl.GetIntFeature("Height").GetValue();
            _cameraSettings["#pixelSize"] = GetPixelSize();
            _cameraSettings["LensMagnification"] = GetLensMagnification();
            _cameraSettings["#fps"] = m_objIGXFeatureControl.GetFloatFeature("AcquisitionFrameRate").GetValue();

            // The camera reports exposure in microseconds and the settings hold milliseconds, so
            // 1000 µs becomes 1.0 ms.
            _cameraSettings.ExposureTimeCurrent = m_objIGXFeatureControl.GetFloatFeature("ExposureTime").GetValue() / 1000.0;
            _cameraSettings.CameraGain = m_objIGXFeatureControl.GetFloatFeature("Gain").GetValue();

            // These assignments go through property setters that invoke the act* delegates. On the
            // first call those delegates are still unsubscribed, so the values read from the
            // camera are only stored and not written back.
            _cameraSettings.TriggerMode = String.Equals(m_objIGXFeatureControl.GetEnumFeature("TriggerMode").GetValue(), "On");
            // Enum.Parse throws ArgumentException if the camera reports a source name that is not
            // one of the four EnumTriggerSource members.
            _cameraSettings.TriggerSource = (EnumTriggerSource)Enum.Parse(typeof(EnumTriggerSource), m_objIGXFeatureControl.GetEnumFeature("TriggerSource").GetValue());
            _cameraSettings.TriggerFilter = m_objIGXFeatureControl.GetFloatFeature("TriggerFilterRaisingEdge").GetValue();

            _cameraSettings["ModelName"] = m_objIGXFeatureControl.GetStringFeature("DeviceModelName").GetValue();
            _cameraSettings.FrameWidthMax = m_objIGXFeatureControl.GetIntFeature("WidthMax").GetValue();
            _cameraSettings.FrameHeightMax = m_objIGXFeatureControl.GetIntFeature("HeightMax").GetValue();

            // The exposure limits come from the auto-exposure range and are converted to
            // milliseconds. SetExposureTime checks its argument against ExposureTimeMax.
            _cameraSettings.ExposureTimeMin = m_objIGXFeatureControl.GetFloatFeature("AutoExposureTimeMin").GetValue() / 1000.0;
            _cameraSettings.ExposureTimeMax = m_objIGXFeatureControl.GetFloatFeature("AutoExposureTimeMax").GetValue() / 1000.0;

            // Subscribed last, so from here on every settings edit is forwarded to the camera.
            _cameraSettings.actSetExposureTime += SetExposureTime;
            _cameraSettings.actSetGain += SetCameraGain;
            _cameraSettings.actSetTriggerMode += SetTriggerMode;
            _cameraSettings.actSetTriggerSource += SetTriggerSource;
            _cameraSettings.actSetTriggerFilter += SetTriggerFilter;
        }

        /// <summary>
        /// The new NativeImage is built inside the lock, so it cannot race with the capture
        /// callback replacing curImage. Returns null until the first complete frame arrives.
        /// </summary>
        public override NativeImage GetCurrentImage()
        {
            lock (syncObject)
            {
                if (curImage == null) return null;
                return new NativeImage(curImage.ToBitmap());
            }
        }

        /// <summary>
        /// m_bIsSnap is set even when no device is open, so a StartSnap at that point blocks later
        /// ones until StopSnap runs.
        /// </summary>
        public override void StartSnap()
        {
            if (!m_bIsSnap)
            {
                if (m_objIGXFeatureControl != null)
                {
                    m_objIGXFeatureControl.GetCommandFeature("AcquisitionStart").Execute();
                }
                m_bIsSnap = true;
            }
        }

        public override void StopSnap()
        {
            if (m_bIsSnap)
            {
                if (m_objIGXFeatureControl != null)
                {
                    m_objIGXFeatureControl.GetCommandFeature("AcquisitionStop").Execute();
                }
                m_bIsSnap = false;
            }
        }

        public override double GetExposureTime()
        {
            return m_objIGXFeatureControl.GetFloatFeature("ExposureTime").GetValue() / 1000.0;//ms
        }

        /// <summary>
        /// Takes milliseconds. A value above ExposureTimeMax or below zero shows an error box and
        /// leaves the camera unchanged.
        /// </summary>
        public override void SetExposureTime(double dExposureTime)
        {
            if (dExposureTime > _cameraSettings.ExposureTimeMax || dExposureTime < 0)
            {
                CustomMessageBox.Error(SR.ExposureTimeOutOfLimit);
                return;
            }

            // Converts back to microseconds: 2.5 ms is written as 2500.
            m_objIGXFeatureControl.GetFloatFeature("ExposureTime").SetValue(dExposureTime * 1000);
        }

        public override double GetCameraGain()
        {
            return m_objIGXFeatureControl.GetFloatFeature("Gain").GetValue();
        }

        public override void SetCameraGain(double value)
        {
            m_objIGXFeatureControl.GetFloatFeature("Gain").SetValue(value);
        }

        /// <summary>
        /// The settings delegates invoke this method and the two below; each writes straight to the
        /// camera and throws if the device is closed.
        /// </summary>
        public void SetTriggerMode(bool mode)
        {
            m_objIGXFeatureControl.GetEnumFeature("TriggerMode").SetValue(mode ? "On" : "Off");
        }

        public void SetTriggerSource(EnumTriggerSource source)
        {
            m_objIGXFeatureControl.GetEnumFeature("TriggerSource").SetValue(source.ToString());
        }

        public void SetTriggerFilter(double time)
        {
            m_objIGXFeatureControl.GetFloatFeature("TriggerFilterRaisingEdge").SetValue(time);
        }

        public override double GetFps()
        {
            return m_objIGXFeatureControl.GetFloatFeature("CurrentAcquisitionFrameRate").GetValue();
        }

        /// <summary>
        /// Fixed values that do not depend on the connected device; UpdateSettings copies them into
        /// the settings.
        /// </summary>
        public override double GetPixelSize()
        {
            return 4.5;
        }

        public override double GetLensMagnification()
        {
            return 0.5;
        }

        public override Size GetFrameSize()
        {
            Int64 nCurWidth = m_objIGXFeatureControl.GetIntFeature("Width").GetValue();
            Int64 nCurHeight = m_objIGXFeatureControl.GetIntFeature("Height").GetValue();
            // The SDK returns Int64 values, and these are narrowed to int for Size.
            return new Size((int)nCurWidth, (int)nCurHeight);
        }

        /// <summary>
        /// Fires a software trigger, which pairs with ApplySoftwareTriggerSettings setting
        /// TriggerSource to Software.
        /// </summary>
        public override void SingleSnap()
        {
            m_objIGXFeatureControl.GetCommandFeature("TriggerSoftware").Execute();
        }

        /// <summary>
        /// Tears down in dependency order: acquisition stops first, then the stream opened from the
        /// device closes, then the device itself.
        /// </summary>
        private void __CloseAll()
        {
            if (!m_bIsOpen)
            {
                return;
            }
            StopSnap();
            __CloseStream();
            __CloseDevice();
            m_bIsOpen = false;
        }

        /// <summary>
        /// 关闭流并释放资源
        /// </summary>
        private void __CloseStream()
        {
            // Stops grabbing before unregistering the capture callback and closing the stream.
            // Once the field is null, repeat calls do nothing.
            if (m_objIGXStream != null)
            {
                m_objIGXStream.StopGrab();
                if (m_bIsFrameReceiveRegistered)
                {
                    m_objIGXStream.UnregisterCaptureCallback();
                    m_bIsFrameReceiveRegistered = false;
                }
                m_objIGXStream.Close();
                m_objIGXStream = null;
                m_objIGXStreamFeatureControl = null;
            }
        }

        /// <summary>
        /// 关闭设备并释放资源
        /// </summary>
        private void __CloseDevice()
        {
            if (m_objIGXDevice != null)
            {
                if (m_bIsOffLineRegistered)
                {
                    m_objIGXDevice.UnregisterDeviceOfflineCallback(m_hCB);
                    m_bIsOffLineRegistered = false;
                }
                m_objIGXDevice.Close();
                m_objIGXDevice = null;
            }
        }

        /// <summary>
        /// 掉线处理函数
        /// </summary>
        private void __ProcessOffline()
        {
            //停止采集
            try
            {
                StopSnap();
            }
            catch (Exception exp)
            {
                throw exp;

            }
            finally
            {
                m_objIGXFeatureControl = null;
            }

            //停止流通道采集关闭流
            try
            {
                if (m_bIsSnap)
                {
                    if (m_objIGXStream != null)
                    {
                        m_objIGXStream.StopGrab();

                        m_objIGXStream.Close();
                        m_objIGXStream = null;
                        m_objIGXStreamFeatureControl = null;
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                m_bIsSnap = false;
            }
            try
            {
                if (m_bIsOpen)
                {
                    if (m_objIGXDevice != null)
                    {
                        m_objIGXDevice.UnregisterDeviceOfflineCallback(m_hCB);
                    }

                    if (m_objIGXDevice != null)
                    {
                        m_objIGXDevice.Close();
                        m_objIGXDevice = null;
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
            finally
            {
                m_bIsOpen = false;
            }
        }

        /// <summary>
        /// 掉线恢复
        /// </summary>
        private void __Recovery()
        {
            // Enumerates with a longer wait than DoInitialize. If no device is found, it returns
            // with m_bIsOffLine still set and the part closed.
            List<IGXDeviceInfo> IGXDeviceInfoList = new List<IGXDeviceInfo>();
            m_objIGXFactory.UpdateDeviceList(1000, IGXDeviceInfoList);
            if (IGXDeviceInfoList.Count <= 0)
            {
                return;
            }

            if (m_objIGXDevice != null)
            {
                m_objIGXDevice.Close();
                m_objIGXDevice = null;
            }

            // Reopens by serial number, so only the configured camera is reconnected, and
            // refreshes the feature control for the new device handle.
            m_objIGXDevice = m_objIGXFactory.OpenDeviceBySN(_cameraSettings.SerialNumber, GX_ACCESS_MODE.GX_ACCESS_EXCLUSIVE);

            //刷新FeatureControl
            m_objIGXFeatureControl = m_objIGXDevice.GetRemoteFeatureControl();

            if (m_objIGXDevice != null)
            {
                m_objIGXStream = m_objIGXDevice.OpenStream(0);
                m_objIGXStreamFeatureControl = m_objIGXStream.GetFeatureControl();
            }

            if (m_objIGXDevice != null)
            {
                // Re-registers the offline callback on the new device handle.
                m_hCB = m_objIGXDevice.RegisterDeviceOfflineCallback(null, OnDeviceOfflineEvent);
            }

            // 设置设备为打开状态
            m_bIsOpen = true;

            if (m_objIGXStream != null)
            {
                m_objIGXStream.StartGrab();
            }

            // __ProcessOffline cleared m_bIsSnap, so this call executes AcquisitionStart again.
            StartSnap();
            m_bIsOffLine = false;
        }

        /// <summary>
        /// Handles a disconnect in order: flag it, raise the connection-lost event with null
        /// arguments, tear everything down, then try to reopen the same camera.
        /// </summary>
        private void __OnDeviceOfflineCallbackFun(object pUserParam)
        {
            try
            {
                m_bIsOffLine = true;
                OnConnectionLostHandler(null);

                __ProcessOffline();

                //for GigE device, try to enumerate device , after device found, try to open it
                __Recovery();
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Drops frames that are incomplete or report a width or height of -1. The rest are
        /// converted, counted for the frame rate and published.
        /// </summary>
        private void __OnFrameCallbackFun(object objUserParam, IFrameData objIFrameData)
        {
            try
            {
                GX_FRAME_STATUS_LIST frameStatus = objIFrameData.GetStatus();
                if (frameStatus == GX_FRAME_STATUS_LIST.GX_FRAME_STATUS_INCOMPLETE)
                {
                    return;
                }

                int nImageWidth = (int)objIFrameData.GetWidth();
                int nImageHeight = (int)objIFrameData.GetHeight();
                if (nImageWidth == -1 || nImageHeight == -1)
                {
                    return;
                }

                NativeImage nvImg = Convert2Image(objIFrameData);
                fpsCounter.AddOne();

                lock (syncObject)
                {
                    curImage = nvImg;
                }
                // The post-increment compares the old value: cnt goes 0 through 9, and the frame
                // where the old value is 9 raises the event and resets cnt. That makes one
                // OnCameraFrameReceivedHandler event per ten frames.
                if (cnt++ > 8)
                {
                    Task.Run(() => { OnCameraFrameReceivedHandler(nvImg, fpsCounter.FrameRate); });
                    cnt = 0;
                }
                // The trigger-frame event is raised for every frame. Both events are queued with
                // Task.Run, so the capture callback returns without waiting for the handlers.
                Task.Run(() => { OnCameraTriggerFrameReceivedHandler(nvImg, _cameraSettings.CameraName.ToString()); });
            }
            catch (Exception ex)
            {
                // On any failure while handling a frame, the camera is closed completely before
                // the exception is rethrown.
                __CloseAll();
                throw ex;
            }
        }

        /// <summary>
        /// This is the offline handler DoInitialize and __Recovery register. It only raises the
        /// connection-lost event with EventArgs.Empty and does no teardown itself.
        /// </summary>
        public void OnDeviceOfflineEvent(object obj)
        {
            OnConnectionLostHandler(EventArgs.Empty);
        }

        #region Image processing utilities

        private NativeImage Convert2Image(IBaseData imageData)
        {
            int imageWidth = (int)imageData.GetWidth();
            int imageHeight = (int)imageData.GetHeight();
            // Rounds each row up to a multiple of 4 bytes for 8-bit pixels: a width of 1393 gives
            // (1396 / 4) * 4 = 1396, and a width of 1392 stays 1392.
            int stride = (imageWidth + 3) / 4 * 4;
            int dataSize = stride * imageHeight;

            byte[] imageBytes = new byte[dataSize];
            // Copies stride × height bytes from the SDK frame buffer into a managed array, so the
            // NativeImage does not point into SDK memory.
            System.Runtime.InteropServices.Marshal.Copy(imageData.GetBuffer(), imageBytes, 0, dataSize);

            return new NativeImage(imageBytes, imageHeight, imageWidth, 8, stride);
        }

        #endregion

    }
}
