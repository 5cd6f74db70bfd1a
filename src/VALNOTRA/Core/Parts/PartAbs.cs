/*
 * Initialize and Release add nothing of their own: they forward to the subclass's DoInitialize and
 * DoRelease and return that result, while Settings is a plain property.
 */
using VALNOTRA.Core.Setting;

namespace VALNOTRA.Core.Parts
{
    /// <summary>
    /// 部件基类：宿主交给它配置，调用 Initialize 启动，调用 Release 释放
    /// </summary>
    public abstract class PartAbs
    {
        public PartSetting Settings { get; set; }

        public bool Initialize()
        {
            return DoInitialize();
        }

        public bool Release()
        {
            return DoRelease();
        }

        protected abstract bool DoInitialize();

        protected abstract bool DoRelease();
    }
}
