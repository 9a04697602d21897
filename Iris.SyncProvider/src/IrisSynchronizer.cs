/*
 * Runs one synchronization of a mobile Iris database against the server API, either by building a
 * fresh database (InstallDatabase) or by updating an existing one (Synchronize). Both paths check
 * the login and raise BeforeSynchronizing, then work on a temporary local copy held by
 * FileManager. An install creates the tables and runs an outbox install sync. A normal sync copies
 * the device or folder database into the local copy, checks its sync version and collection,
 * optionally checks pending baskets, and runs the outbox sync and then the inbox sync. Both then
 * post-process and shrink the local copy and copy it back to the device or file. The State
 * property tracks the current phase and is passed to progress handlers. An IrisSyncCancelled
 * thrown from progress reporting unwinds to the public entry points, which turn it into
 * SyncResult.Cancelled.
 */
using System;
using System.Text;
using System.Data.SqlServerCe;
using System.Data.Common;
using Corema.Data.Access;
using Iris.SyncProvider.Properties;
using Microsoft.Synchronization.Data;
using System.Data;
using System.IO;
using System.Threading;
using Corema.Data.Rules;
using FieldTools;
using Iris.SyncProvider.IrisAPIProvider;
using Iris.SyncProvider.SyncServices;

namespace Iris.SyncProvider
{    
    /// <summary>
    /// Each run overwrites the instance fields (_userName, result, _errordetails,
    /// _unhandledBaskets) and State, so they describe the most recent run on this instance.
    /// </summary>
    public class IrisSynchronizer : IDisposable
    {
        /// <summary>
        /// Set by both public entry points; SyncWithNewDatabase passes this field rather than its
        /// own userName parameter, and the two hold the same value because InstallDatabase sets it
        /// first.
        /// </summary>
        private string _userName;
        /// <summary>
        /// Owns the temporary local database file (LocalFilePath) that every step reads and writes;
        /// it is disposed together with this synchronizer.
        /// </summary>
        public DatabaseFileManager FileManager { get; set; }
        /// <summary>
        /// Phase marker read by progress handlers through ProgressEventArgs and recorded in
        /// IrisSyncException when a step fails.
        /// </summary>
        public IrisSyncState State { get; set; }              
                
        /// <summary>
        /// Written by the inbox sync in SyncExistingDatabase; InstallDatabase uses its own local
        /// variable of the same name instead.
        /// </summary>
        private SyncResult result;
        /// <summary>
        /// Filled by CheckInboxStatus with the local baskets not yet marked handled, then updated
        /// with the status the server reports for them.
        /// </summary>
        private CollectionBaskets _unhandledBaskets;

        /// <summary>
        /// Handlers may cancel through BeforeSynchronizing and Progress; AfterSynchronizing and
        /// ProcessFinished only receive information.
        /// </summary>
        public event Events.BeforeSyncDelegate BeforeSynchronizing;
        public event Events.ProgressDelegate<IrisSynchronizer> Progress;
        public event Events.AfterSyncDelegate AfterSynchronizing;
        public event Events.ProcessFinishedDelegate ProcessFinished;

        /// <summary>
        /// Reads a static member of InboxSync, so it reports the last inbox run in the process, not
        /// necessarily one run by this instance.
        /// </summary>
        public int RecordsUploaded { get { return InboxSync.LastRecordsUploaded; } }
        /// <summary>
        /// Synchronize clears this at its start but InstallDatabase does not, so after an install
        /// it can still hold text from an earlier run.
        /// </summary>
        public string ErrorDetails { get { return _errordetails; }}

        private string _errordetails = string.Empty;

        /// <summary>
        /// AndroidFolder maps to SQLite and every other upload mode maps to SQL Server CE.
        /// </summary>
        private static DbPlatform UploadMode2DbPlatform(UploadMode uploadmode) {
            return uploadmode == UploadMode.AndroidFolder ? DbPlatform.SQLite : DbPlatform.SqlCe;
        }



