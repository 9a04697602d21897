/*
 * Local source paths and device destination paths for the map cache file and the settings file.
 */
namespace IrisMobileSync
{
    internal class FileCopyArgs
    {
        public string LocalFileCopyName;
        public string DeviceFileCopyName;
        public string LocalMapSettingsFilename;
        public string DeviceMapSettingsFilename;
    }
}
