using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

using Newtonsoft.Json;
using Xunit;

using VALNOTRA.Core.Attributes;
using VALNOTRA.Core.Logger;
using VALNOTRA.Core.Utilities;
using VALNOTRA.Localization;

namespace VALNOTRA.Parts.DahengUltraShortExposureCameraPart.Tests
{
    /// <summary>
    /// The part as the host joins it, on the simulated cameras of stubs/GxIAPINET: a serial number for each test.
    /// </summary>
    public class DahengUltraShortExposureCameraPartTests : IDisposable
    {
        private readonly List<DahengUltraShortExposureCameraPart> m_parts = new List<DahengUltraShortExposureCameraPart>();

        static DahengUltraShortExposureCameraPartTests()
        {
            Environment.SetEnvironmentVariable("GXSTUB_CAMERAS", "OPEN01,FRAME01,EXPO01,EXPO02,GAIN01,TRIG01,PRESET01,SNAP01,STOP01,READ01,REL01,GC01,GC02,BUSY01,JSON01");
        }

        public void Dispose()
        {
            m_parts.ForEach(part => part.Release());
        }

        private DahengUltraShortExposureCameraPart NewPart(string sn, out DahengUltraShortExposureCameraSettings settings)
        {
            Type settingType = typeof(DahengUltraShortExposureCameraPart).GetCustomAttribute<PartUsageAttribute>().SettingType;
            settings = (DahengUltraShortExposureCameraSettings)Activator.CreateInstance(settingType);
            settings.SerialNumber = sn;
            settings.CameraName = "Cam-" + sn;
            m_parts.Add(new DahengUltraShortExposureCameraPart { Settings = settings });
            return m_parts.Last();
        }

        private DahengUltraShortExposureCameraPart Start(string sn, out DahengUltraShortExposureCameraSettings settings)
        {
            var part = NewPart(sn, out settings);
            Assert.True(part.Initialize());
            return part;
        }

        private static ConcurrentQueue<string> Frames(DahengUltraShortExposureCameraPart part)
        {
            var frames = new ConcurrentQueue<string>();
            part.CameraTriggerFrameReceived += (image, cameraName) => frames.Enqueue(cameraName);
            return frames;
        }

        //帧数稳定后返回帧数
        private static int Settled(ConcurrentQueue<string> frames)
        {
            Thread.Sleep(150);
            int count = frames.Count;
            Thread.Sleep(300);
            Assert.Equal(count, frames.Count);
            return count;
        }

        //经配置或经部件设置的值到达相机，配置的值使图像变亮
        private static void AssertReachesTheCamera(DahengUltraShortExposureCameraPart part, Action<double> setInSettings, Action<double> setByPart, Func<double> get)
        {
            Func<double> meanGrayOfNextFrames = () => { Thread.Sleep(200); return part.GetCurrentImage().Data.Average(b => (double)b); };
            double before = meanGrayOfNextFrames();
            setInSettings(2);
            Assert.Equal(2, get());
            Assert.True(meanGrayOfNextFrames() > before);
            setByPart(3);
            Assert.Equal(3, get());
        }