        #region Events

        /// <summary>
        /// With no subscriber, cancelled keeps the value the caller passed in; otherwise it takes
        /// the handler's Cancel flag.
        /// </summary>
        protected void OnBeforeSynchronizing(ref bool cancelled)
        {
            if (BeforeSynchronizing != null)
            {
                Events.BeforeSyncEventArgs args = new Events.BeforeSyncEventArgs();
                BeforeSynchronizing(this, args);
                cancelled = args.Cancel;
            }
        }

        /// <summary>
        /// Base overload that all other OnProgress overloads call; it reports the current State
        /// with each call and hands the handler's Cancel flag back through cancelled.
        /// </summary>
        protected internal void OnProgress(int processed, string message, ref bool cancelled)
        {
            if (Progress != null)
            {
                Events.ProgressEventArgs args = new Events.ProgressEventArgs { Processed = processed, State = State, Message = message };
                Progress(this, args);
                cancelled = args.Cancel;
            }
        }

        /// <summary>
        /// Passes a null message, so handlers must allow Message to be null.
        /// </summary>
        protected internal void OnProgress(int processed, ref bool cancelled)
        {
            OnProgress(processed, null, ref cancelled);
        }

        /// <summary>
        /// The cancel request is discarded here, so callers of this overload, such as
        /// syncAgent_SessionProgress, cannot be stopped by a Progress handler.
        /// </summary>
        protected internal void OnProgress(int processed)
        {
            bool thisisnotused = false;
            OnProgress(processed, ref thisisnotused);
        }

        /// <summary>
        /// The only overload that acts on cancellation: it throws IrisSyncCancelled, which
        /// InstallDatabase and Synchronize catch and turn into SyncResult.Cancelled, leaving
        /// whatever step was running unfinished.
        /// </summary>
        protected internal void OnProgress(int processed, string message)
        {
            bool cancelled = false;
            OnProgress(processed, message, ref cancelled);

            if (cancelled)
            {
                throw new SyncServices.IrisSyncCancelled(string.Empty);
            }
        }

        protected internal void OnAfterSynchronizing(SyncStatistics statistics)
        {
            if (AfterSynchronizing != null)
            {
                Events.AfterSyncEventArgs args = new Events.AfterSyncEventArgs();
                args.Statistics = statistics;
                AfterSynchronizing(this, args);
            }
        }

        /// <summary>
        /// Applied to each change set before it is written; when multi-language is off the tables
        /// pass through unchanged.
        /// </summary>
        protected internal void onChangesSelected(object sender, ApplyingChangesEventArgs e)
        {
            if (LangConfig.UseMultiLanguage)
            {
                for (int t = 0; t < e.Changes.Tables.Count; t++)
                {
                    StripSecondaryLanguage(e.Changes.Tables[t]);
                }
            }
        }

        /// <summary>
        /// Only three tables are handled, each mapped to its single name column; every other table
        /// is left as it is.
        /// </summary>
        protected internal void StripSecondaryLanguage(DataTable tbl)
        {
            if (tbl.TableName == "CodeList_CF")
            {
                StripSecondaryLanguage(tbl, "CodeName");
                return;
            }
            if (tbl.TableName == "CultPlace_CF")
            {
                StripSecondaryLanguage(tbl, "PlaceName");
                return;
            }
            if (tbl.TableName == "Garden_CF")
            {
                StripSecondaryLanguage(tbl, "GardenName");
            }
        }

        /// <summary>
        /// For each row whose value holds several languages, the value is replaced by its
        /// default-language text; the assignment is skipped when the two are already equal, so such
        /// rows are not written to.
        /// </summary>
        protected internal void StripSecondaryLanguage(DataTable tbl, string fieldname)
        {
            for (int r = 0; r < tbl.Rows.Count; r++)
            {
                DataRow row = tbl.Rows[r];
                object value = row[fieldname];
                if (LangHandler.LangContainsMultiple(value))
                {
                    object defaulttext = LangHandler.GetDefaultText(value);
                    if (!value.Equals(defaulttext))
                    {
                        row[fieldname] = defaulttext;
                    }
                }
            }
        }

