using System;
using System.IO;
using System.Text;
using Iris.SyncProvider.Events;
using OpenNETCF.Desktop.Communication;
using System.Data.SqlServerCe;

namespace Iris.SyncProvider
{
    /// <summary>
    /// Copies a database file between the device and the PC over RAPI, raising BeforeCopy,
    /// FileCopyProgress and AfterCopy around each transfer. LocalFilePath must be set before either
    /// copy method is called.
    /// </summary>
    public class DatabaseFileManager : IDisposable
    {
        /// <summary>
        /// Before Copy delegate - triggered just before copying the file
        /// </summary>
        public event BeforeCopyDelegate BeforeCopy;

        /// <summary>
        /// FileCopyProgress delegate - triggered periodically when copying the file
        /// </summary>
        public event Events.ProgressDelegate<DatabaseFileManager> FileCopyProgress;

        /// <summary>
        /// After Copy delegate - triggered after copying the file
        /// </summary>
        public event AfterCopyDelegate AfterCopy;

        /// <summary>
        /// Local file path
        /// </summary>
        public string LocalFilePath { get; set; }

        // Before copy event triggering
        protected void OnBeforeCopy(long fileSize, BeforeCopyEventArgs.CopyDirection direction)
        {
            if (BeforeCopy == null)
                return;
            BeforeCopyEventArgs ea = new BeforeCopyEventArgs();
            // The size is truncated to int for the event arguments.
            ea.FileSize = (int)fileSize;
            ea.Direction = direction;
            BeforeCopy(this, ea);
        }

        // Copy progress event triggering
        protected void OnProgress(ref bool cancelled, int processedBytes, IrisSyncState state)
        {
            if (FileCopyProgress != null)
            {
                ProgressEventArgs ea = new ProgressEventArgs();

                ea.Processed = processedBytes;
                ea.State = state;

                FileCopyProgress(this, ea);
                // The cancel flag changes only when a handler is attached. With no subscriber the
                // copy never cancels.
                cancelled = ea.Cancel;
            }
        }
        // after copy event triggering
        protected void OnAfterCopy()
        {
            if (AfterCopy != null)
                AfterCopy(this, new AfterCopyEventArgs());
        }

        /// <summary>
        /// Checks if either the active device or file are available for copying depending on the
        /// passing file name parameter (if empty is the device).
        /// Returns the DataFileMode.SQLCEFile for compact edition file
        /// Returns any other for not found.
        /// </summary>
        /// <param name="fileName">Local file name to copy</param>
        /// <returns>The DataFileMode depending on the file type.
        /// Returns DataFileMode.SQLCEWindows for a connected compat edition device.
        /// Returns DataFileMode.SQLCEFile for a compact edition file.
        /// Returns DataFileMode.SQLiteFile for a SQLite file.
        /// Returns DataFileMode.NotFound when no local file.
        /// </returns>
        public static DataFileMode DataFileIsAvailable(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                string ext = Path.GetExtension(fileName);
                // The extension match is case-sensitive, so ".SDF" or a name without an extension
                // gives NotFound.
                if (ext.Equals(".sdf"))
                    return DataFileMode.SQLCEFile;
                else if (ext.Equals(".db3"))
                    return DataFileMode.SQLiteFile;
                else
                    return DataFileMode.NotFound;
            }

            // The device is only checked when no file name is given. A non-empty name never
            // returns SQLCEWindows.
            RAPI rapi = new RAPI();

            if (rapi.DevicePresent)
                return DataFileMode.SQLCEWindows;

            return DataFileMode.NotFound;
        }

