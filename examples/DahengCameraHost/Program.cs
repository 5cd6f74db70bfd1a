// Does the VALNOTRA host's part: creates the part's settings, starts the part, takes its frames,
// passes settings edits through, and releases it.
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

using VALNOTRA.Core.Attributes;
using VALNOTRA.Core.Utilities;
using VALNOTRA.Parts.DahengUltraShortExposureCameraPart;

namespace DahengCameraHost
{
    internal static class Program
    {
        /// <summary>
        /// Exit code 2 means no serial number was given and 1 means Initialize returned false; 0 is
        /// returned after Release, whatever Release reports.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: DahengCameraHost.exe SERIAL [EXPOSURE_MS] [GAIN_DB]");
                return 2;
            }
            // Parsed with the invariant culture, so a value like 2.5 reads the same under any
            // system locale; an unparsable argument throws FormatException and ends the run. The
            // defaults are 2 ms and 0 dB.
            double exposure = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 2;
            double gain = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 0;

            // 1. 按部件的 PartUsage 创建配置，交给部件并初始化
            PartUsageAttribute usage = (PartUsageAttribute)Attribute.GetCustomAttribute(typeof(DahengUltraShortExposureCameraPart), typeof(PartUsageAttribute));
            // The settings instance is built from the type that the part's PartUsage attribute
            // names; the cast needs that type to be DahengUltraShortExposureCameraSettings or
            // derive from it, otherwise it throws InvalidCastException.
            DahengUltraShortExposureCameraSettings settings = (DahengUltraShortExposureCameraSettings)Activator.CreateInstance(usage.SettingType);
            settings.SerialNumber = args[0];
            settings.CameraName = "Camera1";
            DahengUltraShortExposureCameraPart part = new DahengUltraShortExposureCameraPart();
            part.Settings = settings;
            bool ok = part.Initialize();
            Console.WriteLine("Initialize " + usage.Name + " (" + args[0] + "): " + ok);
            if (!ok) return 1;

            // 2. 订阅部件的事件
            part.CameraFrameReceived += (image, fps) => Console.WriteLine("  CameraFrameReceived: {0}x{1}, mean gray {2:F1}, fps {3:F1}", image.Width, image.Height, MeanGray(image), fps);
            // These handlers, and the one above, run on whichever thread raises the event,
            // possibly alongside Main's own output; a frame raised before they are attached
            // reaches no one, because CameraPartAbs invokes its events only when there are
            // subscribers.
            part.CameraTriggerFrameReceived += (image, name) => Console.WriteLine("  CameraTriggerFrameReceived: {0}x{1}, mean gray {2:F1}, camera {3}", image.Width, image.Height, MeanGray(image), name);
            part.ConnectionLost += (sender, e) => Console.WriteLine("  ConnectionLost");

            // 3. 部件从相机读入配置的值
            Console.WriteLine("DeviceModelName {0}, frame {1}x{2}, DeviceFps {3}, ExposureTimeCurrent {4} ms, CameraGain {5} dB, TriggerMode {6}, TriggerSource {7}, TriggerFilter {8} us",
                settings.DeviceModelName, settings.DeviceFrameWidthCurrent, settings.DeviceFrameHeightCurrent, settings.DeviceFps,
                settings.ExposureTimeCurrent, settings.CameraGain, settings.TriggerMode, settings.TriggerSource, settings.TriggerFilter);
            // The pauses only give acquisition time to deliver frames between steps; nothing waits
            // for a particular frame, so the number of printed frames varies from run to run.
            Thread.Sleep(500);

            // 4. 如同配置界面一样修改曝光与增益
            settings.ExposureTimeCurrent = exposure;
            settings.CameraGain = gain;
            // These values are read back through the part rather than from the settings object
            // just edited.
            Console.WriteLine("GetExposureTime {0} ms, GetCameraGain {1} dB, GetFps {2:F1}, GetFrameSize {3}",
                part.GetExposureTime(), part.GetCameraGain(), part.GetFps(), part.GetFrameSize());
            Thread.Sleep(500);

            // 5. 保存当前图像
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frame.png");
            // Written next to the executable, replacing any earlier frame.png.
            part.GetCurrentImage().ToBitmap().Save(path, ImageFormat.Png);
            Console.WriteLine("Saved " + path);

            // 6. 软触发：每次 SingleSnap 一帧；然后硬触发
            part.ApplySoftwareTriggerSettings();
            Thread.Sleep(100);
            for (int i = 1; i <= 2; i++)
            {
                Console.WriteLine("SingleSnap " + i);
                part.SingleSnap();
                Thread.Sleep(100);
            }
            part.ApplyHardwareTriggerSettings();
            Console.WriteLine("Hardware trigger: GetExposureTime {0} ms", part.GetExposureTime());

            // 7. 停止采集并释放
            part.StopSnap();
            Console.WriteLine("Release: " + part.Release());
            return 0;
        }

        private static double MeanGray(NativeImage image)
        {
            // Mean of every value in image.Data, e.g. values 10, 20 and 30 give 20.0;
            // Enumerable.Average throws InvalidOperationException when Data is empty.
            return image.Data.Average(b => (double)b);
        }
    }
}
