using System;

namespace Iris.SyncProvider.Events
{
    /// <summary>
    /// Arguments for the progress events; a handler sets Cancel to ask the running step to stop.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Percentage processed.
        /// </summary>
        public int Processed { get; set; }

        public IrisSyncState State { get; set; }

        public string Message { get; set; }

        public bool Cancel { get; set; }
    }
}
