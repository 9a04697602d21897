/*
 * Event handler signatures for a sync run and for file copies; each pairs a sender with the
 * event's own arguments class.
 */
namespace Iris.SyncProvider.Events
{
    public delegate void BeforeSyncDelegate(object sender, BeforeSyncEventArgs e);
    /// <summary>
    /// Generic, so the handler receives its sender already typed.
    /// </summary>
    public delegate void ProgressDelegate<T>(T sender, ProgressEventArgs e);
    public delegate void AfterSyncDelegate(object sender, AfterSyncEventArgs e);
    public delegate void ProcessFinishedDelegate(object sender, ProcessFinishedEventArgs e);
    public delegate void BeforeCopyDelegate(object sender, BeforeCopyEventArgs e);
    public delegate void AfterCopyDelegate(object sender, AfterCopyEventArgs e);
}
