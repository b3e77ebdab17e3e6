namespace FFMetrics
{
    /// <summary>
    /// Represents a file based queue item.
    /// </summary>
    public class BW_QueueItem
    {
        /// <summary>
        /// Gets or sets the type of the queue item.
        /// </summary>
        public BW_Queue_ItemType Type { get; set; }
        /// <summary>
        /// Gets or sets the file.
        /// </summary>
        public FileItem File { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="BW_QueueItem"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="file">The file.</param>
        public BW_QueueItem(BW_Queue_ItemType type, FileItem file) { Type = type; File = file; }
    }

}
