/*
 * Parses a block of "key: value" lines into a dictionary, then derives size, duration and an
 * average bit rate from it. The bit rate comes from NUMBER_OF_BYTES and DURATION when both parse
 * and the duration is positive. Failing that, it is read from a "title" value that mentions a
 * rate, and otherwise it stays null.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FFMetrics
{
    public class Metadata
    {
        /// <summary>
        /// Multiline makes each line a candidate. The key runs to the first colon and the value is
        /// the rest of the line.
        /// </summary>
        private static readonly Regex MetadataRegex = new Regex(@"^\s*([^:]+):([^\n]*)$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
        private static readonly Regex DurationTrimRegex = new Regex(@"^([\d.:]+)\.(\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex BitRateInTitleRegex = new Regex(@"\b(\d+)\s*([kMG])?(?:b|Bit)/s\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        protected Dictionary<string, string> Pairs { get; set; }

        public double? Size { get; private set; }

        public TimeSpan? Duration { get; private set; }

        public BitRate BitRate { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Metadata"/> class.
        /// </summary>
        public Metadata(string metadata)
        {
            Pairs = new Dictionary<string, string>();
            foreach (Match match in MetadataRegex.Matches(metadata))
            {
                string key = match.Groups[1].Value.Trim();
                string value = match.Groups[2].Value.Trim();
                // Both sides are trimmed, and a pair with an empty side is dropped.
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    // Keys are case-sensitive, and a key repeated in the input makes
                    // Dictionary.Add throw ArgumentException.
                    Pairs.Add(key, value);
                }
            }

            Size = GetSize();
            Duration = GetDuration();
            if (Size.HasValue && Duration.HasValue)
            {
                if (Duration.Value.TotalSeconds > 0)
                {
                    // Converts bytes to kilobits per second, rounded up: 1,000,000 bytes over 10 s
                    // gives 1000000/1000/10*8 = 800 kb/s.
                    BitRate = new BitRate()
                    {
                        Unit = "kb/s",
                        Value = (int)Math.Ceiling(Size.Value / 1000 / Duration.Value.TotalSeconds * 8),
                    };
                }
            }

            string title;
            if (BitRate == null && Pairs.TryGetValue("title", out title) && !string.IsNullOrEmpty(title))
            {
                Match m = BitRateInTitleRegex.Match(title);
                int value;
                if (m.Success && int.TryParse(m.Groups[1].Value, out value))
                {
                    // Unit is the matched prefix plus "b/s": "5 Mb/s" gives 5 "Mb/s", and "320
                    // Bit/s" has no prefix and gives 320 "b/s".
                    BitRate = new BitRate() { Unit = m.Groups[2].Value + "b/s", Value = value };
                }
            }
        }

        public double? GetSize()
        {
            string value;
            double v;
            if (Pairs.TryGetValue("NUMBER_OF_BYTES", out value) && !string.IsNullOrEmpty(value))
            {
                // Parses with the current culture.
                if (double.TryParse(value, out v))
                {
                    return v;
                }
            }

            return null;
        }

        public TimeSpan? GetDuration()
        {
            string value;
            if (Pairs.TryGetValue("DURATION", out value) && !string.IsNullOrEmpty(value))
            {
                // The greedy first group backtracks to the last dot, so group 2 holds only the
                // digits after it.
                Match match = DurationTrimRegex.Match(value);
                if (match.Success)
                {
                    // Keeps at most five fraction digits, e.g. "00:01:23.456789000" becomes
                    // "00:01:23.45678". TimeSpan.Parse accepts at most seven.
                    string fraction = match.Groups[2].Value;
                    return TimeSpan.Parse(match.Groups[1].Value + "." + fraction.Substring(0, Math.Min(5, fraction.Length)), System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            return null;
        }
    }
}
