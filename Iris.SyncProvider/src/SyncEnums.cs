namespace Iris.SyncProvider
{
    /// <summary>
    /// The step a sync or a copy is at; it travels with progress reports and sync exceptions.
    /// </summary>
    public enum IrisSyncState
    {
        Idle,
        Validating,
        CreateNewDatabase,
        CopyingDatabaseToWin32,
        SynchronizingCodeTables,
        SynchronizingInboxTables,
        CopyingDatabaseToPDA
    }

    /// <summary>
    /// Outcome of an install or a sync. PartiallyOk means that some rows could not be sent, while
    /// the rest of the run went through.
    /// </summary>
    public enum SyncResult
    {
        Ok,
        PartiallyOk,
        Cancelled,
        Failed
    }

    /// <summary>
    /// Install builds a new handheld database; Normal syncs an existing one.
    /// </summary>
    public enum SyncMode
    {
        Install,
        Normal
    }

    /// <summary>
    /// Where the handheld database is: on a Windows CE device over RAPI, as an .sdf file in a
    /// folder, or as a SQLite .db3 file in a folder for Android.
    /// </summary>
    public enum UploadMode
    {
        WinCeDevice,
        Upload,
        AndroidFolder
    }

    /// <summary>
    /// Whether plant photos are copied to the handheld.
    /// </summary>
    public enum ImageSyncMode
    {
        WithoutImages,
        WithImages
    }

    /// <summary>
    /// Database engine of the handheld database. SqlCe, SqlServerCe and WinMo are one value under
    /// the names the callers use.
    /// </summary>
    public enum DbPlatform
    {
        SqlCe,
        SqlServerCe = SqlCe,
        WinMo = SqlCe,
        SQLite
    }

    /// <summary>
    /// Result of comparing the sync versions of this software, the server and the handheld database.
    /// </summary>
    public enum SyncVersionResult
    {
        Ok,
        SoftwareVerIncompatible,
        DeviceDatabaseIncompatible
    }
}
