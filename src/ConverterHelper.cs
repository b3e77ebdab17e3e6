namespace FFMetrics
{
    public static class ConverterHelper
    {
        /// <summary>
        /// Text shown for a value that could not be found.
        /// </summary>
        public const string Unknown = "Unknown";
    }
}
