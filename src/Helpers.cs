using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace FFMetrics
{
    /// <summary>
    /// How Helpers.Subst inserts values: NONE and CMD as they are (CMD values come escaped by
    /// CommandLine.EscapeArgument), LAVFI for a filter graph.
    /// </summary>
    public enum SubstType
    {
        NONE,
        CMD,
        LAVFI,
    }

    public static class Helpers
    {
        private static readonly Regex PlaceholderRegex = new Regex(@"'\{\{([\w-]+)\}\}'|\{\{([\w-]+)\}\}", RegexOptions.Compiled);
        /// <summary>
        /// A filter option "name=value" after the filter's "=" or an option ":"; the value may
        /// hold quoted parts and "=" (model=version=...).
        /// </summary>
        private static readonly Regex LavfiOptionRegex = new Regex(@"([:=])([A-Za-z_][\w-]*=(?:'[^']*'|[^:'\[\],;])*)", RegexOptions.Compiled);

        /// <summary>
        /// Replaces {{name}} placeholders; names missing from vars stay as they are. With LAVFI an
        /// option with a null or empty value drops out of the filter, and a value in quotes
        /// ('{{name}}') is escaped for the filter graph.
        /// </summary>
        public static string Subst(string template, Dictionary<string, string> vars, SubstType type)
        {
            if (type == SubstType.LAVFI)
            {
                template = LavfiOptionRegex.Replace(template, m =>
                {
                    foreach (Match p in PlaceholderRegex.Matches(m.Groups[2].Value))
                    {
                        vars.TryGetValue(p.Groups[1].Value + p.Groups[2].Value, out string value);
                        if (string.IsNullOrEmpty(value))
                        {
                            // \0 marks a dropped first option, so its following ":" goes too.
                            return m.Groups[1].Value == "=" ? "=\0" : "";
                        }
                    }
                    return m.Value;
                }).Replace("=\0:", "=").Replace("\0", "");
            }
            return PlaceholderRegex.Replace(template, m =>
            {
                bool quoted = m.Groups[1].Success;
                if (!vars.TryGetValue(quoted ? m.Groups[1].Value : m.Groups[2].Value, out string value))
                {
                    return m.Value;
                }
                return quoted ? "'" + (type == SubstType.LAVFI ? LavfiQuote(value) : value) + "'" : value;
            });
        }

        /// <summary>
        /// Escapes a value that sits in quotes in a filter graph. The graph parser removes the
        /// quotes and the option parser then reads backslash escapes, so \ ' : are escaped for
        /// that second pass and each ' closes and reopens the quotes.
        /// </summary>
        private static string LavfiQuote(string value)
        {
            return (value ?? "").Replace(@"\", @"\\").Replace(":", @"\:").Replace("'", @"\'\''");
        }

        /// <summary>
        /// "key: value, key: value" to a dictionary with upper-case keys. Each pair is split at its
        /// first keyValueSeparator; keys and values are trimmed.
        /// </summary>
        public static Dictionary<string, string> ParseLine(string line, char pairSeparator, char keyValueSeparator)
        {
            var pairs = new Dictionary<string, string>();
            foreach (string pair in line.Split(pairSeparator))
            {
                int i = pair.IndexOf(keyValueSeparator);
                if (i > 0)
                {
                    pairs[pair.Substring(0, i).Trim().ToUpperInvariant()] = pair.Substring(i + 1).Trim();
                }
            }
            return pairs;
        }

        /// <summary>
        /// Culture-invariant parse; allowNegative false rejects values below zero.
        /// </summary>
        public static bool TryParseDouble(string s, out double value, bool allowNegative = true)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && (allowNegative || value >= 0);
        }

        public static List<string> Split(string s, char separator)
        {
            return new List<string>(s.Split(separator));
        }

        /// <summary>
        /// Splits at separators outside (), [] and {}, and trims the items:
        /// "h264 (High), yuv420p(tv, bt709), 320x240" gives 3 items.
        /// </summary>
        public static List<string> Split2(string s, char separator)
        {
            var items = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '(' || c == '[' || c == '{')
                {
                    depth++;
                }
                else if ((c == ')' || c == ']' || c == '}') && depth > 0)
                {
                    depth--;
                }
                else if (c == separator && depth == 0)
                {
                    items.Add(s.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            items.Add(s.Substring(start).Trim());
            return items;
        }

        /// <summary>
        /// The directory with a trailing separator.
        /// </summary>
        public static string NormalizeDirSpec(string dir)
        {
            if (string.IsNullOrEmpty(dir) || dir.EndsWith("\\") || dir.EndsWith("/"))
            {
                return dir;
            }
            return dir + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// A property read by reflection; default for a null object or a missing property.
        /// </summary>
        public static T GetPropertyValue<T>(object obj, string propertyName)
        {
            PropertyInfo property = obj?.GetType().GetProperty(propertyName);
            return property == null ? default(T) : (T)property.GetValue(obj);
        }

        /// <summary>
        /// The nearest ancestor of type T in the visual tree (the logical tree for content
        /// elements such as Run), or null.
        /// </summary>
        public static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null && !(current is T))
            {
                current = current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                    : LogicalTreeHelper.GetParent(current);
            }
            return current as T;
        }
    }

    public static class CommandLine
    {
        /// <summary>
        /// Quotes a value as one command-line argument. Windows: backslashes before a quote and at
        /// the end are doubled and quotes escaped. Mono elsewhere splits the line as a shell does
        /// in double quotes, so there every \ and " is escaped. name is the placeholder's name.
        /// </summary>
        public static string EscapeArgument(string value, string name)
        {
            value = value ?? "";
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            }
            var s = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                s.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                s.Append(c);
                backslashes = 0;
            }
            return s.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