        // Copies the device database to the local computer.
        // returns true on success.
        public bool CopyFromPdaToWin32ToLocalFilePath(string deviceFilePath)
        {
            int hfile = CeFileManager.CE_INVALID_HANDLE;

            try
            {
                // The RAPI session is opened per copy and always released in the finally block,
                // including after a cancel or an exception.
                CeFileManager.CeRapiInit();
                CeFileManager.CE_FIND_DATA ceFileInfo = new CeFileManager.CE_FIND_DATA();
                long fileSize = 0;
                // CeFindFirstFile returns -1 when nothing matches, leaving fileSize at 0. Only the
                // low 32 bits of the size are read.
                int hfind = CeFileManager.CeFindFirstFile(deviceFilePath, ref ceFileInfo);
                if (hfind != CeFileManager.CE_INVALID_HANDLE)
                {
                    fileSize = ceFileInfo.nFileSizeLow;
                    CeFileManager.CeFindClose(hfind);
                }

                OnBeforeCopy(fileSize, BeforeCopyEventArgs.CopyDirection.FromPdaToWin32);

                hfile = CeFileManager.CeCreateFile(deviceFilePath, CeFileManager.CE_GENERIC_READ,
                          0, 0, CeFileManager.CE_OPEN_EXISTING, 
                          CeFileManager.CE_FILE_ATTRIBUTE_NORMAL, 0);

                if (hfile == CeFileManager.CE_INVALID_HANDLE)
                    throw new Iris.SyncProvider.SyncServices.IrisSyncException(IrisSyncState.CopyingDatabaseToWin32, 
                        string.Format(Iris.SyncProvider.Properties.Resources.ErrorOpeningFileInDeviceForCopy, CeFileManager.CeRapiGetError()));

                // CreateNew throws if LocalFilePath already exists, so the path must be free
                // first, as CreateTemporaryDatabaseFile leaves it.
                using (FileStream fs = new FileStream(this.LocalFilePath, FileMode.CreateNew))
                {
                    byte[] buffer = new byte[400096];
                    int read;
                    bool cancelled = false;
                    int totalBytesRead = 0;

                    // Stops when CeReadFile fails or reports zero bytes read, which marks end of
                    // file. A failed read throws after the loop.
                    int readResult;
                    while ((readResult = CeFileManager.CeReadFile(hfile, buffer, buffer.Length, out read, 0)) == 1)
                    {
                        if (read == 0)
                            break;

                        // Progress is raised before the chunk is written, so on cancel the last
                        // chunk read is not written and a partial file is left at LocalFilePath.
                        totalBytesRead += read;
                        // The 100L keeps the multiplication in long. Without it, 30,000,000 bytes
                        // * 100 would exceed int.MaxValue. Example: 400,096 of 1,000,000 bytes
                        // reports 40.
                        OnProgress(ref cancelled, (int)((totalBytesRead * 100L) / fileSize), IrisSyncState.CopyingDatabaseToWin32);
                        if (cancelled)
                            return false;
                        fs.Write(buffer, 0, read);
                    }

                    if (readResult != 1)
                        throw new Iris.SyncProvider.SyncServices.IrisSyncException(IrisSyncState.CopyingDatabaseToWin32,
                            string.Format(Iris.SyncProvider.Properties.Resources.ErrorReadingFileInDevice, CeFileManager.CeRapiGetError()));

                    fs.Close();
                    OnAfterCopy();

                    return true;
                }
            }
            finally
            {
                if (hfile != CeFileManager.CE_INVALID_HANDLE)
                    CeFileManager.CeCloseHandle(hfile);

                CeFileManager.CeRapiUninit();
            }
        }

        public void CreateTemporaryDatabaseFile(DbPlatform platform)
        {
            if (platform == DbPlatform.SqlServerCe)
                this.LocalFilePath = Path.ChangeExtension(Path.GetTempFileName(), "sdf");
            else
                this.LocalFilePath = Path.ChangeExtension(Path.GetTempFileName(), "db3");

            // The changed-extension name is a different path from the one GetTempFileName created.
            // Deleting it makes sure the later CreateNew open does not throw. File.Delete does not
            // throw when the file is absent.
            File.Delete(this.LocalFilePath);
        }

