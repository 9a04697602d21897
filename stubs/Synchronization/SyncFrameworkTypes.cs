// Stand-in for the Microsoft Sync Framework: the event-argument and result types that the sync
// provider raises and handles. The provider's own code does the synchronization.
using System;
using System.Data;

namespace Microsoft.Synchronization
{
    public class SessionProgressEventArgs : EventArgs
    {
        public SessionProgressEventArgs(int percentCompleted)
        {
            PercentCompleted = percentCompleted;
        }

        public int PercentCompleted { get; private set; }
    }
}

namespace Microsoft.Synchronization.Data
{
    public class SyncStatistics
    {
        public int TotalChangesDownloaded { get; set; }
        public int DownloadChangesApplied { get; set; }
        public int DownloadChangesFailed { get; set; }
    }

    public class ApplyingChangesEventArgs : EventArgs
    {
        public ApplyingChangesEventArgs(DataSet changes)
        {
            Changes = changes;
        }

        public DataSet Changes { get; private set; }
    }

    /// <summary>
    /// The library's ConflictType also has ClientInsertServerInsert and Unknown, which this stub
    /// leaves out.
    /// </summary>
    public enum ConflictType
    {
        ClientUpdateServerUpdate,
        ClientDeleteServerUpdate,
        ClientUpdateServerDelete,
        ErrorsOccurred
    }

    /// <summary>
    /// The library's ApplyAction also has RetryApplyingRow, which this stub leaves out.
    /// </summary>
    public enum ApplyAction
    {
        Continue,
        RetryWithForceWrite
    }

    public class SyncConflict
    {
        public SyncConflict(ConflictType conflictType)
        {
            ConflictType = conflictType;
        }

        public ConflictType ConflictType { get; private set; }
    }

    public class ApplyChangeFailedEventArgs : EventArgs
    {
        public ApplyChangeFailedEventArgs(SyncConflict conflict, ApplyAction action)
        {
            Conflict = conflict;
            Action = action;
        }

        public SyncConflict Conflict { get; private set; }
        public ApplyAction Action { get; set; }
    }
}