        //执行 act 并关闭其弹出的提示框，返回提示框文字（未弹出时为 null）
        private static string CloseBoxOf(Action act)
        {
            string text = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        box.Close();
                    }
                };
                timer.Start();
                act();
            }
            return text;
        }

        [Fact]
        public void Initialize_OpensTheCameraAndReadsItIntoTheSettings()
        {
            Start("OPEN01", out var s);

            Assert.Equal("MER-SIM-GigE", s.DeviceModelName);
            Assert.Equal(new[] { 640L, 480L }, new[] { s.DeviceFrameWidthCurrent, s.DeviceFrameHeightCurrent });
            Assert.Equal(new[] { 25, 1, 0, 0, 0.02, 1000 }, new[] { s.DeviceFps, s.ExposureTimeCurrent, s.CameraGain, s.TriggerFilter, s.ExposureTimeMin, s.ExposureTimeMax });
            Assert.False(s.TriggerMode);
            Assert.Equal(EnumTriggerSource.Line0, s.TriggerSource);
        }

        [Fact]
        public void Initialize_FailsForAnUnknownSerialNumberOrNoCamera()
        {
            Assert.False(NewPart("NOSUCH", out _).Initialize());

            string cameras = Environment.GetEnvironmentVariable("GXSTUB_CAMERAS");
            Environment.SetEnvironmentVariable("GXSTUB_CAMERAS", null);
            try
            {
                Assert.False(NewPart("OPEN01", out _).Initialize());
            }
            finally
            {
                Environment.SetEnvironmentVariable("GXSTUB_CAMERAS", cameras);
            }
        }

        [Fact]
        public void Frames_ReachTheHostAndEveryTenthWithTheFps()
        {
            var part = NewPart("FRAME01", out _);
            var frames = Frames(part);
            var fpsReports = new ConcurrentQueue<double>();
            part.CameraFrameReceived += (image, fps) => fpsReports.Enqueue(fps);
            Assert.Null(part.GetCurrentImage());

            Assert.True(part.Initialize());
            Thread.Sleep(1000);
            part.StopSnap();
            int count = Settled(frames);

            Assert.True(count >= 10);
            Assert.All(frames, name => Assert.Equal("Cam-FRAME01", name));
            Assert.Equal(count / 10, fpsReports.Count);
            Assert.InRange(fpsReports.First(), 5, 30);
            NativeImage latest = part.GetCurrentImage();
            Assert.NotSame(latest, part.GetCurrentImage());
            Assert.Equal(new[] { 640, 480, 25 }, new[] { latest.Width, latest.Height, latest.Data[0] });
        }

        [Fact]
        public void Exposure_SetInTheSettingsOrByThePart_ReachesTheCamera()
        {
            var part = Start("EXPO01", out var s);
            AssertReachesTheCamera(part, value => s.ExposureTimeCurrent = value, part.SetExposureTime, part.GetExposureTime);
        }

        [Fact]
        public void Exposure_OutOfLimit_ShowsTheErrorBoxAndLeavesTheCamera()
        {
            var part = Start("EXPO02", out var s);

            Assert.Equal(SR.ExposureTimeOutOfLimit, CloseBoxOf(() => s.ExposureTimeCurrent = s.ExposureTimeMax + 1));
            Assert.Equal(SR.ExposureTimeOutOfLimit, CloseBoxOf(() => part.SetExposureTime(-1)));
            Assert.Equal(1, part.GetExposureTime());
        }

        [Fact]
        public void Gain_SetInTheSettingsOrByThePart_ReachesTheCamera()
        {
            var part = Start("GAIN01", out var s);
            AssertReachesTheCamera(part, value => s.CameraGain = value, part.SetCameraGain, part.GetCameraGain);
        }

        [Fact]
        public void TriggerSettings_ReachTheCamera()
        {
            var part = Start("TRIG01", out var s);
            s.TriggerMode = true;
            s.TriggerSource = EnumTriggerSource.Line3;
            s.TriggerFilter = 7;

            //只改配置里的值，再从相机读回
            s["TriggerMode"] = false;
            s["TriggerSource"] = EnumTriggerSource.Software;
            s["TriggerFilter"] = 0d;
            part.UpdateSettings();

            Assert.True(s.TriggerMode);
            Assert.Equal(EnumTriggerSource.Line3, s.TriggerSource);
            Assert.Equal(7d, s.TriggerFilter);
        }

        [Fact]
        public void TriggerPresets_SetModeSourceAndExposure()
        {
            var part = Start("PRESET01", out var s);
            var frames = Frames(part);

            part.ApplySoftwareTriggerSettings();
            Assert.Equal(1, part.GetExposureTime());
            int count = Settled(frames);

            s.TriggerSource = EnumTriggerSource.Line2;
            part.ApplyHardwareTriggerSettings();
            Assert.Equal(0.015, part.GetExposureTime(), 6);
            part.SingleSnap();
            Assert.Equal(count, Settled(frames));

            part.ApplyNoTriggerSettings();
            Assert.Equal(1, part.GetExposureTime());
            Thread.Sleep(300);
            Assert.True(frames.Count > count);
        }

        [Fact]
        public void SingleSnap_GivesOneFrameForEachCallUnderSoftwareTrigger()
        {
            var part = Start("SNAP01", out _);
            var frames = Frames(part);
            part.ApplySoftwareTriggerSettings();
            int count = Settled(frames);

            part.SingleSnap();
            part.SingleSnap();

            Assert.Equal(count + 2, Settled(frames));
        }

        [Fact]
        public void StopSnap_StopsTheFramesAndStartSnap_StartsThemAgain()
        {
            var part = Start("STOP01", out _);
            var frames = Frames(part);

            part.StopSnap();
            int count = Settled(frames);
            part.StartSnap();
            Thread.Sleep(300);

            Assert.True(frames.Count > count);
        }

        [Fact]
        public void ReadOuts_GiveTheCamerasValues()
        {
            var part = Start("READ01", out _);
            Thread.Sleep(300);

            Assert.InRange(part.GetFps(), 5, 30);
            Assert.Equal(new Size(640, 480), part.GetFrameSize());
            Assert.Equal(new[] { 4.5, 0.5 }, new[] { part.GetPixelSize(), part.GetLensMagnification() });
        }

        [Fact]
        public void Release_StopsAndFreesTheCameraAndUnhooksTheSettings()
        {
            var part = Start("REL01", out var s);
            var frames = Frames(part);

            Assert.True(part.Release());
            Settled(frames);
            var other = Start("REL01", out _);
            s.ExposureTimeCurrent = 5;

            Assert.Equal(1, other.GetExposureTime());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartReleaseAndDrop(string sn)
        {
            var part = new DahengUltraShortExposureCameraPart { Settings = new DahengUltraShortExposureCameraSettings { SerialNumber = sn } };
            Assert.True(part.Initialize());
            Assert.True(part.Release());
        }

        [Fact]
        public void CollectedPart_LeavesTheFactoryToLaterParts()
        {
            StartReleaseAndDrop("GC01");
            GC.Collect();
            GC.WaitForPendingFinalizers();

            StartReleaseAndDrop("GC02");
        }

        [Fact]
        public void BusyCamera_IsResetAndItsHolderLosesItAndLogsTheFailedRelease()
        {
            var holder = Start("BUSY01", out _);
            int lost = 0;
            holder.ConnectionLost += (sender, e) => lost++;
            var intruder = NewPart("BUSY01", out _);
            string logs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Array.ForEach(Directory.Exists(logs) ? Directory.GetFiles(logs, "*BUSY01*") : new string[0], File.Delete);

            Assert.False(intruder.Initialize());
            Assert.Equal(1, lost);
            Assert.False(holder.Release());
            Assert.Contains("Device is offline", File.ReadAllText(Directory.GetFiles(logs, "*BUSY01*").Single()));
            Assert.True(intruder.Initialize());
        }

        [Fact]
        public void Settings_SerializeToJsonWithoutTheHooksAndReadBack()
        {
            Start("JSON01", out var s);
            s.ExposureTimeCurrent = 2;
            s.TriggerSource = EnumTriggerSource.Line3;

            string json = JsonConvert.SerializeObject(s);
            var back = JsonConvert.DeserializeObject<DahengUltraShortExposureCameraSettings>(json);

            Assert.DoesNotContain("actSet", json);
            Assert.Equal("JSON01", back.SerialNumber);
            Assert.Equal(new[] { 2, 1000d }, new[] { back.ExposureTimeCurrent, back.ExposureTimeMax });
            Assert.Equal(EnumTriggerSource.Line3, back.TriggerSource);
        }

        [Fact]
        public void NativeImage_KeepsItsPixelsThroughAGrayBitmap()
        {
            byte[] bytes = { 0, 1, 2, 99, 100, 101, 255, 99 };
            Bitmap bitmap = new NativeImage(bytes, 2, 3, 8, 4).ToBitmap();
            NativeImage back = new NativeImage(bitmap);

            Assert.Equal(Color.FromArgb(101, 101, 101), bitmap.GetPixel(1, 1));
            Assert.Equal(new byte[] { 0, 1, 2, 100, 101, 255 }, new[] { 0, 1, 2, back.Stride, back.Stride + 1, back.Stride + 2 }.Select(i => back.Data[i]));
        }

        [Fact]
        public void YsLogger_StartsANewFileAtMaxFileSizeAndKeepsMaxFileCount()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var logger = new YsLogger("rolling", dir, 200, 3);
            for (int i = 0; i < 20; i++)
            {
                logger.Error("message " + i);
            }

            string[] files = Directory.GetFiles(dir);
            Assert.Equal(3, files.Length);
            Assert.All(files, file => Assert.InRange(new FileInfo(file).Length, 1, 200));
            Assert.Contains("message 19", File.ReadAllText(Path.Combine(dir, "rolling.log")));
            Directory.Delete(dir, true);
        }
    }
}
