namespace FFMetrics
{
    /// <summary>
    /// How a worker item ended.
    /// </summary>
    public enum BW_Status
    {
        OK,
        SKIPPED,
        CANCELLED,
        ERROR,
    }
}
