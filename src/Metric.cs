using OxyPlot;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace FFMetrics
{
    /// <summary>
    /// One metric run by ffmpeg: builds its command line from FF.MetricTemplate, parses its output
    /// and reads the results back from MetricData.
    /// </summary>
    public abstract class Metric : Bindable
    {
        /// <summary>
        /// The filter graph of PSNR and SSIM: distorted [0:v] as main and the reference [1:v] as
        /// ref, each through its per-file pieces, into {{filter}}.
        /// </summary>
        protected const string DefaultLAVFI = "[0:v]{{main-trim}},{{main-settb}},{{main-setpts}},{{main-scale}},{{main-setrange}},{{main-format}}[main];[1:v]{{ref-trim}},{{ref-settb}},{{ref-setpts}},{{ref-setrange}},{{ref-format}}[ref];[main][ref]{{filter}}";

        private static readonly Regex PairRegex = new Regex(@"(\w+):\s*([^\s(]+)", RegexOptions.Compiled);

        public string Name { get; private set; }
        public bool IsEnabled { get { return Get<bool>(); } set { Set(value); } }
        public bool IsAvailable { get { return Get<bool>(); } set { Set(value); } }
        public bool IsRelativePath { get; set; }
        public int ProgressWeight { get; set; }

        protected MetricParams Params { get; private set; }
        protected string Filter { get { return Params.Filter; } }
        protected string LAVFI { get { return Params.LAVFI; } }
        public string FrameNoKey { get { return Params.FrameNoKey; } }
        public virtual string ValueKey { get { return Params.ValueKey; } }
        public virtual MetricOptions MetricOptions { get { return new MetricOptions(); } }

        protected Metric(string name, MetricParams metricParams)
        {
            Name = name;
            Params = metricParams;
            ProgressWeight = 1;
        }

        /// <summary>
        /// User values win where set; userParams may be null.
        /// </summary>
        protected static MetricParams ParamsBuild(MetricParams userParams, MetricParams defaultParams)
        {
            if (userParams == null)
            {
                return defaultParams;
            }

            return new MetricParams()
            {
                Filter = userParams.Filter ?? defaultParams.Filter,
                LAVFI = userParams.LAVFI ?? defaultParams.LAVFI,
                ValueKey = userParams.ValueKey ?? defaultParams.ValueKey,
                FrameNoKey = userParams.FrameNoKey ?? defaultParams.FrameNoKey,
                FrameValueKey = userParams.FrameValueKey ?? defaultParams.FrameValueKey,
                FrameMinValue = userParams.FrameMinValue ?? defaultParams.FrameMinValue,
                FrameMaxValue = userParams.FrameMaxValue ?? defaultParams.FrameMaxValue,
                FrameFirstIndex = userParams.FrameFirstIndex ?? defaultParams.FrameFirstIndex,
                Models = userParams.Models != null && userParams.Models.Count > 0 ? userParams.Models : defaultParams.Models,
                BuiltInModels = userParams.BuiltInModels ?? defaultParams.BuiltInModels,
            };
        }

        /// <summary>
        /// Fills FF.MetricTemplate. Its duration counts frames: seconds times the reference frame
        /// rate, or the largest count when the whole clip is measured.
        /// </summary>
        public string ArgsGet(FileItem mainFile, FileItem refFile, string logFS, string scalingMethod, int skip, int duration)
        {
            double refFrameRate = FrameRateGet(refFile);
            var p = new Dictionary<string, string>
            {
                { "main-framerate", FrameRateGet(mainFile).ToString(CultureInfo.InvariantCulture) },
                { "main-src", CommandLine.EscapeArgument(mainFile.FS, "main-src") },
                { "ref-framerate", refFrameRate.ToString(CultureInfo.InvariantCulture) },
                { "ref-src", CommandLine.EscapeArgument(refFile.FS, "ref-src") },
                { "duration", (duration > 0 ? (long)Math.Ceiling(duration * refFrameRate) : int.MaxValue).ToString(CultureInfo.InvariantCulture) },
                { "lavfi", CommandLine.EscapeArgument(LavfiParamsGet(mainFile, refFile, logFS, scalingMethod, skip, duration), "lavfi") },
            };
            Log.Write(LogLevel.DEBUG, "Metric.ArgsGet: " + Name);

            return Helpers.Subst(FF.MetricTemplate, p, SubstType.CMD);
        }

        private static double FrameRateGet(FileItem file)
        {
            return file.MediaInfo?.Video0?.GetFrameRate() ?? 0;
        }

        public virtual string LavfiParamsGet(FileItem mainFile, FileItem refFile, string logFS, string scalingMethod = null, int skip = 0, int duration = 0)
        {
            var confParams = LavfiFileParamsGet(mainFile, refFile, scalingMethod, skip, duration);

            var filter = Helpers.Subst(LAVFI, new Dictionary<string, string> { { "filter", Filter } }, SubstType.NONE);

            return Helpers.Subst(filter, confParams, SubstType.LAVFI);
        }

        /// <summary>
        /// The per-file pieces of the filter graph, by placeholder name.
        /// </summary>
        protected Dictionary<string, string> LavfiFileParamsGet(FileItem mainFile, FileItem refFile, string scalingMethod, int skip, int duration)
        {
            return new Dictionary<string, string>
            {
                { "ref-trim", LavfiFileOptionGetTrim(refFile, skip, duration) },
                { "ref-settb", LavfiFileOptionGetSettb(refFile) },
                { "ref-setpts", LavfiFileOptionGetSetpts(refFile) },
                { "ref-setrange", LavfiFileOptionGetSetrange(refFile) },
                { "ref-format", LavfiFileOptionGetFormat(refFile) },

                { "main-trim", LavfiFileOptionGetTrim(mainFile, skip, duration) },
                { "main-settb", LavfiFileOptionGetSettb(mainFile) },
                { "main-setpts", LavfiFileOptionGetSetpts(mainFile) },
                { "main-scale", LavfiFileOptionGetScale(mainFile, refFile, scalingMethod) },
                { "main-setrange", LavfiFileOptionGetSetrange(mainFile) },
                { "main-format", LavfiFileOptionGetFormat(mainFile) },

                // Deprecated
                { "ref", LavfiFileOptionsGet(refFile, null, null, skip, duration) },
                // Deprecated
                { "main", LavfiFileOptionsGet(mainFile, refFile, scalingMethod, skip, duration) },
            };
        }

        // Each piece is "null" (the pass-through filter) where nothing is to be done.
        protected string LavfiFileOptionGetTrim(FileItem file, int skip, int duration)
        {
            var a = new List<string>();
            if (skip > 0)
            {
                a.Add("start=" + skip.ToString(CultureInfo.InvariantCulture));
            }
            if (duration > 0)
            {
                a.Add("duration=" + duration.ToString(CultureInfo.InvariantCulture));
            }

            return a.Count > 0 ? "trim=" + string.Join(":", a) : "null";
        }

        protected string LavfiFileOptionGetSettb(FileItem file)
        {
            return "settb=AVTB";
        }

        protected string LavfiFileOptionGetSetpts(FileItem file)
        {
            return "setpts=PTS-STARTPTS";
        }

        /// <summary>
        /// The color range the stream line gives (tv/pc), so that both inputs keep theirs.
        /// </summary>
        protected string LavfiFileOptionGetSetrange(FileItem file)
        {
            string range = file?.MediaInfo?.Video0?.Format?.ColorRange?.Value;

            return string.IsNullOrEmpty(range) ? "null" : "setrange=" + range;
        }

        protected string LavfiFileOptionGetFormat(FileItem file)
        {
            return "null";
        }

        /// <summary>
        /// Scales main to the reference size when the two differ.
        /// </summary>
        protected string LavfiFileOptionGetScale(FileItem mainFile, FileItem refFile, string scalingMethod)
        {
            PInt main = mainFile?.MediaInfo?.Video0?.Resolution;
            PInt r = refFile?.MediaInfo?.Video0?.Resolution;
            if (main == null || r == null || (main.X == r.X && main.Y == r.Y))
            {
                return "null";
            }

            return "scale=" + r.X + ":" + r.Y + (string.IsNullOrEmpty(scalingMethod) ? "" : ":flags=" + scalingMethod);
        }

        /// <summary>
        /// The whole per-file chain, for templates with {{main}} and {{ref}}; refFile is null for
        /// the reference itself.
        /// </summary>
        protected string LavfiFileOptionsGet(FileItem file, FileItem refFile, string scalingMethod, int skip, int duration)
        {
            var a = new List<string> { LavfiFileOptionGetTrim(file, skip, duration), LavfiFileOptionGetSettb(file), LavfiFileOptionGetSetpts(file) };
            if (refFile != null)
            {
                a.Add(LavfiFileOptionGetScale(file, refFile, scalingMethod));
            }
            a.Add(LavfiFileOptionGetSetrange(file));
            a.Add(LavfiFileOptionGetFormat(file));

            return string.Join(",", a);
        }

        /// <summary>
        /// "-": the stats go to stdout, and there is no log file.
        /// </summary>
        public virtual string TempFileGetFS(string fs)
        {
            return "-";
        }

        /// <summary>
        /// Keeps every line but ffmpeg's progress lines; progress comes from the frames on stdout.
        /// </summary>
        public virtual int? StdErrLineProcess(MetricData data, string line = null)
        {
            if (!string.IsNullOrEmpty(line) && !line.StartsWith("frame="))
            {
                data.StdErrLastLineSet(line);
            }

            return null;
        }

        /// <summary>
        /// A stats line "n:1 key:value ..."; null for any other line.
        /// </summary>
        public virtual DataDictionary FrameItemParse(MetricData data, string line)
        {
            DataDictionary pairs = PairsParse(line);

            return pairs.ContainsKey(FrameNoKey) ? pairs : null;
        }

        public virtual List<DataDictionary> FrameItemsParse(MetricData data)
        {
            // The frames were collected from stdout while ffmpeg ran.
            return null;
        }

        /// <summary>
        /// The summary "[Parsed_psnr_0 @ ...] PSNR y:... average:..." from stderr.
        /// </summary>
        public virtual DataDictionary ItemParse(MetricData data)
        {
            string line = data.FileMetricLineGet();
            if (line == null || !line.StartsWith("[Parsed") || line.IndexOf(']') < 0)
            {
                return null;
            }

            DataDictionary pairs = PairsParse(line.Substring(line.IndexOf(']') + 1));

            return pairs.Count > 0 ? pairs : null;
        }

        private static DataDictionary PairsParse(string line)
        {
            var pairs = new DataDictionary();
            foreach (Match m in PairRegex.Matches(line))
            {
                string s = m.Groups[2].Value;
                if (s.Equals("inf", StringComparison.OrdinalIgnoreCase))
                {
                    pairs[m.Groups[1].Value] = double.PositiveInfinity;
                }
                else if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    pairs[m.Groups[1].Value] = value;
                }
            }

            return pairs;
        }

        public double? DataValueGet(MetricData data)
        {
            return ValueKey == null ? null : data.ItemGet(ValueKey);
        }

        public int? DataFrameMaxGet(MetricData data)
        {
            return data.FramesItems.Count > 0 ? data.FramesItems.Count - 1 : (int?)null;
        }

        public double? DataFrameItemValueGet(MetricData data, int frame)
        {
            return data.FrameItemGet(frame, Params.FrameValueKey, Params.FrameMinValue ?? 0, Params.FrameMaxValue ?? 0);
        }

        /// <summary>
        /// Stores one frame and returns its 0-based index, or null without a frame number.
        /// </summary>
        public int? DataFrameItemsSet(MetricData data, DataDictionary pairs)
        {
            if (!pairs.ContainsKey(FrameNoKey) || pairs[FrameNoKey] == null)
            {
                return null;
            }

            int frame = Convert.ToInt32(pairs[FrameNoKey]) - (Params.FrameFirstIndex ?? 0);
            data.FrameItemsSet(frame, pairs);

            return frame;
        }

        public void DataFramesItemsSet(MetricData data, List<DataDictionary> items)
        {
            foreach (DataDictionary pairs in items)
            {
                DataFrameItemsSet(data, pairs);
            }
        }

        /// <summary>
        /// X is the 0-based frame, Y its value; frames with no entry are left out.
        /// </summary>
        public List<DataPoint> DataFrameItemsGet(MetricData data)
        {
            var ret = new List<DataPoint>();
            for (int i = 0; i < data.FramesItems.Count; i++)
            {
                double? value = DataFrameItemValueGet(data, i);
                if (value != null)
                {
                    ret.Add(new DataPoint(i, value.Value));
                }
            }

            return ret;
        }

        /// <summary>
        /// The count lowest frames, lowest first.
        /// </summary>
        public List<LowestArrayPair> DataFrameItemsGetBadFrames(MetricData data, int count)
        {
            return DataFrameItemsGet(data).OrderBy(p => p.Y).ThenBy(p => p.X).Take(count)
                .Select(p => new LowestArrayPair((int)p.X, p.Y)).ToList();
        }
    }
}
