/*
 * Holds the camera settings in the base class's keyed store, with a default supplied on each read.
 * Setters for exposure, gain and trigger options call an action delegate before storing the value,
 * which lets the camera part push each edit to the device. Keys starting with "#", and
 * "ModelName", are written by the part and exposed here as read-only display properties. The base
 * overrides at the end are plain auto-properties hidden from the property grid.
 */
using System;
using System.ComponentModel;

using Newtonsoft.Json;

using VALNOTRA.Core;
using VALNOTRA.Core.Attributes;
using VALNOTRA.Core.Setting;
using VALNOTRA.Core.Utilities;
using VALNOTRA.Parts.Cameras;

namespace VALNOTRA.Parts.DahengUltraShortExposureCameraPart
{
    public class DahengUltraShortExposureCameraSettings : CameraPartSetting
    {
        /// <summary>
        /// The part fills these delegates in UpdateSettings and clears them in DoRelease.
        /// JsonIgnore keeps them out of the serialized settings.
        /// </summary>
        [JsonIgnore]
        public Action<double> actSetExposureTime;
        [JsonIgnore]
        public Action<double> actSetGain;
        [JsonIgnore]
        public Action<bool> actSetTriggerMode;
        [JsonIgnore]
        public Action<EnumTriggerSource> actSetTriggerSource;
        [JsonIgnore]
        public Action<double> actSetTriggerFilter;

        [DisplayName("曝光时长(ms)")]
        public override double ExposureTimeCurrent
        {
            // Held in milliseconds, with a default of 1 ms.
            get { return (double)this["ExposureTimeCurrent", 1d]; }
            set
            {
                // The camera is written before the value is stored. While no part is subscribed,
                // the value is only stored.
                if (actSetExposureTime != null) actSetExposureTime(value);
                this["ExposureTimeCurrent"] = value;
            }
        }

        [DisplayName("曝光增益(dB)")]
        public override double CameraGain
        {
            get { return (double)this["CameraGain", 0d]; }
            set
            {
                if (actSetGain != null) actSetGain(value);
                this["CameraGain"] = value;
            }
        }

        [DisplayName("启用触发模式")]
        [Description("True：启用，False：禁用")]
        public bool TriggerMode
        {
            get { return (bool)this["TriggerMode", false]; }
            set
            {
                if (actSetTriggerMode != null) actSetTriggerMode(value);
                this["TriggerMode"] = value;
            }
        }

        [DisplayName("触发源")]
        [Description("Software：软件触发，Line0：光耦隔离输入，Line2：GPIO输入，Line3：光耦隔离输出")]
        public EnumTriggerSource TriggerSource
        {
            // Defaults to Line2 until a value is stored.
            get { return (EnumTriggerSource)this["TriggerSource", EnumTriggerSource.Line2]; }
            set
            {
                if (actSetTriggerSource != null) actSetTriggerSource(value);
                this["TriggerSource"] = value;
            }
        }

        [DisplayName("触发信号滤波(us)")]
        public double TriggerFilter
        {
            // Held in microseconds and sent unconverted to TriggerFilterRaisingEdge.
            get { return (double)this["TriggerFilter", 5d]; }
            set
            {
                if (actSetTriggerFilter != null) actSetTriggerFilter(value);
                this["TriggerFilter"] = value;
            }
        }

        [DisplayName("图像帧宽度")]
        public Int64 DeviceFrameWidthCurrent
        {
            // Shows the value UpdateSettings writes under "#frameWidthCurrent"; 1392 is the
            // default shown before that. The height and fps properties below work the same way.
            get { return (long)this["#frameWidthCurrent", 1392L]; }
        }

        [DisplayName("图像帧高度")]
        public Int64 DeviceFrameHeightCurrent
        {
            get { return (long)this["#frameHeightCurrent", 1040L]; }
        }

        [DisplayName("帧率")]
        public double DeviceFps
        {
            get { return (double)this["#fps", 20d]; }
        }

        [Category("基础配置")]
        [DisplayName("相机品牌名")]
        public String DeviceModelName
        {
            // Reads the "ModelName" key that UpdateSettings fills from DeviceModelName, which
            // differs from the ModelName property below.
            get { return this["ModelName", string.Empty].ToString(); }
        }

        #region Private variables

        /// <summary>
        /// None of these overrides uses the keyed store. UpdateSettings fills FrameWidthMax,
        /// FrameHeightMax, ExposureTimeMin and ExposureTimeMax, and the other overrides keep their
        /// type defaults unless set elsewhere.
        /// </summary>
        [Invisible]
        [DisplayName("图像帧宽度")]
        [Browsable(false)]
        public override long FrameWidthCurrent { get; set; }

        [Invisible]
        [DisplayName("图像帧高度")]
        [Browsable(false)]
        public override long FrameHeightCurrent { get; set; }

        [Invisible]
        [DisplayName("帧率")]
        [Browsable(false)]
        public override double Fps { get; set; }

        [Invisible]
        [DisplayName("图像帧最大宽度")]
        [Browsable(false)]
        public override long FrameWidthMax { get; set; }

        [Invisible]
        [DisplayName("图像帧最大高度")]
        [Browsable(false)]
        public override long FrameHeightMax { get; set; }

        [Invisible]
        [DisplayName("图像帧最小宽度")]
        [Browsable(false)]
        public override long FrameWidthMin { get; set; }

        [Invisible]
        [DisplayName("图像帧最小高度")]
        [Browsable(false)]
        public override long FrameHeightMin { get; set; }

        [Invisible]
        [DisplayName("最大曝光时长")]
        [Browsable(false)]
        public override double ExposureTimeMax { get; set; }

        [Invisible]
        [DisplayName("最小曝光时长")]
        [Browsable(false)]
        public override double ExposureTimeMin { get; set; }

        [Invisible]
        [DisplayName("图片延迟时间限制")]
        [Browsable(false)]
        public override double TimeDelayLimit { get; set; }

        [Invisible]
        [DisplayName("相机品牌名")]
        [Browsable(false)]
        [Category("基础配置")]
        public override CameraModelName ModelName { get; set; }

        #endregion Private variables
    }
}
