/*
 * Turns pieces of stream text into small value objects: a pair of integers, an integer with a
 * unit, or a double with a unit. Each value comes from capture groups 1 and 2 of a regex that the
 * caller supplies. Every type has a single-string Find that returns null unless the match succeeds
 * and the number parses. It also has a list Find that returns the first item yielding a value, or
 * null for an empty or unmatched list. BitRate fixes the regex to a "N kb/s" pattern.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FFMetrics
{
    public class PInt
    {
        public int X { get; set; }
        public int Y { get; set; }

        /// <summary>
        /// Group 1 becomes X and group 2 becomes Y. A regex with fewer than two groups yields empty
        /// group text, which fails TryParse and returns null.
        /// </summary>
        public static PInt Find(string item, Regex regex)
        {
            Match m = regex.Match(item);
            int x, y;
            if (m.Success && int.TryParse(m.Groups[1].Value, out x) && int.TryParse(m.Groups[2].Value, out y))
            {
                return new PInt() { X = x, Y = y };
            }

            return null;
        }

        /// <summary>
        /// Scans in list order and stops at the first item that both matches and parses; with
        /// VideoStream's resolution regex, ["yuv420p", "1920x1080"] returns X=1920, Y=1080.
        /// </summary>
        public static PInt Find(List<String> items, Regex regex)
        {
            foreach (string item in items)
            {
                PInt pInt = Find(item, regex);
                if (pInt != null)
                {
                    return pInt;
                }
            }

            return null;
        }

        /// <summary>
        /// XOR gives equal values equal hashes; (3,5) and (5,3) share a hash but are not Equal.
        /// </summary>
        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            PInt other = obj as PInt;
            return other != null && X == other.X && Y == other.Y;
        }

        /// <summary>
        /// VideoStream passes 'x' to print "1920x1080"; invariant culture keeps the digits free of
        /// local formatting.
        /// </summary>
        public String ToString(char separator = ' ')
        {
            return X.ToString(CultureInfo.InvariantCulture) + separator + Y.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class UInt
    {
        public int Value { get; set; }
        public string Unit { get; set; }

        public static UInt Find(string item, Regex regex)
        {
            Match m = regex.Match(item);
            int value;
            if (m.Success && int.TryParse(m.Groups[1].Value, out value))
            {
                // Unit is the group 2 text with its case as matched, so "KB/s" under an
                // ignore-case regex stays "KB/s".
                return new UInt() { Value = value, Unit = m.Groups[2].Value };
            }

            return null;
        }

        public static UInt Find(List<String> items, Regex regex)
        {
            foreach (string item in items)
            {
                UInt pInt = Find(item, regex);
                if (pInt != null)
                {
                    return pInt;
                }
            }

            return null;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode() ^ Unit.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            UInt other = obj as UInt;
            return other != null && Value == other.Value && Unit == other.Unit;
        }

        public virtual String ToString(char separator = ' ')
        {
            return Value.ToString(CultureInfo.InvariantCulture) + separator + Unit;
        }
    }

    public class UDouble
    {
        public double Value { get; set; }
        public string Unit { get; set; }

        /// <summary>
        /// A non-null unit replaces group 2, so a one-group regex still works; VideoStream uses
        /// this to store "25 tbr" as 25 "fps".
        /// </summary>
        public static UDouble Find(string item, Regex regex, string unit = null)
        {
            Match m = regex.Match(item);
            double value;
            if (m.Success && Helpers.TryParseDouble(m.Groups[1].Value, out value, false))
            {
                return new UDouble() { Value = value, Unit = unit ?? m.Groups[2].Value };
            }

            return null;
        }

        public static UDouble Find(List<String> items, Regex regex, string unit = null)
        {
            foreach (string item in items)
            {
                UDouble pInt = Find(item, regex, unit);
                if (pInt != null)
                {
                    return pInt;
                }
            }

            return null;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode() ^ Unit.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            UDouble other = obj as UDouble;
            return other != null && Value == other.Value && Unit == other.Unit;
        }

        public override String ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture) + " " + Unit;
        }

        public double ToDouble()
        {
            return Value;
        }
    }


    public class BitRate : UInt
    {
        protected static readonly Regex BitRateRegex = new Regex(@"\b(\d+)\s+(kb/s)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Copies the UInt result into a new BitRate because the base Find builds a plain UInt;
        /// "448 kb/s" gives Value 448, Unit "kb/s".
        /// </summary>
        public static BitRate Find(List<String> items)
        {
            UInt bitRate = Find(items, BitRateRegex);
            if (bitRate != null)
            {
                return new BitRate() { Value = bitRate.Value, Unit = bitRate.Unit };
            }

            return null;
        }
    }
}
