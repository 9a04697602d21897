using System;

namespace Iris.SyncProvider.Events
{
    /// <summary>
    /// Arguments for the BeforeSynchronizing event; a handler sets Cancel to stop the run.
    /// </summary>
    public class BeforeSyncEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }
}
