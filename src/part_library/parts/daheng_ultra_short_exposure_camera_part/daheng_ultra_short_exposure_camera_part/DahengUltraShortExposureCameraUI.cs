namespace VALNOTRA.Parts.DahengUltraShortExposureCameraPart
{
}
