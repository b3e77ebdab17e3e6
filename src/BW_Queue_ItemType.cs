namespace FFMetrics
{
    /// <summary>
    /// The kinds of work the view model's media-info worker does for one file.
    /// </summary>
    public enum BW_Queue_ItemType
    {
        MEDIAINFO,
        THUMBNAIL,
    }
}
