/*
 * Builds typed views of stream description lines. Each constructor splits the line on commas and
 * takes the first item as the encoder. It then searches the remaining items with the Items.cs
 * parsers for resolution, frame rates, sample rate and bit rate. When a line has no "kb/s" item,
 * the bit rate falls back to the one Metadata derived, if Metadata was given. The ToString methods
 * join the parsed values into short comma-separated labels, and SubtitleStream prints an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace FFMetrics
{
    public class BaseStream
    {
        public string Id;
        public string Info;

        public FFMetrics.Metadata Metadata;

        protected static readonly Regex StreamBitRateRegex = new Regex(@"\b(\d+)\s+(kb/s)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        public BaseStream(string info, FFMetrics.Metadata metadata)
        {
            Info = info;
            Metadata = metadata;
        }
    }

    public class VideoStream : BaseStream
    {
        public string Encoder { get; set; }
        public VideoStreamFormat Format { get; set; }
        public PInt Resolution { get; set; }
        public UDouble FPS { get; set; }
        public UDouble TBR { get; set; }
        public BitRate BitRate { get; set; }

        private static readonly Regex VideoStreamResolutionRegex = new Regex(@"\b(\d+)x(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex VideoStreamFPSRegex = new Regex(@"\b([\d.]+)\s+(fps)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex VideoStreamTBRRegex = new Regex(@"\b([\d.]+)\s+(tbr)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        public VideoStream(string info, FFMetrics.Metadata metadata) : base(info, metadata)
        {
            // The split must give at least two items, because index 0 is read as the encoder and
            // index 1 as the format.
            List<string> items = Helpers.Split2(info, ',');
            Encoder = items[0];
            Format = new VideoStreamFormat(items[1]);
            // Removing the encoder keeps its text out of the searches, while the format item stays
            // searchable.
            items.RemoveAt(0);
            Resolution = PInt.Find(items, VideoStreamResolutionRegex);
            FPS = UDouble.Find(items, VideoStreamFPSRegex);
            // The tbr value is stored with unit "fps" instead of the matched "tbr".
            TBR = UDouble.Find(items, VideoStreamTBRRegex, "fps");
            BitRate = FFMetrics.BitRate.Find(items);
            // With no Metadata, a stream without its own kb/s item keeps BitRate null.
            if (BitRate == null && Metadata != null)
            {
                BitRate = Metadata.BitRate;
            }
        }

        /// <summary>
        /// Null mode gives e.g. "1920x1080-25" plus the field-type suffix, then the format text.
        /// SHORT gives the height and field type, then color space, color range and bit rate. Any
        /// other mode returns an empty string.
        /// </summary>
        public string ToString(VideoStreamToStringMode? mode = null)
        {
            var a = new List<string>();
            var s = new StringBuilder(15);
            if (!mode.HasValue)
            {
                if (Resolution != null)
                {
                    s.Append(Resolution.ToString('x'));
                }

                double frameRate = GetFrameRate();
                if (frameRate > 0)
                {
                    // The dash is written only after a resolution, so a rate alone prints as "25".
                    if (s.Length > 0)
                    {
                        s.Append('-');
                    }
                    s.Append(frameRate.ToString(CultureInfo.InvariantCulture));
                }
                // The field-type suffix is appended only when resolution or rate produced text.
                if (s.Length > 0)
                {
                    s.Append(Format.ToString(VideoStreamFormatToStringMode.FIELD_TYPE));
                    a.Add(s.ToString());
                }

                if (Format != null)
                {
                    string r = Format.ToString();
                    if (!string.IsNullOrEmpty(r))
                    {
                        a.Add(r);
                    }
                }
            }
            else if (mode == VideoStreamToStringMode.SHORT)
            {
                if (Resolution != null)
                {
                    s.Append(Resolution.Y.ToString(CultureInfo.InvariantCulture));
                }
                s.Append(Format.ToString(VideoStreamFormatToStringMode.FIELD_TYPE));
                if (s.Length > 0)
                {
                    a.Add(s.ToString());
                }

                if (Format != null)
                {
                    string r = Format.ToString(VideoStreamFormatToStringMode.COLOR_SPACE_FULL);
                    if (!string.IsNullOrEmpty(r))
                    {
                        a.Add(r);
                    }

                    r = Format.ToString(VideoStreamFormatToStringMode.COLOR_RANGE);
                    if (!string.IsNullOrEmpty(r))
                    {
                        a.Add(r);
                    }
                }

                if (BitRate != null)
                {
                    a.Add(BitRate.ToString(' '));
                }
            }

            return string.Join(", ", a);
        }

        /// <summary>
        /// TBR wins whenever it is non-zero, so FPS 29.97 with TBR 30 returns 30. When both are
        /// missing the result is 0, which ToString treats as no rate.
        /// </summary>
        public double GetFrameRate()
        {
            var a = FPS == null ? 0 : FPS.ToDouble();
            var b = TBR == null ? 0 : TBR.ToDouble();
            return b != 0 ? b : a;
        }
    }

    public class AudioStream : BaseStream
    {
        public string Encoder { get; set; }
        public string Channels { get; set; }
        public BitRate BitRate { get; set; }
        public UInt Frequency { get; set; }

        private static readonly Regex AudioStreamFrequencyRegex = new Regex(@"\b(\d+)\s+(Hz)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        public AudioStream(string info, FFMetrics.Metadata metadata) : base(info, metadata)
        {
            //Audio: ac3, 48000 Hz, 5.1(side), fltp, 448 kb/s
            //Audio: aac (LC), 44100 Hz, stereo, fltp, 320 kb/s
            //Audio: aac (LC), 48000 Hz, 5.1, fltp, 696 kb/s
            List<string> items = Helpers.Split(info, ',');
            Encoder = items[0];
            items.RemoveAt(0);
            Frequency = UInt.Find(items, AudioStreamFrequencyRegex);
            // After the encoder is removed, index 1 is the third original item, e.g. "stereo" in
            // the second sample line; fewer than two remaining items leave Channels null.
            Channels = items.Count > 1 ? (items[1].Trim()) : null;
            BitRate = FFMetrics.BitRate.Find(items);
            if (BitRate == null && Metadata != null)
            {
                BitRate = Metadata.BitRate;
            }
        }

        /// <summary>
        /// Order is encoder, channels, bit rate, frequency, skipping nulls; the second sample ends
        /// "stereo, 320 kb/s, 44100 Hz".
        /// </summary>
        public override string ToString()
        {
            var a = new List<string>();
            if (Encoder != null)
            {
                a.Add(Encoder);
            }
            if (Channels != null)
            {
                a.Add(Channels);
            }
            if (BitRate != null)
            {
                a.Add(BitRate.ToString(' '));
            }
            if (Frequency != null)
            {
                a.Add(Frequency.ToString(' '));
            }

            return string.Join(", ", a);
        }

    }

    public class SubtitleStream : BaseStream
    {
        public SubtitleStream(string info, FFMetrics.Metadata metadata) : base(info, metadata)
        {
        }

        public override string ToString()
        {
            return "";
        }

    }
}
