using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;

namespace FFMetrics
{
    /// <summary>
    /// The plot of one metric: one line series per file, the frame on X and the value on Y. Png
    /// holds the last rendering; the plots window shows it.
    /// </summary>
    public class MyPlotModel : PlotModel, INotifyPropertyChanged
    {
        public const int PngWidth = 800;
        public const int PngHeight = 400;

        private static List<SerieStyle> plotStyles;

        /// <summary>
        /// One style per file series, from the config; the defaults when it gives none.
        /// </summary>
        public static List<SerieStyle> PlotStyles
        {
            get
            {
                return plotStyles ?? (plotStyles = new List<SerieStyle>()
                {
                    new SerieStyle("#1F77B4"), new SerieStyle("#FF7F0E"), new SerieStyle("#2CA02C"), new SerieStyle("#D62728"), new SerieStyle("#9467BD"),
                    new SerieStyle("#8C564B"), new SerieStyle("#E377C2"), new SerieStyle("#7F7F7F"), new SerieStyle("#BCBD22"), new SerieStyle("#17BECF"),
                });
            }
            set { plotStyles = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public LinearAxis AxisX { get; private set; }
        public byte[] Png { get; private set; }

        public MyPlotModel(string title)
        {
            Title = title;
            AxisX = new LinearAxis() { Position = AxisPosition.Bottom, Title = "Frame", Minimum = 0 };
            Axes.Add(AxisX);
            Axes.Add(new LinearAxis() { Position = AxisPosition.Left, Title = title });
            Legends.Add(new Legend() { LegendPosition = LegendPosition.BottomRight });
        }

        /// <summary>
        /// The file's series, created with the style at styleIndex when missing.
        /// </summary>
        public LineSeries SerieGet(FileItem file, int styleIndex)
        {
            lock (SyncRoot)
            {
                foreach (Series serie in Series)
                {
                    if (serie.Tag == file)
                    {
                        return (LineSeries)serie;
                    }
                }
                SerieStyle style = styleIndex < PlotStyles.Count && PlotStyles[styleIndex] != null ? PlotStyles[styleIndex] : new SerieStyle(null);
                var line = new LineSeries() { Tag = file, Title = file.FN, StrokeThickness = style.Thickness };
                if (!string.IsNullOrEmpty(style.Color))
                {
                    line.Color = OxyColor.Parse(style.Color);
                }
                Series.Add(line);
                return line;
            }
        }

        public void SerieRemove(FileItem file)
        {
            lock (SyncRoot)
            {
                for (int i = Series.Count - 1; i >= 0; i--)
                {
                    if (Series[i].Tag == file)
                    {
                        Series.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// The largest frame number of all series, or null when there is no point.
        /// </summary>
        public double? PointsMaxXGet()
        {
            double? max = null;
            lock (SyncRoot)
            {
                foreach (Series serie in Series)
                {
                    foreach (DataPoint point in ((LineSeries)serie).Points)
                    {
                        if (max == null || point.X > max)
                        {
                            max = point.X;
                        }
                    }
                }
            }
            return max;
        }

        public void Redraw()
        {
            using (var stream = new MemoryStream())
            {
                lock (SyncRoot)
                {
                    new OxyPlot.SkiaSharp.PngExporter() { Width = PngWidth, Height = PngHeight }.Export(this, stream);
                }
                Png = stream.ToArray();
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Png"));
        }

        /// <summary>
        /// Writes an SVG for a .svg file name, a PNG otherwise.
        /// </summary>
        public void Export(string fs)
        {
            Log.Write(LogLevel.DEBUG, "MyPlotModel.Export: " + fs);
            using (var stream = File.Create(fs))
            {
                lock (SyncRoot)
                {
                    if (Path.GetExtension(fs).ToLowerInvariant() == ".svg")
                    {
                        new SvgExporter() { Width = PngWidth, Height = PngHeight }.Export(this, stream);
                    }
                    else
                    {
                        new OxyPlot.SkiaSharp.PngExporter() { Width = PngWidth, Height = PngHeight }.Export(this, stream);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The look of one file's line (conf "Plots": {"Series": [{"SerieStyle": {...}}]}).
    /// </summary>
    public class SerieStyle
    {
        public string Color { get; set; }   // "#RRGGBB"; empty lets OxyPlot choose
        public double Thickness { get; set; } = 1.5;

        public SerieStyle() { }
        public SerieStyle(string color) { Color = color; }
    }

    public class SeriesParams
    {
        public SerieStyle SerieStyle { get; set; }
        public bool IsAssigned { get; set; }
    }

    public class PlotParams
    {
        public List<SeriesParams> Series { get; set; } = new List<SeriesParams>();
    }
}
