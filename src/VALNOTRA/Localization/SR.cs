/*
 * Holds a fixed, Chinese-only message for an exposure time out of range.
 */
namespace VALNOTRA.Localization
{
    public static class SR
    {
        public static string ExposureTimeOutOfLimit
        {
            get { return "曝光时长超出相机允许的范围"; }
        }
    }
}
