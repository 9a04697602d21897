using System;

namespace Iris.SyncProvider.Events
{
    /// <summary>
    /// Argmentos para evento ProcessFinished
    /// </summary>
    public class ProcessFinishedEventArgs : EventArgs
    {
        /// <summary>
        /// True caso o processo tenha sido cancelado ou tenha 
        /// ocorrido falha na execução de seu último módulo 
        /// </summary>
        public bool CancelledOrFailed { get; set; }
    }
}
