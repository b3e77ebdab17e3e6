using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using OxyPlot;
using OxyPlot.Series;

namespace FFMetrics
{
    /// <summary>
    /// The main window's data: the reference and the distorted files, their media info (loaded
    /// by a background worker), the options, the per-metric plots and the progress. Nothing here
    /// needs WPF except MetricExport() and RefreshUI, which only the UI calls.
    /// </summary>
    public class MainViewModel : Bindable
    {
        private static readonly string DefaultScalingMethod = "bicubic";
        private static readonly string DefaultVMAFPool = "mean";
        private static readonly int DefaultVMAFSubsample = 1;
        private static readonly int DefaultPlotUpdateSpeedFrame = 25;
        private static readonly int ThumbnailHeight = 144;

        // BW_OnComplete is posted to the thread that created the view model (null: called directly)
        private readonly SynchronizationContext Context;

        // Media info worker: one queue item per run; RunWorkerCompleted stores the result and
        // starts the next item, so results are applied in order, one at a time.
        private readonly BackgroundWorker MediaInfoBW;
        private readonly Queue<BW_QueueItem> MediaInfoQueue = new Queue<BW_QueueItem>();
        private BW_QueueItem MediaInfoItem; // the item being worked on, null when idle
        // A model name from OptionsSet that wins over the height rule once the reference media info arrives
        private string VMAFModelPending;

        // Plot style index per file: a file keeps its colour whatever the list order
        private readonly Dictionary<FileItem, int> FileStyles = new Dictionary<FileItem, int>();
        private string FilesSortKey;
        private bool FilesSortDescending;

        #region Commands (assigned by MainWindow)

        public RelayCommand AboutShowCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand AutoSaveResultsFSChooseCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand BadFramesExtractCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ExecStartCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ExecStopCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ExecToggleCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ExitCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand FilesAddCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand FilesClearCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand FilesRemoveCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand FilesSortCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand LogsDirChooseCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand MediaInfoReloadCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand PlayMediaCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand PlotExportToClipboardCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand PlotExportToFileCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand PlotsWindowCloseCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand PlotsWindowToggleCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ProjectNewCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ProjectOpenCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ProjectSaveCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ProjectSaveAsCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand RefOpenCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ResetPSNRCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ResetSSIMCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ResetVMAFCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ResetAllCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        public RelayCommand ResultsSaveCmd { get { return Get<RelayCommand>(); } set { Set(value); } }
        #endregion
        #region Properties

        public List<Metric> Metrics { get; private set; }
        /// <summary>
        /// One plot per metric, in the order of Metrics.
        /// </summary>
        public List<MyPlotModel> Plots { get; private set; }
        public ObservableCollection<FileItem> Files { get; private set; }
        public VersionInfo FFInfo { get; private set; }
        public OverallProgress OverallProgress { get; private set; }
        public ObservableCollection<Duration> Skips { get; private set; }
        public ObservableCollection<Duration> Durations { get; private set; }
        public List<string> ScalingMethods { get; private set; }

        /// <summary>
        /// Never null: an empty item while no reference is chosen.
        /// </summary>
        public FileItem Ref { get { return Get<FileItem>(); } private set { Set(value); } }
        public string RefFS { get { return Get<string>(); } set { RefSet(value, null); } }

        /// <summary>
        /// Called once the media-info queue is idle, and at once when set while it is idle.
        /// </summary>
        public Action BW_OnComplete
        {
            get { return Get<Action>(); }
            set
            {
                Set(value);
                if (value != null && !IsGettingMediaInfo)
                {
                    OnCompleteInvoke();
                }
            }
        }

        public bool IsGettingMediaInfo { get { return Get<bool>(); } private set { Set(value); } }
        public bool IsReady { get { return Get<bool>(); } set { Set(value); } }
        public bool IsWorking { get { return Get<bool>(); } set { Set(value); } }
        public bool IsDirty { get { return Get<bool>(); } private set { Set(value); } }
        public bool IsShowPlotsWindow { get { return Get<bool>(); } set { Set(value); } }
        public int SelectedMetricTabIndex { get { return Get<int>(); } set { Set(value); } }
        /// <summary>
        /// Live plot redraw every N frames, 0 = off.
        /// </summary>
        public int PlotUpdateSpeedFrame { get { return Get<int>(); } set { Set(value); } }
        public bool ManualPlotWindow { get { return Get<bool>(); } set { Set(value); } }