        /// <summary>
        /// Update/update and client-delete/server-update conflicts are retried with a forced write,
        /// and error conflicts are skipped with Continue. For ClientUpdateServerDelete and any
        /// other type, e.Action keeps whatever value it already had.
        /// </summary>
        protected internal void OnApplyChangesFailed(object sender, ApplyChangeFailedEventArgs e)
        {
            switch (e.Conflict.ConflictType)
            {
                case ConflictType.ClientUpdateServerUpdate:
                    e.Action = ApplyAction.RetryWithForceWrite;
                    break;
                case ConflictType.ClientDeleteServerUpdate:
                    e.Action = ApplyAction.RetryWithForceWrite;
                    break;
                case ConflictType.ErrorsOccurred:
                    e.Action = ApplyAction.Continue;
                    break;
                case ConflictType.ClientUpdateServerDelete:
                    break;
            }
        }

        /// <summary>
        /// cancelledOrFailed is true for any result other than SyncResult.Ok.
        /// </summary>
        protected void OnProcessFinished(bool cancelledOrFailed)
        {
            if (ProcessFinished != null)
            {
                Events.ProcessFinishedEventArgs args = new Events.ProcessFinishedEventArgs();
                args.CancelledOrFailed = cancelledOrFailed;
                ProcessFinished(this, args);
            }
        }

        #endregion

        #region Constructors
        /// <summary>
        /// Creates its own DatabaseFileManager, which Dispose later releases.
        /// </summary>
        public IrisSynchronizer()
        {            
            FileManager = new DatabaseFileManager();
        }

        /// <summary>
        /// The supplied manager is also disposed by this synchronizer's Dispose.
        /// </summary>
        public IrisSynchronizer(DatabaseFileManager fileManager)
        {
            FileManager = fileManager;
        }
        #endregion

        #region Install
        /// <summary>
        /// Install order: login, BeforeSynchronizing, licence copy, image-sync config, temporary
        /// file, then SyncWithNewDatabase. Only IrisSyncCancelled is caught here; login, file and
        /// sync exceptions reach the caller.
        /// </summary>
        public SyncResult InstallDatabase(string userName, int collectionid, int lcid, ImageSyncMode imagesyncmode, UploadMode uploadmode, string filepath)
        {
            try
            {
                _userName = userName;

                DbPlatform platform = UploadMode2DbPlatform(uploadmode);

                State = IrisSyncState.Validating;
                // Login opens a test API connection and reports any exception as false, which
                // becomes UnauthorizedAccessException.
                if (!Login(_userName, collectionid))
                {
                    throw new UnauthorizedAccessException(Resources.InvalidUser);
                }

                bool cancelled = false;
                // State returns to Idle before BeforeSynchronizing, so handlers see Idle rather
                // than Validating.
                State = IrisSyncState.Idle;                
                OnBeforeSynchronizing(ref cancelled);

                if (cancelled)
                    return SyncResult.Cancelled;

                // The first argument is true here and false in Synchronize.
                LicenceFileManager.CheckAndCopyLicenceToPda(true, uploadmode, filepath); // copy licence to PDA only
                //do not copy to Windows                

                // The shrinkmode file can be incorrect.
                //This is only used for install if somethings wrong
                var cfm = new ConfigFileManager(uploadmode, filepath);
                // The config file is rewritten on the target only when its image-sync setting
                // differs from the requested one.
                cfm.LoadConfigFile(false);
                if (cfm.ImageSync != imagesyncmode)
                {
                    cfm.ImageSync = imagesyncmode;
                    cfm.CopyConfigFileToPda();

                }


                //Create temporary local files to install and sync in
                FileManager.CreateTemporaryDatabaseFile(platform);

                var result = SyncWithNewDatabase(userName, collectionid, lcid, imagesyncmode, platform, uploadmode, filepath);

                // Any result other than Ok reports cancelled-or-failed to ProcessFinished.
                OnProcessFinished(result != SyncResult.Ok);
                return result;
            }
            catch (IrisSyncCancelled)
            {
                _errordetails = "Synchronization cancelled";
                return SyncResult.Cancelled;
            }
        }







