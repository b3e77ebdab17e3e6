/*
 * Holds the results of one metric run: whole-file values in Items, per-frame values in FramesItems
 * indexed by frame number, collected standard-error lines and a log path. Prepare starts a run by
 * setting the log path, deleting any file already there, clearing results and creating the log
 * directory. ItemsSet marks the data as filled by stamping DT, Clear unmarks it, and Cleanup
 * deletes the log.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FFMetrics
{

    public class MetricData : Bindable
    {
        public DataDictionary Items;
        public List<DataDictionary> FramesItems;
        public object JSON;


        private List<string> StdErrLines { get; set; }
        public string LogFS { get; private set; }
        public int LineNo { get; set; }
        public DateTime? DT { get; private set; }

        public MetricDataOptions DataOptions { get { return Get<MetricDataOptions>(); } private set { Set(value); } }
        public bool IsFilled { get { return DT.HasValue; } }
        /// <summary>
        /// Empty and "-" mean no log file, so nothing on disk is checked for them.
        /// </summary>
        public bool IsLogExists { get { return !string.IsNullOrEmpty(LogFS) && LogFS != "-" && File.Exists(LogFS); } }

        public MetricData()
        {
            Items = new DataDictionary();
            FramesItems = new List<DataDictionary>();
            StdErrLines = new List<string>();
        }

        /// <summary>
        /// Keeps StdErrLines and LogFS; only results, options and DT are reset.
        /// </summary>
        public void Clear()
        {
            DT = null;
            DataOptions = null;

            Items.Clear();
            FramesItems.Clear();
        }

        public void Prepare(string logFS)
        {
            // LogFS is set before LogDelete, so the file removed is one left at the new path, not
            // at the previous one.
            LogFS = logFS;
            LineNo = 0;
            JSON = null;
            StdErrLines.Clear();
            LogDelete();

            Clear();

            if (!string.IsNullOrEmpty(LogFS) && LogFS != "-")
            {
                string dir = Path.GetDirectoryName(LogFS);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
        }

        public string StdErrLastLineGet()
        {
            if (StdErrLines.Count <= 0)
            {
                return null;
            }

            return StdErrLines[StdErrLines.Count - 1];
        }

        public string FileMetricLineGet()
        {
            if (StdErrLines.Count == 0)
            {
                return null;
            }

            // Looks back through at most the last 19 lines for one starting "[Parsed", and falls
            // back to the last line.
            for (int i = 1; i < 20 && i <= StdErrLines.Count; i++)
            {
                string line = StdErrLines[StdErrLines.Count - i];
                if (line.StartsWith("[Parsed"))
                {
                    return line;
                }
            }

            return StdErrLastLineGet();
        }

        public void StdErrLastLineSet(string line)
        {
            // Empty lines are never stored, which lets StdErrGet use an empty accumulator to
            // detect the first line.
            if (!string.IsNullOrEmpty(line))
            {
                StdErrLines.Add(line);
            }
        }

        public List<string> StdErrLinesGet()
        {
            // Returns the live list, so changes made by the caller show in later calls.
            return StdErrLines;
        }

        public string StdErrGet()
        {
            string s = "";
            foreach (string v in StdErrLines)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    s += "\n";
                }
                s += v;
            }
            return s;
        }

        public void Cleanup()
        {
            LogDelete();
        }

        private void LogDelete()
        {
            if (IsLogExists)
            {
                File.Delete(LogFS);
            }
        }

        public double? ItemGet(string key)
        {
            return Items.ContainsKey(key) && Items[key] != null ? (double)Items[key] : (double?)null;
        }

        public void ItemsSet(DataDictionary pairs, MetricDataOptions dataOptions)
        {
            Items = pairs;
            DataOptions = dataOptions;
            DT = DateTime.Now;
        }

        public double? FrameItemGet(int frame, string key, double min, double max)
        {
            double? value = null;
            DataDictionary pairs = FrameItemsGet(frame);
            if (pairs != null)
            {
                double? ret = null;
                if (pairs.ContainsKey(key) && pairs[key] != null)
                {
                    ret = Convert.ToDouble(pairs[key]);
                }
                // A missing or null value maps to min, and an infinite value of either sign maps
                // to max. A frame past the list, or a null slot, returns null.
                if (!ret.HasValue)
                {
                    value = min;
                }
                else if (double.IsInfinity(ret.Value))
                {
                    value = max;
                }
                else
                {
                    value = ret;
                }
            }

            return value;
        }

        public DataDictionary FrameItemsGet(int frame)
        {
            if (frame >= FramesItems.Count)
            {
                return null;
            }

            return FramesItems[frame];
        }

        public void FrameItemsSet(int? frame, DataDictionary pairs)
        {
            if (!frame.HasValue)
            {
                return;
            }

            // Pads with null slots up to the target index: with 2 entries and frame 4, slots 2 to
            // 4 are added, then slot 4 is set.
            for (int i = FramesItems.Count; i <= frame.Value; i++)
            {
                FramesItems.Insert(i, null);
            }

            FramesItems[frame.Value] = pairs;
        }
    }
}