        public string ProjectFS { get { return Get<string>(); } set { Set(value); } }
        public Duration Skip { get { return Get<Duration>(); } set { Set(value); Metrics.ForEach(MetricOutdatedClear); } }
        public Duration Duration { get { return Get<Duration>(); } set { Set(value); Metrics.ForEach(MetricOutdatedClear); } }
        public string ScalingMethod { get { return Get<string>(); } set { Set(value); } }
        public bool LogFrames { get { return Get<bool>(); } set { Set(value); } }
        public string LogFramesDir { get { return Get<string>(); } set { Set(value); } }
        /// <summary>
        /// Kept only to carry the option from OptionsSet to OptionsGet.
        /// </summary>
        public bool LogCommands { get { return Get<bool>(); } set { Set(value); } }
        public bool AutoSaveResults { get { return Get<bool>(); } set { Set(value); } }
        public string AutoSaveResultsFS { get { return Get<string>(); } set { Set(value); } }
        public string SaveResultsFS { get { return Get<string>(); } set { Set(value); } }

        #endregion
        #region Constructors

        public MainViewModel(List<Metric> metrics)
        {
            Context = SynchronizationContext.Current;
            Metrics = metrics;
            Plots = metrics.Select(metric => new MyPlotModel(metric.Name)).ToList();
            Files = new ObservableCollection<FileItem>();
            foreach (Metric metric in metrics)
            {
                metric.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "MetricOptions") MetricOutdatedClear(metric);
                };
            }
            FFInfo = new VersionInfo();
            OverallProgress = new OverallProgress();

            Skips = new ObservableCollection<Duration>() { new Duration(0, "None") };
            foreach (int s in new int[] { 1, 2, 5, 10, 30, 60 })
            {
                Skips.Add(new Duration(s, s + " s"));
            }
            Durations = new ObservableCollection<Duration>() { new Duration(0, "Whole") };
            foreach (int s in new int[] { 1, 2, 5, 10, 30, 60, 120, 300 })
            {
                Durations.Add(new Duration(s, s + " s"));
            }
            Skip = Skips[0];
            Duration = Durations[0];

            // ffmpeg -sws_flags values
            ScalingMethods = new List<string>() { "bicubic", "bilinear", "fast_bilinear", "bicublin", "neighbor", "area", "gauss", "sinc", "lanczos", "spline" };
            ScalingMethod = DefaultScalingMethod;
            PlotUpdateSpeedFrame = DefaultPlotUpdateSpeedFrame;

            Ref = new FileItem(null, true, metrics.Count);