        #endregion

        #region Sync


        /// <summary>
        /// Sync order: login, running-app check for WinCE devices, BeforeSynchronizing, licence
        /// copy, temporary file, then SyncExistingDatabase. As with install, only IrisSyncCancelled
        /// is turned into a result.
        /// </summary>
        public SyncResult Synchronize(string userName, int collectionid, SyncMode syncmode, bool checkinboxstatus, UploadMode uploadmode, string filepath)
        {
            _userName = userName;
            _errordetails = string.Empty;

            try
            {
                DbPlatform platform = UploadMode2DbPlatform(uploadmode);

                // Install mode is rejected because a fresh database needs the creation steps that
                // only InstallDatabase runs.
                if (syncmode == SyncMode.Install)
                {
                    throw new InvalidOperationException("SyncMode.Install not supported. Run InstallDatabase instead");
                }

                State = IrisSyncState.Validating;
                if (!Login(_userName, collectionid))
                {
                    throw new UnauthorizedAccessException(Resources.InvalidUser);
                }

                // The running-app check applies only to WinCeDevice; folder uploads skip it.
                if (uploadmode == UploadMode.WinCeDevice && DatabaseFileManager.MobileAppIsRunning(UploadMode.WinCeDevice, "")) //No need to worry about anything when we are syncing to a file
                {                    
                    throw new IrisSyncException(State, Resources.IrisPDAIsRunning);
                }

                bool cancelled = false;
                State = IrisSyncState.Idle;

                OnBeforeSynchronizing(ref cancelled);

                if (cancelled)
                    return SyncResult.Cancelled;


                LicenceFileManager.CheckAndCopyLicenceToPda(false, uploadmode, filepath); // copy licence to PDA only
                //do not copy to Windows                                



                //Create temporary local files to sync in
                FileManager.CreateTemporaryDatabaseFile(platform);

                var result = SyncExistingDatabase(userName, collectionid, syncmode, checkinboxstatus, uploadmode, platform, filepath);

                // State is reset to Idle only when SyncExistingDatabase returns; an exception
                // leaves it at the phase that failed.
                State = IrisSyncState.Idle;
                OnProcessFinished(result != SyncResult.Ok);
                return result;
            }
            catch (IrisSyncCancelled)
            {
                _errordetails = "Synchronization cancelled";
                return SyncResult.Cancelled;
            }
        }

        /// <summary>
        /// Returns true when there are no pending baskets or the server reports all of them
        /// handled; otherwise it throws IrisInboxNotCommitedException. The server status is written
        /// to the local basket table before the throw, so baskets already handled stay recorded
        /// even when the sync stops.
        /// </summary>
        private bool CheckInboxStatus(DbConnection conn, InboxSync inbox)
        {
            //Are there pending baskets?
            _unhandledBaskets = SqlCollectionBasketHelper.GetUnhandledBaskets(conn);
            if (_unhandledBaskets.Count == 0)
                return true;

            //If we have pending baskets, check what is their status on server, and update local basket table
            inbox.GetBasketStatusFromServer(_unhandledBaskets);

            SqlCollectionBasketHelper.UpdateHandledBaskets(conn, _unhandledBaskets);

            if (_unhandledBaskets.HasUnhandledBaskets)
            {
                throw new IrisInboxNotCommitedException("Pending data in inbox");
            }

            return true;
        }






