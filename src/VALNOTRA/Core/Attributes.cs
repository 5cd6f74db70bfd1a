/*
 * Declares the attributes a host reads: PartUsageAttribute marks a part class, and its SettingType
 * names the settings class that a host creates with Activator.CreateInstance; InvisibleAttribute
 * is a bare marker on settings properties.
 */
using System;

namespace VALNOTRA.Core.Attributes
{
    /// <summary>
    /// 部件说明：宿主据此识别部件并创建其配置
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PartUsageAttribute : Attribute
    {
        public string Style { get; set; }
        public string SubStyle { get; set; }
        public Type SettingType { get; set; }
        public bool IsSimulated { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public object Tag { get; set; }
    }

    /// <summary>
    /// 不在配置界面中显示的配置项
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InvisibleAttribute : Attribute
    {
    }
}
