using System;
using System.Collections.Generic;
using System.IO;
using Iris.SyncProvider.Properties;
using Iris.SyncProvider.SyncServices;

namespace Iris.SyncProvider
{
    /// <summary>
    /// The handheld application's settings file, one key=value line each. On a device it lies
    /// beside IrisPda.exe and is copied over RAPI; in the folder modes it lies beside the database
    /// file.
    /// </summary>
    public class ConfigFileManager
    {
        public const string ConfigFileName = "IrisPda.cfg";

        private readonly UploadMode _uploadmode;
        private readonly string _filepath;

        public ConfigFileManager(UploadMode uploadmode, string filepath)
        {
            _uploadmode = uploadmode;
            _filepath = filepath;
            MobileSettings = new Dictionary<string, string>();
        }

        /// <summary>
        /// The settings read by LoadConfigFile; the handheld writes ApplicationClosedSafely here.
        /// </summary>
        public Dictionary<string, string> MobileSettings { get; private set; }

        /// <summary>
        /// Whether the handheld copies the plant photos; without the setting it does not.
        /// </summary>
        public ImageSyncMode ImageSync
        {
            get
            {
                string value;
                int mode;
                if (MobileSettings.TryGetValue("ImageSync", out value) && int.TryParse(value, out mode))
                    return (ImageSyncMode)mode;
                return ImageSyncMode.WithoutImages;
            }
            set { MobileSettings["ImageSync"] = ((int)value).ToString(); }
        }

        /// <summary>
        /// Reads the settings file. A missing file leaves the settings empty, or throws when
        /// mustExist is set.
        /// </summary>
        public void LoadConfigFile(bool mustExist)
        {
            MobileSettings.Clear();
            string localPath = string.Empty;
            string devicePath = string.Empty;
            if (_uploadmode != UploadMode.WinCeDevice)
            {
                localPath = LocalConfigFileName();
            }
            else
            {
                localPath = Path.GetTempFileName();
                File.Delete(localPath);
                if (CeFileManager.FindFileInMobile(ConfigFileName, ref devicePath))
                {
                    using (DatabaseFileManager fm = new DatabaseFileManager { LocalFilePath = localPath })
                        fm.CopyFromPdaToWin32ToLocalFilePath(devicePath);
                }
            }

            if (!File.Exists(localPath))
            {
                if (mustExist)
                    throw new FileNotFoundException(ConfigFileName);
                return;
            }

            foreach (string line in File.ReadAllLines(localPath))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                    MobileSettings[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }

            if (_uploadmode == UploadMode.WinCeDevice)
                File.Delete(localPath);
        }

        /// <summary>
        /// Writes the settings back to the device or beside the database file.
        /// </summary>
        public void CopyConfigFileToPda()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> setting in MobileSettings)
                lines.Add(setting.Key + "=" + setting.Value);

            if (_uploadmode != UploadMode.WinCeDevice)
            {
                File.WriteAllLines(LocalConfigFileName(), lines.ToArray());
                return;
            }

            string appPath = string.Empty;
            if (!DatabaseFileManager.FindAppPathInMobile(ref appPath))
                throw new IrisDeviceProgramFolderNotFoundException(Resources.CannotFindMobileApplication);

            using (DatabaseFileManager fm = new DatabaseFileManager { LocalFilePath = Path.GetTempFileName() })
            {
                File.WriteAllLines(fm.LocalFilePath, lines.ToArray());
                fm.CopyFromWin32ToPda(appPath + @"\" + ConfigFileName);
                File.Delete(fm.LocalFilePath);
            }
        }

        private string LocalConfigFileName()
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_filepath)), ConfigFileName);
        }
    }
}
