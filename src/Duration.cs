/*
 * Pairs an integer duration value with a text name; both stay settable after construction.
 */
namespace FFMetrics
{
    /// <summary>
    /// Represents a duration class.
    /// </summary>
    public class Duration
    {
        public string Name { get; set; }
        public int Value { get; set; }

        #region << Constructors >>
        /// <summary>
        /// Arguments come value first, then name, the reverse of the property order.
        /// </summary>
        public Duration(int value, string name) { Name = name; Value = value;  }
        #endregion << Constructors >>
    }
}
