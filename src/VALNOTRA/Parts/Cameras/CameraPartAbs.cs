/*
 * Sets the contract every camera part implements for a host: abstract trigger-mode, acquisition,
 * exposure, gain and frame-geometry operations, plus frame and connection-lost events. Subclasses
 * can raise those events only through the protected On…Handler methods, since a C# event can be
 * invoked only inside its declaring class.
 */
using System;
using System.Drawing;

using VALNOTRA.Core.Parts;
using VALNOTRA.Core.Utilities;

namespace VALNOTRA.Parts.Cameras
{
    /// <summary>
    /// 相机部件基类：宿主订阅其图像帧与掉线事件
    /// </summary>
    public abstract class CameraPartAbs : PartAbs
    {
        public event Action<NativeImage, double> CameraFrameReceived;
        public event Action<NativeImage, string> CameraTriggerFrameReceived;
        public event EventHandler ConnectionLost;

        public abstract void ApplyHardwareTriggerSettings();
        public abstract void ApplySoftwareTriggerSettings();
        public abstract void ApplyNoTriggerSettings();
        public abstract NativeImage GetCurrentImage();
        public abstract void StartSnap();
        public abstract void StopSnap();
        public abstract void SingleSnap();
        public abstract double GetExposureTime();
        public abstract void SetExposureTime(double dExposureTime);
        public abstract double GetCameraGain();
        public abstract void SetCameraGain(double value);
        public abstract double GetFps();
        public abstract double GetPixelSize();
        public abstract double GetLensMagnification();
        public abstract Size GetFrameSize();

        /// <summary>
        /// Each helper invokes null-conditionally, so raising with no subscribers does nothing;
        /// handlers run synchronously on the calling thread, and an exception from one skips the
        /// remaining handlers and reaches the subclass that raised it.
        /// </summary>
        protected void OnCameraFrameReceivedHandler(NativeImage image, double fps)
        {
            CameraFrameReceived?.Invoke(image, fps);
        }

        protected void OnCameraTriggerFrameReceivedHandler(NativeImage image, string cameraName)
        {
            CameraTriggerFrameReceived?.Invoke(image, cameraName);
        }

        protected void OnConnectionLostHandler(EventArgs e)
        {
            ConnectionLost?.Invoke(this, e);
        }
    }
}