        // Copies the local computer database to device.
        public bool CopyFromWin32ToPda(string devicePath)
        {
            FileInfo fi = new FileInfo(LocalFilePath);
            long fileSize = fi.Length;

            OnBeforeCopy(fi.Length, BeforeCopyEventArgs.CopyDirection.FromWin32ToPda);

            int hfile = CeFileManager.CE_INVALID_HANDLE;

            try
            {
                CeFileManager.CeRapiInit();
                hfile = CeFileManager.CeCreateFile(devicePath,
                    CeFileManager.CE_GENERIC_WRITE, 0, 0, 2,
                        CeFileManager.CE_FILE_ATTRIBUTE_NORMAL, 0);

                if (hfile == CeFileManager.CE_INVALID_HANDLE)
                    throw new Iris.SyncProvider.SyncServices.IrisSyncException(IrisSyncState.CopyingDatabaseToPDA,
                        string.Format(Iris.SyncProvider.Properties.Resources.ErrorCreatingFileInDevice, CeFileManager.CeRapiGetError()));

                using (FileStream fs = new FileStream(LocalFilePath, FileMode.Open))
                {
                    byte[] buffer = new byte[400096];
                    int countRead;
                    bool cancel = false;
                    int totalBytesRead = 0;

                    while ((countRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        int bytesWritten;
                        // A failed or short write (e.g. full storage) stops the copy.
                        if (CeFileManager.CeWriteFile(hfile, buffer, countRead, out bytesWritten, 0) == 0 || bytesWritten != countRead)
                            throw new Iris.SyncProvider.SyncServices.IrisSyncException(IrisSyncState.CopyingDatabaseToPDA,
                                string.Format(Iris.SyncProvider.Properties.Resources.ErrorWritingFileInDevice, CeFileManager.CeRapiGetError()));
                        totalBytesRead += bytesWritten;
                        // Progress is based on the bytes the device reports written, not the bytes
                        // read locally.
                        OnProgress(ref cancel, (int)((totalBytesRead * 100L) / fileSize), IrisSyncState.CopyingDatabaseToPDA);
                        if (cancel)
                            return false;
                    }

                    fs.Close();
                    OnAfterCopy();
                    return true;
                }
            }
            finally
            {
                if (hfile != CeFileManager.CE_INVALID_HANDLE)
                    CeFileManager.CeCloseHandle(hfile);

                CeFileManager.CeRapiUninit();
            }
        }

        #region Disposing implementation

        // Disposing implementation

        public void Dispose()
        {
            Dispose(true);
        }

        bool _disposed = false;

        /// <summary>
        /// There are no resources to release. Disposing only suppresses finalization, and repeated
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                this._disposed = true;

                if (disposing)
                {
                    GC.SuppressFinalize(this);
               }
            }
        }

        ~DatabaseFileManager()
        {
            this.Dispose(false);
        }

        #endregion

        /// <summary>
        /// Finds for any connected mobile device if there's an Iris database in it
        /// </summary>
        /// <returns>Returns true if there's a database in the device</returns>
        public static bool FindDatabaseInMobile()
        {
            string fileName = "";
            return CeFileManager.FindFileInMobile("IrisPDA.sdf", ref fileName);
        }

        /// <summary>
        /// Finds for any connected mobile device if there's an Iris database in it
        /// </summary>
        /// <param name="databasePath">Path where the Iris database is located. Empty if not found</param>
        /// <returns>Returns true if there's a database in the device</returns>
        public static bool FindDatabaseInMobile(ref string databasePath)
        {
            return CeFileManager.FindFileInMobile("IrisPDA.sdf", ref databasePath);
        } 

        public static bool FindErrorlogInMobile(ref string errorlogPath)
        {
            return CeFileManager.FindFileInMobile("Errorlog.txt", ref errorlogPath);

        }

        public static bool FindMapCacheInMobile(ref string mapCachePath)
        {
            // An empty root searches without a program folder prefix and never creates folders.
            return FindMapCacheInMobile(string.Empty, ref mapCachePath, false);
        }

        public static bool FindMapCacheInMobile(string programroot, ref string mapCachePath, bool createFolder)
        {
            // d:\Program Files\IrisPDA\GMap.NET\TileDBv3\en\

            bool hasMapFolder = CeFileManager.FindFileInMobile(@"\GMap.NET\TileDBv3\en\Data.sdf", ref mapCachePath, programroot);

            if (hasMapFolder)
                return true;
            
            if (!createFolder)
                return false;

            // Each folder level is created before its child. Only the result for the last level
            // decides the return value, so existing parent folders do not stop it.
            CeFileManager.CreateDirectoryOnMobile(programroot + @"\GMap.NET");
            CeFileManager.CreateDirectoryOnMobile(programroot + @"\GMap.NET\TileDBv3");

            if (CeFileManager.CreateDirectoryOnMobile(programroot + @"\GMap.NET\TileDBv3\en"))
            {
                // This only sets the expected path. Data.sdf itself is not created here.
                mapCachePath = programroot + @"\GMap.NET\TileDBv3\en\Data.sdf";
                return true;
            }
            else
                return false;
        }

        public static bool FindTextPhrasesInMobile(ref string textPhrasesPath)
        {
            return CeFileManager.FindFileInMobile("TextPhrases.txt", ref textPhrasesPath);
        }

        /// <summary>
        /// These are compared by exact string equality in IsSameSyncVersion.
        /// </summary>
        public static string CurrentSyncVersion = "3.4.0";
        public static string CurrentPDADbVersion = "3.6.4";

        public enum DataFileMode
        {
            NotFound = 0,
            SQLCEWindows = 1,
            SQLCEFile = 2,
            SQLiteFile = 3,
            SQLiteAndroid = 4
        }

        /// <summary>
        /// Returns the device's path of TextPhrases devices file
        /// </summary>
        public static string TextPhrasesDeviceFileName
        {
            get
            {
                string appPath = string.Empty;
                if (FindAppPathInMobile(ref appPath))
                    return string.Format("{0}{1}{2}", appPath, Path.DirectorySeparatorChar, "TextPhrases.txt");
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns the local path of TextPhrases devices file
        /// </summary>
        public static string TextPhrasesLocalFileName
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                    + string.Format("{0}Evrinor{0}Iris3{0}TextPhrases.txt", Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Gets the Mobile application path based on mobile executable
        /// </summary>
        /// <returns> True if found, false if not
        /// </returns>
        public static bool FindAppPathInMobile(ref string appPath)
        {
            if (CeFileManager.FindFileInMobile("IrisPda.exe", ref appPath)) {
                // Strips the executable name so the result is the application folder.
                appPath = Path.GetDirectoryName(appPath);
                return true;
            }

            return false;
        }

        private static bool StringToBool(string value, bool defaultvalue)
        {
            if (value == null || value.Length == 0)
                return defaultvalue;

            // Only "1" is true. Any other non-empty value is false.
            return value == "1";
        }

        /// <summary>
        /// Checks the mobile application config file to see whether the application is still running
        /// </summary>
        /// <param name="uploadmode">Connection Mode</param>
        /// <param name="filepath">Application Config File</param>
        /// <returns>TRUE if the mobile application is connected</returns>
        public static bool  MobileAppIsRunning(UploadMode uploadmode, string filepath)
        {
            // Only Upload mode reads the config file. Every other mode reports the app as not
            // running.
            if (uploadmode != UploadMode.Upload)
                return false;

            ConfigFileManager config = new ConfigFileManager(uploadmode, filepath);
            config.LoadConfigFile(false);

            string val = string.Empty;
            // A missing or empty ApplicationClosedSafely counts as closed safely, so the app is
            // reported as not running. "0" reports it as running.
            if (!config.MobileSettings.TryGetValue("ApplicationClosedSafely", out val))
                return false;
            return (!StringToBool(val, true));
        } 

        public static bool MobileAppIsRunningWithRapi()
        {
            try
            {
                CeFileManager.CeRapiInit();
                // Window titles longer than the buffer capacity are cut off before the comparison.
                StringBuilder buffer = new StringBuilder(2048);

                string appTitleToFind = Iris.SyncProvider.Properties.Resources.MobileAppName;

                IntPtr hWnd = CeFileManager.CeGetWindow(IntPtr.Zero, CeFileManager.CeGetWindowCmd.GW_CHILD);

                while (hWnd != IntPtr.Zero)
                {                    
                    // Am I a Window?
                    if (CeFileManager.CeGetWindowText(hWnd, buffer, buffer.Capacity) > 0)
                    {
                        string windowText = buffer.ToString();

                        // This is a prefix match, so titles with extra text after the app name
                        // still match.
                        if (windowText.StartsWith(appTitleToFind))
                            return true;
                    }

                    // Go to next window
                    hWnd = CeFileManager.CeGetWindow(hWnd,CeFileManager.CeGetWindowCmd.GW_HWNDNEXT);
                }

                return false;
            }
            finally
            {
                CeFileManager.CeRapiUninit();
            }
        }

        public static SyncVersionResult IsSameSyncVersion(string serverVersion, System.Data.Common.DbConnection pdaConn)
        {
            // The versions are compared as exact strings. "3.4" and "3.4.0" do not match.
            if (DatabaseFileManager.CurrentSyncVersion != serverVersion)
            {
                return SyncVersionResult.SoftwareVerIncompatible;
            }

            using (System.Data.Common.DbCommand cmd =
                Iris.SyncProvider.SyncServices.SqlDbHelper.CreateCommand(pdaConn, @"SELECT SysValue FROM SysConfig_CF WHERE SysKey = 'PDADBVER'"))
            {
                object val = cmd.ExecuteScalar();

                // ExecuteScalar gives null when no row matches and DBNull when SysValue is null.
                // Both mean the device database is incompatible.
                if (val == DBNull.Value || val == null)
                    return SyncVersionResult.DeviceDatabaseIncompatible;

                
                if (val.ToString() == DatabaseFileManager.CurrentPDADbVersion)
                {
                    return SyncVersionResult.Ok;
                }
                else
                {
                    return SyncVersionResult.DeviceDatabaseIncompatible;
                }
            }
        }

        /// <summary>
        /// Shrinks the database
        /// </summary>
        /// <param name="databasePath">Path to Data-Desktop.sdf</param>
        public static void Shrink(DbPlatform platform,  string databasePath)
        {
            // Other platforms are left untouched.
            if (platform == DbPlatform.SqlServerCe)
            {
                // Max Database Size is in megabytes. It is raised so that databases larger than
                // the engine's default limit can still be opened for shrinking.
                using (SqlCeEngine sqlCE = new SqlCeEngine(string.Format("Data Source={0}; Max Database Size=4090", databasePath)))
                    sqlCE.Shrink();
            }
        }
    }
}
