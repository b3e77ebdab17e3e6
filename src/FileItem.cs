using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace FFMetrics
{
    /// <summary>
    /// One video file of the list (or the reference), with one MetricData, one cell text and one
    /// set of frame statistics per metric, in the order of the metrics list.
    /// </summary>
    public class FileItem : Bindable
    {
        public string FS { get; private set; }
        public string FN { get { return Path.GetFileName(FS); } }
        public bool IsExists { get { return !string.IsNullOrEmpty(FS) && File.Exists(FS); } }
        public bool IsExistsAndEnabled { get { return IsExists && IsEnabled; } }
        /// <summary>
        /// Ready for a calculation: exists, enabled and its media info is loaded.
        /// </summary>
        public bool IsReady { get { return IsExistsAndEnabled && MediaInfo != null && MediaInfo.IsFilled; } }

        public bool IsEnabled
        {
            get { return Get<bool>(); }
            set { Set(value); OnPropertyChanged("IsReady"); }
        }

        public MediaInfo MediaInfo
        {
            get { return Get<MediaInfo>(); }
            set { Set(value); OnPropertyChanged("MediaInfoShort"); OnPropertyChanged("IsReady"); }
        }

        /// <summary>
        /// The short media info text of the first video stream, or the probe's message when it failed.
        /// </summary>
        public string MediaInfoShort
        {
            get { return MediaInfo == null ? null : MediaInfo.Video0 != null ? MediaInfo.Video0.ToString(VideoStreamToStringMode.SHORT) : MediaInfo.Message; }
        }

        public byte[] Thumbnail { get { return Get<byte[]>(); } set { Set(value); } }

        public List<MetricData> Data { get; private set; }
        public List<MetricValues> MValues { get; private set; }
        /// <summary>
        /// The text shown in each metric's cell: the value, a progress note or an error.
        /// </summary>
        public ObservableCollection<string> Values { get; private set; }
        public ObservableCollection<string> Elapsed { get; private set; }

        public FileItem(string fs, bool isEnabled, int metricsCount)
        {
            FS = fs;
            IsEnabled = isEnabled;
            Data = new List<MetricData>();
            MValues = new List<MetricValues>();
            Values = new ObservableCollection<string>();
            Elapsed = new ObservableCollection<string>();
            for (int i = 0; i < metricsCount; i++)
            {
                Data.Add(new MetricData());
                MValues.Add(new MetricValues());
                Values.Add(null);
                Elapsed.Add(null);
            }
        }

        public string ValueGet(int metricIndex)
        {
            return Values[metricIndex];
        }
    }

    /// <summary>
    /// Statistics of one metric's frame values for one file. ResultsSave reads them by name.
    /// </summary>
    public class MetricValues
    {
        public double? MeanA { get; private set; }
        public double? MeanH { get; private set; }
        public double? Min { get; private set; }
        public double? Max { get; private set; }
        public double? StdDevP { get; private set; }

        public void Clear()
        {
            MeanA = MeanH = Min = Max = StdDevP = null;
        }

        /// <summary>
        /// The harmonic mean is left empty when a value is zero or negative.
        /// </summary>
        public void Calc(IEnumerable<double> values)
        {
            Clear();
            List<double> list = values.ToList();
            if (list.Count == 0)
            {
                return;
            }
            MeanA = list.Average();
            Min = list.Min();
            Max = list.Max();
            double mean = MeanA.Value;
            StdDevP = Math.Sqrt(list.Sum(v => (v - mean) * (v - mean)) / list.Count);
            if (list.All(v => v > 0))
            {
                MeanH = list.Count / list.Sum(v => 1 / v);
            }
        }
    }
}
