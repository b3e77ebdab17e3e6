using System;
using System.Collections.Generic;

namespace FFMetrics
{
    public enum VideoStreamFormatToStringMode
    {
        FIELD_TYPE,
        COLOR_SPACE_FULL,
        COLOR_RANGE,
    }

    public enum VideoStreamToStringMode
    {
        SHORT,
    }

    public class ColorRange
    {
        /// <summary>
        /// ffmpeg's name of the range ("tv", "pc"), as the setrange filter takes it; null for none.
        /// </summary>
        public string Value { get; }
        public string Name { get; }

        public ColorRange(string value, string name)
        {
            Value = value;
            Name = name;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The pixel format item of ffmpeg's video stream line, e.g. "yuv420p(tv, bt709, progressive)"
    /// or "yuv420p10le(tv, bt2020nc/bt2020/smpte2084)".
    /// </summary>
    public class VideoStreamFormat
    {
        public string PixelFormat { get; }
        public ColorRange ColorRange { get; } = FF.ColorRangeDefault;
        /// <summary>
        /// Color space as ffmpeg prints it: one name, or space/primaries/transfer.
        /// </summary>
        public string ColorSpace { get; }
        /// <summary>
        /// "progressive", "top first", "bottom first", ... or null when not printed.
        /// </summary>
        public string FieldOrder { get; }
        /// <summary>
        /// idet result: true progressive, false interlaced, null undecided or not run.
        /// </summary>
        public bool? ProgressiveIDET { get; set; }

        private readonly string Text;

        public VideoStreamFormat(string format)
        {
            Text = format.Trim();
            int i = Text.IndexOf('(');
            PixelFormat = i < 0 ? Text : Text.Substring(0, i).Trim();
            if (i < 0 || !Text.EndsWith(")"))
            {
                return;
            }
            foreach (string item in Helpers.Split2(Text.Substring(i + 1, Text.Length - i - 2), ','))
            {
                if (item == "tv" || item == "pc")
                {
                    ColorRange = new ColorRange(item, item.ToUpperInvariant());
                }
                else if (item == "progressive" || item.Contains(" first"))
                {
                    FieldOrder = item;
                }
                else if (item != "unknown" && item.Length > 0)
                {
                    ColorSpace = item;
                }
            }
        }

        public override string ToString()
        {
            return Text;
        }

        public string ToString(VideoStreamFormatToStringMode mode)
        {
            switch (mode)
            {
            case VideoStreamFormatToStringMode.FIELD_TYPE:
                bool? progressive = ProgressiveIDET ?? (FieldOrder == null ? (bool?)null : FieldOrder == "progressive");
                return progressive == null ? "" : progressive.Value ? "p" : "i";
            case VideoStreamFormatToStringMode.COLOR_SPACE_FULL:
                return ColorSpace ?? "";
            case VideoStreamFormatToStringMode.COLOR_RANGE:
                return ColorRange.Value == null ? "" : ColorRange.Name;
            }
            return "";
        }
    }

    /// <summary>
    /// Frame counts of one idet detection line.
    /// </summary>
    public class FrameTypeDetection
    {
        private int Progressive;
        private int Interlaced;

        public void Set(string type, int count)
        {
            if (string.Equals(type, "Progressive", StringComparison.OrdinalIgnoreCase))
            {
                Progressive += count;
            }
            else if (string.Equals(type, "TFF", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "BFF", StringComparison.OrdinalIgnoreCase))
            {
                Interlaced += count;
            }
        }

        /// <summary>
        /// The larger of the progressive and interlaced counts decides; null on a tie (e.g. only
        /// undetermined frames).
        /// </summary>
        public bool? IsProgressive()
        {
            return Progressive == Interlaced ? (bool?)null : Progressive > Interlaced;
        }
    }
}