        /// <summary>
        /// Compares the collection id stored in the connected database with the requested one.
        /// </summary>
        public bool CheckIsSameCollecionId(System.Data.Common.DbConnection conn, int CollectionId)
        {
            return SqlSyncHelper.GetCurrentCollectionId(conn) == CollectionId;
        }

        /// <summary>
        /// Locates the database on the device and copies it to LocalFilePath. If the database is
        /// not found, it looks for the program folder only to choose which exception to throw, so
        /// both lookups failing and only the database missing each end in an exception. It returns
        /// false only when the copy fails, which SyncExistingDatabase reports as Cancelled.
        /// </summary>
        private bool CopyDBfromDeviceToWin32(ref string devicePath)
        {
            State = IrisSyncState.CopyingDatabaseToWin32;
            //Find Database in mobile: "\Program Files\IrisPda\IrisPda.sdf" or "\Application\IrisPda.sdf"
            if (!DatabaseFileManager.FindDatabaseInMobile(ref devicePath))
            {
                //Maybe the folder is "Application", so we can copy the database to Windows anyway
                if (!DatabaseFileManager.FindAppPathInMobile(ref devicePath))
                {
                    throw new IrisDeviceProgramFolderNotFoundException(
                           Resources.CannotFindMobileApplication);                    
                }

                throw new IrisDatabaseNotFoundException(
                           Resources.CannotFindMobileDatabase);                
            }

            //Copy sdf from PDA to windows, maybe it is locked. Try 5 times. We need to be sure that the file exists locally
            if (!FileManager.CopyFromPdaToWin32ToLocalFilePath(devicePath))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// On any version mismatch the connection is closed before returning false or throwing.
        /// DeviceDatabaseIncompatible gives InvalidDatabaseVersion, and every other non-Ok result
        /// gives InvalidSoftwareVersion.
        /// </summary>
        private bool CheckSyncVersion(DbConnection pdaConn, bool throwexception)
        {
            SyncVersionResult syncResult = IsDifferentSyncVersion(pdaConn);
            if (syncResult != SyncVersionResult.Ok)
            {
                pdaConn.Close();

                if (!throwexception)
                {
                    return false;
                }

                if (syncResult == SyncVersionResult.DeviceDatabaseIncompatible)
                {
                    throw new IrisSyncException(State, Resources.InvalidDatabaseVersion);
                }
                else
                {
                    throw new IrisSyncException(State, Resources.InvalidSoftwareVersion);
                }
            }

            return true;
        }

        /// <summary>
        /// Same lookup and copy as CopyDBfromDeviceToWin32, then opens the caller's SqlCeConnection
        /// on the local copy and checks its sync version. On success the connection is left open
        /// for the caller.
        /// </summary>
        private bool CopyDatabaseToWin32AndConnect(ref string devicePath, SqlCeConnection ceConnection)
        {
            State = IrisSyncState.CopyingDatabaseToWin32;
            //Find Database in mobile: "\Program Files\IrisPda\IrisPda.sdf" or "\Application\IrisPda.sdf"
            if (!DatabaseFileManager.FindDatabaseInMobile(ref devicePath))
            {
                //Maybe the folder is "Application", so we can copy the database to Windows anyway
                if (!DatabaseFileManager.FindAppPathInMobile(ref devicePath))
                {
                    throw new IrisDeviceProgramFolderNotFoundException(
                        Resources.CannotFindMobileApplication);
                }

                throw new IrisDatabaseNotFoundException(
                    Resources.CannotFindMobileDatabase);
            }

            //Copy sdf from PDA to windows, maybe it is locked. Try 5 times. We need to be sure that the file exists locally
            if (!FileManager.CopyFromPdaToWin32ToLocalFilePath(devicePath))
            {
                return false;
            }

            //Connect to local database First time opening the database wihtout the version can produce nasty errors !
            ceConnection.ConnectionString = string.Format("Data Source={0};Max Database Size=4090", FileManager.LocalFilePath);
            ceConnection.Open();


            SyncVersionResult syncResult = IsDifferentSyncVersion(ceConnection);
            if (syncResult != SyncVersionResult.Ok)
            {
                ceConnection.Close();

                if (syncResult == SyncVersionResult.DeviceDatabaseIncompatible)
                {
                    throw new IrisSyncException(State, Resources.InvalidDatabaseVersion);
                }
                else
                {
                    throw new IrisSyncException(State, Resources.InvalidSoftwareVersion);
                }
            }

            return true;
        }

        /// <summary>
        /// Works on the local copy at FileManager.LocalFilePath and copies it back to the device or
        /// file only after the inbox sync does not fail. Earlier returns and exceptions leave the
        /// original database untouched.
        /// </summary>
        private SyncResult SyncExistingDatabase(string userName, int collectionid, SyncMode syncmode, bool checkinboxstatus, UploadMode uploadMode, DbPlatform dbplatform, string filepath)
        {                        
            string devicePath = "";

            if (uploadMode == UploadMode.WinCeDevice)
            {
                if (!CopyDBfromDeviceToWin32(ref devicePath))
                    return SyncResult.Cancelled;
            }
            else
            {
                // For folder uploads the source file must already exist; it is copied over any
                // previous temporary file.
                if (!System.IO.File.Exists(filepath))
                    throw new IrisDatabaseNotFoundException(Resources.CannotFindMobileDatabase);

                System.IO.File.Copy(filepath, FileManager.LocalFilePath, true);
                System.Threading.Thread.Sleep(50);
            }

            // The connection type follows dbplatform, so the same path serves both SQLite and SQL
            // Server CE files.
            using (DbConnection ceConnection = SqlDbHelper.CreateDbConnection(dbplatform, FileManager.LocalFilePath))
            {
                ceConnection.Open();

                // Called with throwexception true, so a mismatch throws instead of returning
                // false.
                CheckSyncVersion(ceConnection, true);

                State = IrisSyncState.SynchronizingCodeTables;


                // Create a connection to the Mobile Services Portal Database using the Connection class.
                using (IrisAPIConnection serverConn = new IrisAPIConnection(userName, collectionid))
                {
                    //Prepare outbox and inbox classes
                    OutboxSync outbox = new OutboxSync(this, serverConn, FileManager.LocalFilePath);
                    // The platform is derived again from uploadMode, which yields the same value
                    // as dbplatform.
                    InboxSync inbox = new InboxSync(this, ceConnection, FileManager.LocalFilePath, collectionid, UploadMode2DbPlatform(uploadMode));

                    //Check that inbox has the same collection                                       
                    if (SqlSyncHelper.GetCurrentCollectionId(ceConnection) != collectionid)
                    {
                        throw new IrisInboxDifferentCollectionException(Resources.DifferentCollection);
                    }

                    //Check pending data in inbox
                    bool checkresult;
                    // When checkinboxstatus is false, pending baskets are not examined at all.
                    if (checkinboxstatus)
                    {
                        checkresult = CheckInboxStatus(ceConnection, inbox);
                        if (!checkresult) //User cancelled operation from a window where he can decide 
                        {
                            return SyncResult.Cancelled;
                        }
                    }
                    
                    //Start sync process
                    
                    if (outbox.Synchronize(syncmode, uploadMode, dbplatform) == SyncResult.Ok)
                    {
                        State = IrisSyncState.SynchronizingInboxTables;

                        result = inbox.Synchronize(syncmode, uploadMode, dbplatform);
                        // Any result other than Failed, including non-Ok values, still goes
                        // through post-processing and the copy back, with error details recorded
                        // afterwards.
                        if (result != SyncResult.Failed)
                        {
                            //Save last basket download
                            if (InboxSync.LastBasket != null)
                            {
                                CollectionBaskets cb = new CollectionBaskets();
                                cb.Add(InboxSync.LastBasket);
                                SqlCollectionBasketHelper.InsertBaskets(ceConnection, cb);
                            }

                            //Do things at the end of the sync process, to correct errors in data
                            SqlSyncHelper.DatabasePostProcessing(ceConnection);

                            //Copy sdf from Windows to PDA
                            State = IrisSyncState.CopyingDatabaseToPDA;

                            //Shrink database
                            DatabaseFileManager.Shrink(dbplatform, FileManager.LocalFilePath);                            

                            // The connection is closed before the file is copied back to the
                            // device or folder.
                            ceConnection.Close();

                            if (uploadMode == UploadMode.WinCeDevice)
                            {
                                // A failed copy to the device returns Failed even though the inbox
                                // result may have been Ok.
                                checkresult = FileManager.CopyFromWin32ToPda(devicePath);
                                // The device keeps its old database when the copy does not end.
                                if (!checkresult)
                                    return SyncResult.Failed;
                            }
                            else
                            {
                                System.IO.File.Copy(FileManager.LocalFilePath, filepath, true);
                            }

                            if (result != SyncResult.Ok)
                            {
                                _errordetails = inbox.SyncErrorDetails;
                            }

                            return result;
                        }

                        // Reached only when the inbox returned Failed; the local copy is not
                        // copied back, so the target keeps its previous database.
                        _errordetails = inbox.SyncErrorDetails;
                        return result;
                    }
                    else
                    {
                        //Sync outbox error
                        return SyncResult.Failed;
                    }
                }
            }


        }

        /// <summary>
        /// Compares the SyncVersion from the application's configuration with the one stored in the
        /// connected database and returns the comparison result, where Ok means they match.
        /// </summary>
        private static SyncVersionResult IsDifferentSyncVersion(DbConnection pdaConn)
        {


            using (DbConfigAccess dbconfig = new DbConfigAccess(DbConfig.DbSettings))
            {
                return DatabaseFileManager.IsSameSyncVersion(dbconfig.SyncVersion, pdaConn);                
            }
        }



        /// <summary>
        /// Builds the database in the temporary file, then pushes outbox data in Install mode,
        /// post-processes, shrinks and copies the file to the target. An outbox failure returns
        /// Failed before anything is copied.
        /// </summary>
        private SyncResult SyncWithNewDatabase(string userName, int collectionid, int lcid, ImageSyncMode imagesyncmode, DbPlatform platform, UploadMode uploadmode, string filepath)
        {
            State = IrisSyncState.CreateNewDatabase;

            RecreateDeviceDatabase(_userName, collectionid, lcid, imagesyncmode, platform);

            // Create a connection to the Portal Database using the Connection class.
            using (IrisAPIConnection serverConn = new IrisAPIConnection(userName, collectionid))
            {
                //Prepare outbox class
                OutboxSync outbox = new OutboxSync(this, serverConn, FileManager.LocalFilePath);

                State = IrisSyncState.SynchronizingCodeTables;

                //Start sync process
                if (outbox.Synchronize(SyncMode.Install, uploadmode, platform) == SyncResult.Ok)
                {
                    // A separate connection is opened only for post-processing, because
                    // RecreateDeviceDatabase and the outbox work on the file through their own
                    // objects.
                    using (DbConnection ceConnection = SqlDbHelper.CreateDbConnection(platform, FileManager.LocalFilePath))
                    {
                        ceConnection.Open();

                        //Do things at the end of the sync process, to correct errors in data
                        SqlSyncHelper.DatabasePostProcessing(ceConnection);

                        ceConnection.Close();
                    }

                    //Copy sdf from Windows to PDA
                    State = IrisSyncState.CopyingDatabaseToPDA;

                    //Shrink database
                    DatabaseFileManager.Shrink(platform, FileManager.LocalFilePath);

                    string devicePath = "";

                    if (uploadmode == UploadMode.WinCeDevice)
                    {
                        bool checkresult;
                        // On a new install the program folder is located instead of an existing
                        // database, and the fixed file name IrisPda.sdf is appended.
                        if (DatabaseFileManager.FindAppPathInMobile(ref devicePath))
                        {
                            checkresult = FileManager.CopyFromWin32ToPda(devicePath + "\\IrisPda.sdf");
                        }
                        else
                        {
                            throw new IrisSyncException(State,
                                Resources.CannotFindMobileApplication                                
                                );
                        }
                        if (checkresult)
                            return SyncResult.Ok;
                        return SyncResult.Failed;
                    }

                    // For folder uploads the built file overwrites the target path.
                    System.IO.File.Copy(FileManager.LocalFilePath, filepath, true);
                    return SyncResult.Ok;



                }
                else
                {
                    //Sync outbox error
                    return SyncResult.Failed;
                }

            }


        }


        /// <summary>
        /// Builds the database in this order: database with the given lcid, tables, code tables,
        /// data copy, and finally the sync version. Parent lets the creator report back through
        /// this synchronizer.
        /// </summary>
        public void RecreateDeviceDatabase(string userName, int collectionid, int lcid, ImageSyncMode imagesyncmode, DbPlatform platform)
        {
            //Create inbox tables into DB

            using (DeviceInboxCreator inboxcreator = new DeviceInboxCreator(
                FileManager.LocalFilePath,userName,collectionid, platform))
            {
                inboxcreator.Parent = this;
                
                inboxcreator.CreateDatabase(lcid);                

                inboxcreator.CreateTables(platform);
                inboxcreator.CreateCodeTables(platform);
                inboxcreator.CopyAllDataToInboxTables(imagesyncmode);
                inboxcreator.UpdateSyncVersion();             
            }
        }

        /// <summary>
        /// Builds an empty SQL Server CE schema (lcid 0, no data) in a new temporary file and
        /// returns the creator's column comparison, writing its details into _result.
        /// </summary>
        public int CompareDatabaseColumns(string userName, int collectionid, StringBuilder _result)
        {
            FileManager.CreateTemporaryDatabaseFile(DbPlatform.SqlCe);
            using (DeviceInboxCreator inboxcreator = new DeviceInboxCreator(FileManager.LocalFilePath, userName, collectionid, DbPlatform.SqlCe))
            {
                inboxcreator.Parent = this;
                inboxcreator.CreateDatabase(0);
                inboxcreator.CreateTables(DbPlatform.SqlCe);
                inboxcreator.CreateCodeTables(DbPlatform.SqlCe);
                //We do not need to copy data for this
                return inboxcreator.CompareDataColumns(_result);
            }
        }
        #endregion
      
        
        
        #region Events

        //Handle inserted, updated and déleted rows progress and other info
        internal void syncAgent_SessionProgress(object sender, Microsoft.Synchronization.SessionProgressEventArgs e)
        {
            // Uses the overload that ignores cancel requests, so session progress only reports the
            // percentage.
            OnProgress( e.PercentCompleted);
        }

        #endregion

        
        /// <summary>
        /// Success means only that an API connection could be opened; every exception, whatever its
        /// cause, becomes false and its details are lost.
        /// </summary>
        private static bool Login(string userName, int collectionid)
        {
            try
            {
                using (var conn = new IrisAPIConnection(userName, collectionid))
                {
                    conn.Open();
                    return true;
                }
            }
            catch (Exception)
            {               
                return false;
            }
        }

        private bool _disposed = false;

        /// <summary>
        /// FileManager is disposed on both the explicit and the finalizer path; _disposed makes
        /// repeated calls do nothing, and the finalizer is suppressed only on the explicit path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (FileManager != null)
                {
                    FileManager.Dispose();
                }

                _disposed = true;

                if (disposing)
                    System.GC.SuppressFinalize(this);

            }
                                    
        }
        
        public void Dispose()
        {
            Dispose(true);
        }
        /// <summary>
        /// Releases FileManager when the caller never called Dispose.
        /// </summary>
        ~IrisSynchronizer()
        {
            Dispose(false);
        }
    }
}