            MediaInfoBW = new BackgroundWorker();
            MediaInfoBW.DoWork += MediaInfoBW_DoWork;
            MediaInfoBW.RunWorkerCompleted += MediaInfoBW_Completed;
        }

        #endregion
        #region Media info worker

        /// <summary>
        /// Queues one job for an existing file and starts the worker if it is idle.
        /// </summary>
        private void MediaInfoQueueAdd(FileItem file, BW_Queue_ItemType type)
        {
            if (!file.IsExists) return;
            var item = new BW_QueueItem(type, file);
            lock (MediaInfoQueue)
            {
                if (MediaInfoItem != null)
                {
                    MediaInfoQueue.Enqueue(item);
                    return;
                }
                MediaInfoItem = item;
                IsGettingMediaInfo = true;
                MediaInfoBW.RunWorkerAsync(item);
            }
        }

        private void MediaInfoBW_DoWork(object sender, DoWorkEventArgs e)
        {
            var item = (BW_QueueItem)e.Argument;
            Log.Write(LogLevel.DEBUG, "MainViewModel.MediaInfoBW_DoWork: " + item.Type + " " + item.File.FS);
            if (item.Type == BW_Queue_ItemType.THUMBNAIL)
            {
                e.Result = FF.ThumbnailGet(item.File, null, ThumbnailHeight);
                return;
            }
            // A new object each time: parsing adds to the stream lists
            var info = new MediaInfo();
            try
            {
                FF.MediaInfoGet(info, item.File.FS);
            }
            catch (InvalidOperationException ex)
            {
                info.Status = -1;
                info.Message = ex.Message;
            }
            e.Result = info;
        }

        private void MediaInfoBW_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            BW_QueueItem item = MediaInfoItem;
            if (e.Error != null)
            {
                Log.Write(LogLevel.ERROR, "Cannot get media info for " + item.File.FS + ": " + e.Error.Message);
            }
            else if (item.Type == BW_Queue_ItemType.THUMBNAIL)
            {
                item.File.Thumbnail = (byte[])e.Result;
            }
            else
            {
                var info = (MediaInfo)e.Result;
                item.File.MediaInfo = info;
                if (item.File == Ref)
                {
                    // The reference height picks the VMAF model, unless OptionsSet named one
                    var vmaf = MetricGetByName("VMAF") as MetricVMAF;
                    if (vmaf != null && !vmaf.ModelSet(VMAFModelPending))
                    {
                        vmaf.ModelSet(info);
                    }
                    VMAFModelPending = null;
                    MediaInfoQueueAdd(item.File, BW_Queue_ItemType.THUMBNAIL);
                }
            }

            bool isIdle;
            lock (MediaInfoQueue)
            {
                isIdle = MediaInfoQueue.Count == 0;
                MediaInfoItem = isIdle ? null : MediaInfoQueue.Dequeue();
                if (isIdle)
                {
                    IsGettingMediaInfo = false;
                }
                else
                {
                    MediaInfoBW.RunWorkerAsync(MediaInfoItem);
                }
            }
            if (isIdle)
            {
                Log.Write(LogLevel.DEBUG, "MainViewModel.MediaInfoBW_Completed: queue empty");
                OnCompleteInvoke();
            }
        }

        private void OnCompleteInvoke()
        {
            // The callback is read when it runs: one that has cleared itself is not called twice
            if (Context != null)
            {
                Context.Post(state => BW_OnComplete?.Invoke(), null);
            }
            else
            {
                BW_OnComplete?.Invoke();
            }
        }

        public void MediaInfoRefresh()
        {
            Log.Write(LogLevel.DEBUG, "MainViewModel.MediaInfoRefresh");
            MediaInfoQueueAdd(Ref, BW_Queue_ItemType.MEDIAINFO);
            foreach (FileItem file in Files)
            {
                MediaInfoQueueAdd(file, BW_Queue_ItemType.MEDIAINFO);
            }
        }

        #endregion
        #region Reference and files

        /// <summary>
        /// A new reference invalidates every result, so all metrics are cleared.
        /// </summary>
        private void RefSet(string fs, string vmafModel)
        {
            if (fs == RefFS) return;
            Log.Write(LogLevel.DEBUG, "MainViewModel.RefSet: " + fs);
            Set(fs, "RefFS");
            MetricsClear();
            VMAFModelPending = vmafModel;
            Ref = new FileItem(fs, true, Metrics.Count);
            OptionsDirtySet(true);
            MediaInfoQueueAdd(Ref, BW_Queue_ItemType.MEDIAINFO);
        }

        /// <summary>
        /// One plot style per file: no more files than styles.
        /// </summary>
        public bool FileCanBeAdded()
        {
            return Files.Count < MyPlotModel.PlotStyles.Count;
        }

        public void FileAdd(string fs, bool isEnabled)
        {
            Log.Write(LogLevel.DEBUG, "MainViewModel.FileAdd: " + fs);
            if (!FileCanBeAdded())
            {
                Log.Write(LogLevel.WARNING, "File not added, the list is full: " + fs);
                return;
            }
            int style = 0;
            while (FileStyles.ContainsValue(style))
            {
                style++;
            }
            Files.Add(FileCreate(fs, isEnabled, style));
        }

        private FileItem FileCreate(string fs, bool isEnabled, int style)
        {
            var file = new FileItem(fs, isEnabled, Metrics.Count);
            FileStyles[file] = style;
            OptionsDirtySet(true);
            MediaInfoQueueAdd(file, BW_Queue_ItemType.MEDIAINFO);
            return file;
        }

        /// <summary>
        /// The caller redraws the plots.
        /// </summary>
        public void FileRemove(FileItem file)
        {
            Log.Write(LogLevel.DEBUG, "MainViewModel.FileRemove: " + file.FS);
            if (!Files.Remove(file)) return;
            FileStyles.Remove(file);
            Plots.ForEach(plot => plot.SerieRemove(file));
            OptionsDirtySet(true);
        }

        public void FilesClear()
        {
            Log.Write(LogLevel.DEBUG, "MainViewModel.FilesClear");
            if (Files.Count == 0) return;
            foreach (FileItem file in Files)
            {
                Plots.ForEach(plot => plot.SerieRemove(file));
            }
            Files.Clear();
            FileStyles.Clear();
            OptionsDirtySet(true);
            PlotsRedraw();
        }

        public void FileMove(int fromIndex, int toIndex)
        {
            if (FileGet(fromIndex) == null || FileGet(toIndex) == null) return;
            Files.Move(fromIndex, toIndex);
            OptionsDirtySet(true);
        }

        /// <summary>
        /// Puts a new item for fs at index; it keeps the old item's plot style.
        /// </summary>
        public void FileReplace(int index, string fs, bool isEnabled)
        {
            FileItem old = FileGet(index);
            if (old == null) return;
            Log.Write(LogLevel.DEBUG, "MainViewModel.FileReplace: " + index + " " + fs);
            int style = FileStyles[old];
            FileStyles.Remove(old);
            Plots.ForEach(plot => plot.SerieRemove(old));
            Files[index] = FileCreate(fs, isEnabled, style);
        }

        /// <summary>
        /// Sorts Files itself by key: a metric index ("0") or name sorts by the metric's value,
        /// another key by that FileItem property ("FN", "IsEnabled", "MediaInfoShort"...). The
        /// same key twice in a row sorts descending.
        /// </summary>
        public void FilesSort(string key)
        {
            Log.Write(LogLevel.DEBUG, "MainViewModel.FilesSort: " + key);
            FilesSortDescending = key == FilesSortKey && !FilesSortDescending;
            FilesSortKey = key;
            int metricIndex = int.TryParse(key, out int index) ? index : MetricIndexGet(key);
            Func<FileItem, object> keyGet = file => Helpers.GetPropertyValue<object>(file, key);
            if (metricIndex >= 0 && metricIndex < Metrics.Count)
            {
                keyGet = file => Metrics[metricIndex].DataValueGet(file.Data[metricIndex]);
            }
            List<FileItem> sorted = (FilesSortDescending ? Files.OrderByDescending(keyGet) : Files.OrderBy(keyGet)).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                Files.Move(Files.IndexOf(sorted[i]), i);
            }
        }

        /// <summary>
        /// FilesSort reorders Files itself, so the display order already is the list order; this
        /// only makes the next sort start ascending again.
        /// </summary>
        public void FilesSetDisplayOrderAsDefaultOrder()
        {
            FilesSortKey = null;
            FilesSortDescending = false;
        }

        /// <summary>
        /// Null for an index out of range.
        /// </summary>
        public FileItem FileGet(int index)
        {
            return index >= 0 && index < Files.Count ? Files[index] : null;
        }

        public int FilesCountExistAndEnableAndReady()
        {
            return Files.Count(file => file.IsReady);
        }

        #endregion
        #region State

        /// <summary>
        /// ffmpeg found, the reference and an enabled file with media info, a metric enabled and
        /// available.
        /// </summary>
        public bool IsOptionsReady()
        {
            return FFInfo.IsSupported() && Ref.IsExists && Ref.MediaInfo != null && Ref.MediaInfo.IsFilled
                && Files.Any(file => file.IsReady) && Metrics.Any(metric => metric.IsEnabled && metric.IsAvailable);
        }

        public bool IsFileEnabledWithDataExist()
        {
            return Files.Any(file => file.IsExistsAndEnabled && file.Data.Any(data => data.IsFilled));
        }

        /// <summary>
        /// Any file has data for the metric.
        /// </summary>
        public bool MetricIsFilled(int metricIndex)
        {
            return metricIndex >= 0 && metricIndex < Metrics.Count && Files.Any(file => file.Data[metricIndex].IsFilled);
        }

        public bool IsMetricFilled(string metricName)
        {
            return MetricIsFilled(MetricIndexGet(metricName));
        }

        public bool IsMetricFilled()
        {
            return Enumerable.Range(0, Metrics.Count).Any(MetricIsFilled);
        }

        public Metric MetricGetByName(string name)
        {
            int index = MetricIndexGet(name);
            return index < 0 ? null : Metrics[index];
        }

        private int MetricIndexGet(string name)
        {
            return Metrics.FindIndex(metric => metric.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Clears the metric's data, cells, statistics and series of every file.
        /// </summary>
        public void MetricClear(string metricName)
        {
            int metricIndex = MetricIndexGet(metricName);
            if (metricIndex < 0) return;
            Log.Write(LogLevel.DEBUG, "MainViewModel.MetricClear: " + metricName);
            MyPlotModel plot = Plots[metricIndex];
            foreach (FileItem file in Files)
            {
                FileMetricClear(file, metricIndex);
            }
            plot.AxisX.Maximum = double.NaN;
            plot.Redraw();
        }

        private void FileMetricClear(FileItem file, int metricIndex)
        {
            file.Data[metricIndex].Clear();
            file.Values[metricIndex] = null;
            file.Elapsed[metricIndex] = null;
            file.MValues[metricIndex].Clear();
            Plots[metricIndex].SerieRemove(file);
        }

        /// <summary>
        /// Clears the metric's results that were computed with other options than the current
        /// skip, duration and metric options; results with equal options stay.
        /// </summary>
        private void MetricOutdatedClear(Metric metric)
        {
            int metricIndex = Metrics.IndexOf(metric);
            var options = new MetricDataOptions(Skip, Duration, metric.MetricOptions);
            List<FileItem> outdated = Files.Where(file => file.Data[metricIndex].IsFilled && !file.Data[metricIndex].DataOptions.IsEqualTo(options)).ToList();
            if (outdated.Count == 0) return;
            Log.Write(LogLevel.DEBUG, "MainViewModel.MetricOutdatedClear: " + metric.Name + " " + outdated.Count);
            outdated.ForEach(file => FileMetricClear(file, metricIndex));
            Plots[metricIndex].Redraw();
        }

        public void MetricsClear()
        {
            Metrics.ForEach(metric => MetricClear(metric.Name));
        }

        /// <summary>
        /// Sets the cell text: a progress note, an error or null.
        /// </summary>
        public void FileMetricValueSet(int fileIndex, int metricIndex, string value)
        {
            FileItem file = FileGet(fileIndex);
            if (file == null) return;
            file.Values[metricIndex] = value;
        }

        /// <summary>
        /// Sets the cell to the value (4 decimals) and the elapsed time (seconds).
        /// </summary>
        public void FileMetricValueSet(int fileIndex, int metricIndex, double? value, TimeSpan? elapsed)
        {
            FileItem file = FileGet(fileIndex);
            if (file == null) return;
            file.Values[metricIndex] = value?.ToString("0.0000", CultureInfo.InvariantCulture);
            file.Elapsed[metricIndex] = elapsed == null ? null : elapsed.Value.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// The frame statistics of one file and metric, from its frame values.
        /// </summary>
        public void FileMetricCalcStats(int fileIndex, int metricIndex)
        {
            FileItem file = FileGet(fileIndex);
            if (file == null) return;
            file.MValues[metricIndex].Calc(Metrics[metricIndex].DataFrameItemsGet(file.Data[metricIndex]).Select(point => point.Y));
        }

        public void ValuesStatsClear()
        {
            foreach (FileItem file in Files)
            {
                file.MValues.ForEach(values => values.Clear());
            }
        }

        /// <summary>
        /// Recomputes the statistics of every file and metric with data.
        /// </summary>
        public void ValuesStatsUpdate()
        {
            for (int fileIndex = 0; fileIndex < Files.Count; fileIndex++)
            {
                for (int metricIndex = 0; metricIndex < Metrics.Count; metricIndex++)
                {
                    if (Files[fileIndex].Data[metricIndex].IsFilled)
                    {
                        FileMetricCalcStats(fileIndex, metricIndex);
                    }
                    else
                    {
                        Files[fileIndex].MValues[metricIndex].Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Re-evaluates the commands' CanExecute (UI only).
        /// </summary>
        public void RefreshUI()
        {
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        #endregion
        #region Options

        public ProgramOptions OptionsGet()
        {
            var options = new ProgramOptions(false)
            {
                ProjectFS = ProjectFS,
                RefFS = RefFS,
                Files = Files.Select(file => new ProgramOptionsFile() { FS = file.FS, IsEnabled = file.IsEnabled }).ToList(),
                Metrics = Metrics.Where(metric => metric.IsEnabled).Select(metric => metric.Name).ToList(),
                Skip = Skip.Value,
                Duration = Duration.Value,
                ScalingMethod = ScalingMethod,
                LogFrames = LogFrames,
                LogFramesDir = LogFramesDir,
                LogCommands = LogCommands,
                AutoSaveResults = AutoSaveResults,
                AutoSaveResultsFS = AutoSaveResultsFS,
                SaveResultsFS = SaveResultsFS,
                PlotUpdateSpeedFrame = PlotUpdateSpeedFrame,
                ManualPlotWindow = ManualPlotWindow,
            };
            if (MetricGetByName("VMAF") is MetricVMAF vmaf)
            {
                options.VMAFModel = vmaf.Model?.Name;
                options.VMAFPool = vmaf.Pool?.Value;
                options.VMAFSubsample = vmaf.Subsample?.Value;
                options.VMAFPhoneModel = vmaf.IsUsePhoneModel;
            }
            return options;
        }

        /// <summary>
        /// Applies options; null (New project) applies the defaults: no reference or files, every
        /// available metric enabled. Unset members get the defaults too. A metric that is not
        /// available is never enabled. The bool is not used.
        /// </summary>
        public void OptionsSet(ProgramOptions options, bool unused)
        {
            Log.Write(LogLevel.DEBUG, "MainViewModel.OptionsSet");
            if (options == null)
            {
                options = new ProgramOptions(true);
            }
            ProjectFS = options.ProjectFS;
            foreach (Metric metric in Metrics)
            {
                metric.IsEnabled = metric.IsAvailable && (options.Metrics == null || options.Metrics.Exists(name => name.Equals(metric.Name, StringComparison.OrdinalIgnoreCase)));
            }
            if (MetricGetByName("VMAF") is MetricVMAF vmaf)
            {
                vmaf.IsUsePhoneModel = options.VMAFPhoneModel == true;
                vmaf.PoolSet(options.VMAFPool ?? DefaultVMAFPool);
                vmaf.SubsampleSet(options.VMAFSubsample ?? DefaultVMAFSubsample);
                vmaf.ModelSet(options.VMAFModel);
            }
            Skip = DurationGet(Skips, options.Skip ?? 0);
            Duration = DurationGet(Durations, options.Duration ?? 0);
            ScalingMethod = ScalingMethods.Contains(options.ScalingMethod) ? options.ScalingMethod : DefaultScalingMethod;
            LogFrames = options.LogFrames == true;
            LogFramesDir = options.LogFramesDir;
            LogCommands = options.LogCommands == true;
            AutoSaveResults = options.AutoSaveResults == true;
            AutoSaveResultsFS = options.AutoSaveResultsFS;
            SaveResultsFS = options.SaveResultsFS;
            PlotUpdateSpeedFrame = options.PlotUpdateSpeedFrame ?? DefaultPlotUpdateSpeedFrame;
            ManualPlotWindow = options.ManualPlotWindow == true;

            FilesClear();
            RefSet(options.RefFS, options.VMAFModel);
            if (options.Files != null)
            {
                foreach (ProgramOptionsFile file in options.Files)
                {
                    FileAdd(file.FS, file.IsEnabled);
                }
            }
            OptionsDirtySet(false);
        }

        /// <summary>
        /// The choice with that value; one is added for a value not in the list.
        /// </summary>
        private static Duration DurationGet(ObservableCollection<Duration> choices, int value)
        {
            foreach (Duration choice in choices)
            {
                if (choice.Value == value)
                {
                    return choice;
                }
            }
            var added = new Duration(value, value + " s");
            choices.Add(added);
            return added;
        }

        public void OptionsDirtySet(bool isDirty)
        {
            IsDirty = isDirty;
        }

        #endregion
        #region Plots

        private LineSeries SerieGet(int metricIndex, FileItem file)
        {
            FileStyles.TryGetValue(file, out int style);
            return Plots[metricIndex].SerieGet(file, style);
        }

        public void SerieAddPoint(int metricIndex, FileItem file, int frame, double val)
        {
            LineSeries serie = SerieGet(metricIndex, file);
            lock (Plots[metricIndex].SyncRoot)
            {
                serie.Points.Add(new DataPoint(frame, val));
            }
        }

        /// <summary>
        /// Replaces the series' points (the live points sent per frame are among them).
        /// </summary>
        public void SerieAddPoints(int metricIndex, FileItem file, DataPoint[] points)
        {
            LineSeries serie = SerieGet(metricIndex, file);
            lock (Plots[metricIndex].SyncRoot)
            {
                serie.Points.Clear();
                serie.Points.AddRange(points);
            }
        }

        public void SerieClear(int metricIndex, FileItem file)
        {
            LineSeries serie = SerieGet(metricIndex, file);
            lock (Plots[metricIndex].SyncRoot)
            {
                serie.Points.Clear();
            }
        }

        /// <summary>
        /// Redraws the metric's plot. The last two arguments (always null, true) are not used.
        /// </summary>
        public void SerieRedraw(int metricIndex, FileItem file, object unused, bool unused2)
        {
            Plots[metricIndex].Redraw();
        }

        /// <summary>
        /// Widens the metric's frame axis to maximum; true when it changed.
        /// </summary>
        public bool AxisXMaximumSet(int metricIndex, int? maximum)
        {
            var axis = Plots[metricIndex].AxisX;
            if (maximum == null || axis.Maximum >= maximum) return false;
            axis.Maximum = maximum.Value;
            return true;
        }

        /// <summary>
        /// After a cancelled or failed run, widens each frame axis to the points it has.
        /// </summary>
        public void AxesFixIncomplete()
        {
            foreach (MyPlotModel plot in Plots)
            {
                double? max = plot.PointsMaxXGet();
                if (max != null && !(plot.AxisX.Maximum >= max))
                {
                    plot.AxisX.Maximum = max.Value;
                }
            }
        }

        public void AxesRedraw()
        {
            PlotsRedraw();
        }

        public void PlotsRedraw()
        {
            Plots.ForEach(plot => plot.Redraw());
        }

        public void PlotsWindowClose()
        {
            IsShowPlotsWindow = false;
        }

        /// <summary>
        /// The default export file name: project (or program) name, metric, extension.
        /// </summary>
        public string MetricFNGet(int metricIndex, string ext)
        {
            string name = string.IsNullOrEmpty(ProjectFS) ? "FFMetrics" : Path.GetFileNameWithoutExtension(ProjectFS);
            return name + "." + Metrics[metricIndex].Name + "." + ext;
        }

        /// <summary>
        /// Writes the selected metric's plot: SVG for a .svg name, PNG otherwise.
        /// </summary>
        public void MetricExport(string fs)
        {
            Plots[SelectedMetricTabIndex].Export(fs);
        }

        /// <summary>
        /// Puts the selected metric's plot on the clipboard (UI only: uses WPF).
        /// </summary>
        public void MetricExport()
        {
            MyPlotModel plot = Plots[SelectedMetricTabIndex];
            if (plot.Png == null)
            {
                plot.Redraw();
            }
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(plot.Png);
            image.EndInit();
            System.Windows.Clipboard.SetImage(image);
        }

        #endregion
    }
}
