using System;

namespace Iris.SyncProvider.Events
{
    /// <summary>
    /// Arguments for the AfterCopy event, raised once the whole file is copied.
    /// </summary>
    public class AfterCopyEventArgs : EventArgs
    {
    }
}
