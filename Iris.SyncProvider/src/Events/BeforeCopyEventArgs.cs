using System;

namespace Iris.SyncProvider.Events
{
    /// <summary>
    /// Arguments for the BeforeCopy event: the size of the file and the way it is copied.
    /// </summary>
    public class BeforeCopyEventArgs : EventArgs
    {
        public enum CopyDirection
        {
            FromPdaToWin32,
            FromWin32ToPda
        }

        public int FileSize { get; set; }

        public CopyDirection Direction { get; set; }
    }
}
