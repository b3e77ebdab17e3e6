namespace FFMetrics
{
    /// <summary>
    /// A bad frame: its 0-based index and value.
    /// </summary>
    public class LowestArrayPair
    {
        public int Frame { get; private set; }
        public double Value { get; private set; }

        public LowestArrayPair(int frame, double value)
        {
            Frame = frame;
            Value = value;
        }
    }
}
