using System;
using Microsoft.Synchronization.Data;

namespace Iris.SyncProvider.Events
{
    /// <summary>
    /// Argumentos para o evento AfterSync
    /// </summary>
    public class AfterSyncEventArgs : EventArgs
    {
        /// <summary>
        /// Sync Framework statistics for the finished sync, as set by the code that raises the
        /// event.
        /// </summary>
        public SyncStatistics Statistics { get; set; }
    }
}
