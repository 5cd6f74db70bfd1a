/*
 * Defines base settings for camera parts. SerialNumber and CameraName live in the PartSetting
 * store under their own names and read as empty strings until set. Category and DisplayName group
 * and label them in a PropertyGrid. Exposure, gain, frame size, rate and limits are abstract, so
 * each camera's settings class decides how to store them.
 */
using System.ComponentModel;

using VALNOTRA.Core.Setting;

namespace VALNOTRA.Parts.Cameras
{
    public enum CameraModelName
    {
        Daheng
    }

    /// <summary>
    /// 相机部件配置基类
    /// </summary>
    public abstract class CameraPartSetting : PartSetting
    {
        [Category("基础配置")]
        [DisplayName("相机序列号")]
        public string SerialNumber
        {
            // The cast throws InvalidCastException if something other than a string was stored
            // under this key through the indexer.
            get { return (string)this["SerialNumber", string.Empty]; }
            set { this["SerialNumber"] = value; }
        }

        [Category("基础配置")]
        [DisplayName("相机名称")]
        public string CameraName
        {
            get { return (string)this["CameraName", string.Empty]; }
            set { this["CameraName"] = value; }
        }

        public abstract double ExposureTimeCurrent { get; set; }
        public abstract double CameraGain { get; set; }
        public abstract long FrameWidthCurrent { get; set; }
        public abstract long FrameHeightCurrent { get; set; }
        public abstract double Fps { get; set; }
        public abstract long FrameWidthMax { get; set; }
        public abstract long FrameHeightMax { get; set; }
        public abstract long FrameWidthMin { get; set; }
        public abstract long FrameHeightMin { get; set; }
        public abstract double ExposureTimeMax { get; set; }
        public abstract double ExposureTimeMin { get; set; }
        public abstract double TimeDelayLimit { get; set; }
        public abstract CameraModelName ModelName { get; set; }
    }
}
