using System.IO;

namespace Iris.SyncProvider
{
    /// <summary>
    /// Hands the PC's licence file on to the handheld. It only copies: the handheld application
    /// checks the licence.
    /// </summary>
    public static class LicenceFileManager
    {
        public const string LicenceFileName = "IrisPda.lic";

        /// <summary>
        /// The licence file the PC holds, beside its text phrases.
        /// </summary>
        public static string LocalLicenceFileName
        {
            get { return Path.Combine(Path.GetDirectoryName(DatabaseFileManager.TextPhrasesLocalFileName), LicenceFileName); }
        }

        /// <summary>
        /// Copies the PC's licence file to the handheld's application folder, or beside filepath in
        /// the folder modes: always on install, on a sync only when the handheld has none. Where
        /// the PC has no licence file nothing is copied.
        /// </summary>
        public static void CheckAndCopyLicenceToPda(bool install, UploadMode uploadmode, string filepath)
        {
            string local = LocalLicenceFileName;
            if (!File.Exists(local))
                return;

            if (uploadmode != UploadMode.WinCeDevice)
            {
                string target = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filepath)), LicenceFileName);
                if (install || !File.Exists(target))
                    File.Copy(local, target, true);
                return;
            }

            string devicePath = string.Empty;
            if (!install && CeFileManager.FindFileInMobile(LicenceFileName, ref devicePath))
                return;
            if (DatabaseFileManager.FindAppPathInMobile(ref devicePath))
            {
                using (DatabaseFileManager fm = new DatabaseFileManager { LocalFilePath = local })
                    fm.CopyFromWin32ToPda(devicePath + @"\" + LicenceFileName);
            }
        }
    }
}
