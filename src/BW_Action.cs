namespace FFMetrics
{
    /// <summary>
    /// What a worker report is about.
    /// </summary>
    public enum BW_Action
    {
        FILE_STARTED,
        FILE_FINISHED,
        FILE_CANCELLED,
        FILE_ERROR,
        FRAME,
    }
}
