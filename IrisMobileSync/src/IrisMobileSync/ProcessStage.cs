namespace IrisMobileSync
{
    /// <summary>
    /// The stages of a map export, in their order; Failed ends it early.
    /// </summary>
    public enum ProcessStage
    {
        Loading,
        FileDownload,
        FileProcessingMonitor,
        FileTransfer,
        Failed,
        Completed
    }
}
