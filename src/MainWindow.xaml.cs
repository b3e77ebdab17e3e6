/*
 * Sets up the main window, then runs the metric calculations and the result handling for it.
 * Construction builds the options from the command line, the stored settings and a project file,
 * reads the config, creates the three metrics and the view model, and wires the commands to it.
 * Window_Loaded then finishes setup on a background task and sets VM.IsReady. A run goes through
 * ExecBW: each enabled metric and ready file starts the external program, its output lines become
 * frame data, and BW_State reports carry progress to the UI thread. Bad-frame extraction, CSV
 * saving and drag-and-drop read the same VM state.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

using FFMetrics.Properties;

namespace FFMetrics
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constants

        /// <summary>
        /// Extension used in the project open and save dialog filters, and as the save dialog's
        /// default extension.
        /// </summary>
        static readonly string FFMetricsProjExt = "ffmproj";
        /// <summary>
        /// Image extension passed to BadFrameExtract and appended to the copied bad-frame file
        /// names, e.g. "clip.mp4.PSNR.bf000150.png".
        /// </summary>
        static readonly string BadFramesExt = "png";

        #endregion

        #region Private properties

        /// <summary>
        /// Static so the static DoDragDrop callback can reach the list item being dragged; set just
        /// before the drag call in Control_MouseMove and cleared after it returns.
        /// </summary>
        private static DependencyObject DragItem = null;

        /// <summary>
        /// Processor time of this process, recorded at FILE_STARTED; FILE_FINISHED subtracts it to
        /// get the elapsed time. Zero means no start has been recorded yet, and then no elapsed
        /// time is passed.
        /// </summary>
        private TimeSpan startTime = TimeSpan.Zero; // For time costs calculation

        // Parameters
        private bool AutoRun = false;
        /// <summary>
        /// Set and cleared around the awaited extraction in BadFramesExtractCmd, and part of its
        /// CanExecute test, so the command stays disabled while frames are written.
        /// </summary>
        private bool BadFramesExtractRunning = false;
        /// <summary>
        /// How many bad frames to pick per file and metric, taken from the count of
        /// ProgramConfig.BadFrames; it also multiplies the extraction progress total.
        /// </summary>
        private int BadFramesPerItem;
        /// <summary>
        /// Accepts a list of one or more "*.ext" patterns, each followed by ";" or the end of the
        /// string, ignoring case; e.g. "*.mp4;*.mkv" matches and "mp4,mkv" does not. Used to check
        /// VideoFilesList from the config.
        /// </summary>
        private readonly Regex VideoListRegexp = new Regex(@"^(\*\.[a-z0-9]{1,}(?:$|;))+", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Keeps Control_MouseMove from starting a second list drag while DragDrop.DoDragDrop is
        /// still running for the first.
        /// </summary>
        private bool DragInProgress = false;
        /// <summary>
        /// Set before each file or folder dialog is shown. The next MouseMove or PreviewDrop clears
        /// it and returns, so the first mouse event after a dialog closes is never taken as a drag
        /// start or a drop.
        /// </summary>
        private bool IsFileDialogJustFinished = false;
        /// <summary>
        /// "&lt;exe name&gt;.Results.csv" beside the executable. GetAutoSaveResultsFS falls back to
        /// it, and ResultsSaveCmd does not store it as the last used path.
        /// </summary>
        private string SaveResultsDefaultFS;

        // Options & config
        private ArgsOptions ArgsOptions;
        /// <summary>
        /// Options from the settings, or from the arguments, with the project file merged in.
        /// Initialize builds them and Window_Loaded hands them to VM.
        /// </summary>
        private ProgramOptions ProgramOptions;
        /// <summary>
        /// Replaced for each file and metric in ExecBW_DoWorkItem and closed at its end. Between
        /// those points the stdout handler, running on another thread, writes to it.
        /// </summary>
        private Logger FramesLogger;
        /// <summary>
        /// Loaded from "&lt;exe name&gt;.conf", or defaults when that file is missing or fails;
        /// InitializeProgramConfig leaves it non-null for the rest of the constructor.
        /// </summary>
        private ProgramConfig ProgramConfig;

        // Calc object & workers
        private BackgroundWorker ExecBW;

        // ViewModel Object
        public MainViewModel VM;

        // DragNDrop
        private Point startPoint;
        /// <summary>
        /// Drag source marker: null when no drag from this window is pending, -1 when the reference
        /// text box is the source, otherwise the list's selected index at drag start. The drop
        /// handlers read it and reset it to null.
        /// </summary>
        private int? dragFileIndex = null;

        #endregion
        #region Constructors

        /// <summary>
        /// Each step depends on the one before: the config needs ArgsOptions and the log from
        /// Initialize, the metrics need the config, and the commands need VM.
        /// </summary>
        public MainWindow()
        {
            // Must run first: it creates ArgsOptions and initializes Log, and both the log write
            // below and InitializeProgramConfig use them.
            Initialize();

            // Get .NET version id https://stackoverflow.com/a/47829703/6565217
            var NetVersion = DotNetUtils.Get45PlusVersion();
            // A version of 452 or more is logged at DEBUG, anything lower at WARNING. A null
            // version also gives WARNING, because a lifted ">=" with a null operand is false.
            Log.Write(NetVersion >= 452 ? LogLevel.DEBUG : LogLevel.WARNING, ".NET version detected: " + (NetVersion == null ? "null" : NetVersion.ToString()));

            InitializeProgramConfig();

            // One style per configured series, in config order, taken whether or not the series is
            // assigned, so list position matches the series position in the config.
            if (ProgramConfig.Plots.Series.Count > 0) // Assign plot styles
            {
                var plotStyles = new System.Collections.Generic.List<SerieStyle>();
                foreach (SeriesParams serieParams in ProgramConfig.Plots.Series)
                {
                    plotStyles.Add(serieParams.SerieStyle); // Regardless of .IsAssigned
                }

                MyPlotModel.PlotStyles = plotStyles;
            }

            InitializeComponent();

            // On shutdown, Dispatcher_ShutdownStarted stores the options in the settings when no
            // command-line arguments were given, then closes the log.
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;

            InitializeWorkers();

            // This order fixes the metric indices used everywhere else: 0 is PSNR, 1 is SSIM, 2 is
            // VMAF, as in file.Data[metricIndex] and the three column groups of ResultsSave. A
            // metric with no config entry gets null.
            var metrics = new System.Collections.Generic.List<Metric>() { new MetricPSNR(ProgramConfig.Metrics.ContainsKey("PSNR") ? ProgramConfig.Metrics["PSNR"] : null), new MetricSSIM(ProgramConfig.Metrics.ContainsKey("SSIM") ? ProgramConfig.Metrics["SSIM"] : null), new MetricVMAF(ProgramConfig.Metrics.ContainsKey("VMAF") ? ProgramConfig.Metrics["VMAF"] : null) };

            // E.g. five configured bad-frame entries mean five frames per file and metric.
            BadFramesPerItem = ProgramConfig.BadFrames.Count;

            // Setting VM as the DataContext lets the XAML bindings resolve against it.
            VM = new MainViewModel(metrics);
            DataContext = VM; // Data binding
            // WPF requeries the commands only on input. IsReady and IsGettingMediaInfo change without
            // any (and off the UI thread), so the requery is asked for on the UI thread.
            VM.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "IsReady" || e.PropertyName == "IsGettingMediaInfo") Dispatcher.BeginInvoke(new Action(VM.RefreshUI));
            };

            // Commands are assigned to VM properties, so VM must exist first.
            InitializeCommands();
        }

        #endregion
        #region Overrides

        /// <summary>
        /// Closes the plots window through VM before the base class handles closing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            VM.PlotsWindowClose();

            base.OnClosing(e);
        }

        #endregion
        #region Private methods


        /// <summary>
        /// Picks where the options come from. With command-line arguments it starts from empty
        /// options and the project path given in the arguments; without them it uses the stored
        /// settings and their project path. The project file is merged next, and the arguments
        /// last.
        /// </summary>
        private void Initialize()
        {
            ArgsOptions = new ArgsOptions(Environment.GetCommandLineArgs());

            string ProgramOptionsFS;
            bool LogCommands;
            if (ArgsOptions.IsFilled)
            {
                ProgramOptions = new ProgramOptions(false);
                ProgramOptionsFS = ArgsOptions.ProjectFS;
                LogCommands = ArgsOptions.LogCommands == true;
            }
            else
            {
                ProgramOptions = ProgramOptions.LoadFromSettings();
                ProgramOptionsFS = ProgramOptions.ProjectFS;
                LogCommands = ProgramOptions.LogCommands == true;
            }

            // An argument temp dir is applied here; InitializeProgramConfig uses the config's temp
            // dir only when the arguments gave none.
            if (!string.IsNullOrEmpty(ArgsOptions.TempDir))
            {
                Global.SetTempDir(ArgsOptions.TempDir);
            }

            // Log file "<exe name>.log" beside the executable. Commands are logged when requested,
            // or whenever the level is DEBUG.
            Log.Init(new Logger(ArgsOptions.LogLevel, BuildFileSpec("log"), true, true), FF.Executable, LogCommands || ArgsOptions.LogLevel == LogLevel.DEBUG);
            Log.Write(LogLevel.DEBUG, "Started");

            // A project file that fails to load is logged inside OptionsLoad; the null result just
            // skips the merge.
            if (!string.IsNullOrEmpty(ProgramOptionsFS))
            {
                Log.Write(LogLevel.DEBUG, "Loading project file: " + ProgramOptionsFS);
                var fileOptions = OptionsLoad(ProgramOptionsFS);
                if (fileOptions != null)
                {
                    Log.Write(LogLevel.DEBUG, "Project file loaded");
                    ProgramOptions.Add(fileOptions, false);
                }
            }
            // Arguments are merged after the project file, and ProjectFS is cleared, so a
            // command-line run leaves no project path for later saves.
            if (ArgsOptions.IsFilled)
            {
                ProgramOptions.Add(ArgsOptions, true);
                ProgramOptions.ProjectFS = null;
            }

            // With the executable "app.exe" this gives "app.Results.csv" in the same folder.
            SaveResultsDefaultFS = BuildFileSpec("Results.csv");

            Log.Write(LogLevel.DEBUG, "Initialize finished");
        }

        /// <summary>
        /// Each RelayCommand pairs an action with a CanExecute test. Most actions repeat their test
        /// because Execute can also be called directly, as ExecBW_Completed and Window_Loaded do,
        /// without asking CanExecute first.
        /// </summary>
        private void InitializeCommands()
        {
            Log.Write(LogLevel.DEBUG, "InitializeCommands started");

            // Define operation commands
            VM.AboutShowCmd = new RelayCommand(param =>
            {
                var win = new AboutWindow();
                win.ShowDialog();
            },
            param => true
            );
            // Enabled only while AutoSaveResults is set. A cancelled dialog returns null and keeps
            // the current path.
            VM.AutoSaveResultsFSChooseCmd = new RelayCommand(param =>
            {
                var FS = CSVFileSaveDialog("Save Results to CSV");
                if (!string.IsNullOrEmpty(FS))
                {
                    VM.AutoSaveResultsFS = FS;
                }
            },
            param => VM.AutoSaveResults
            );

            VM.BadFramesExtractCmd = new RelayCommand(async param =>
            {
                // The guard repeats the CanExecute condition. Running is cleared only after the
                // await, even when it failed, so a second click cannot start a parallel extraction
                // while frames are still being written.
                if (!VM.IsReady || BadFramesExtractRunning || !VM.IsFileEnabledWithDataExist()) return;
                BadFramesExtractRunning = true;
                try
                {
                    // Runs the count on the UI thread, then the extraction on a pool thread inside
                    // BadFramesExtractAsync.
                    await BadFramesExtractAsync();
                }
                catch (Exception e)
                {
                    // The async lambda runs as a void-returning delegate, so failures are caught
                    // and logged here rather than passed on.
                    Log.Write(LogLevel.ERROR, "Cannot extract bad frames: " + e.Message);
                }
                finally
                {
                    BadFramesExtractRunning = false;
                }
            },
            param => VM.IsReady && !BadFramesExtractRunning && VM.IsFileEnabledWithDataExist()
            );

            // Needs an idle worker, because RunWorkerAsync throws when the worker is busy, and
            // options that VM reports as ready.
            VM.ExecStartCmd = new RelayCommand(param =>
            {
                if (!ExecBW.IsBusy && VM.IsOptionsReady())
                    ExecStart();
            },
            param => !ExecBW.IsBusy && VM.IsOptionsReady()
            );
            VM.ExecStopCmd = new RelayCommand(param =>
            {
                if (ExecBW.IsBusy)
                    ExecStop();
            },
            param => ExecBW.IsBusy
            );
            // Stops a running calculation, or starts one when none runs and the options are ready.
            VM.ExecToggleCmd = new RelayCommand(param =>
            {
                if (ExecBW.IsBusy)
                    ExecStop();
                else
                {
                    if (VM.IsOptionsReady())
                    {
                        ExecStart();
                    }
                }
            },
            param => ExecBW.IsBusy || VM.IsOptionsReady()
            );
            VM.ExitCmd = new RelayCommand(param =>
            {
                System.Windows.Application.Current.Shutdown();
            },
            param => true
            );
            VM.FilesAddCmd = new RelayCommand(param =>
            {
                if (VM.IsReady && VM.FileCanBeAdded())
                {
                    MediaFilesOpenDialog("Select Distorted Files", true);
                }
            },
            param => VM.IsReady && VM.FileCanBeAdded()
            );
            VM.FilesClearCmd = new RelayCommand(param =>
            {
                if (VM.IsReady && VM.Files.Count > 0)
                {
                    VM.FilesClear();
                }
            },
            param => VM.IsReady && VM.Files.Count > 0
            );
            // Enabled only while the window is ready and at least one list row is selected.
            VM.FilesRemoveCmd = new RelayCommand(param =>
            {
                if (!VM.IsReady || listviewFiles == null || listviewFiles.SelectedItems.Count == 0) return;
                // The selection is copied first: removing a file also drops it from SelectedItems,
                // and a foreach over that live collection would see it change during enumeration.
                FileItem[] selectedFiles = new FileItem[listviewFiles.SelectedItems.Count];
                listviewFiles.SelectedItems.CopyTo(selectedFiles, 0);
                foreach (FileItem file in selectedFiles)
                {
                    VM.FileRemove(file);
                }
                VM.PlotsRedraw();
            },
            param => VM.IsReady && listviewFiles != null && listviewFiles.SelectedItems.Count > 0
            );
            // The parameter is the sort key given by the view; a null or empty key does nothing.
            VM.FilesSortCmd = new RelayCommand(param =>
            {
                if (!String.IsNullOrEmpty((string)param))
                {
                    VM.FilesSort((string)param);
                }
            },
            param => true
            );
            VM.LogsDirChooseCmd = new RelayCommand(param =>
            {
                if (VM.IsReady && VM.LogFrames)
                {
                    var Dir = DirBrowserDialog("Select Folder for frames CSV logs");
                    if (!string.IsNullOrEmpty(Dir))
                    {
                        VM.LogFramesDir = Dir;
                    }
                }
            }, param => VM.IsReady && VM.LogFrames
            );

            // Needs a reference path or at least one file, and no media info load already running.
            VM.MediaInfoReloadCmd = new RelayCommand(
                param =>
                {
                    if (!VM.IsReady || VM.IsGettingMediaInfo || (string.IsNullOrEmpty(VM.RefFS) && VM.Files.Count == 0)) return;
                    VM.MediaInfoRefresh();

                },
                param => VM.IsReady && !VM.IsGettingMediaInfo && (!string.IsNullOrEmpty(VM.RefFS) || VM.Files.Count > 0)
            );
            // Process.Start with a path opens it with the handler the shell has registered for
            // that file type.
            VM.PlayMediaCmd = new RelayCommand(param =>
            {
                Process.Start((string)param);
            },
            param => true
            );
            VM.PlotExportToClipboardCmd = new RelayCommand(param =>
            {
                if (VM.IsReady && VM.MetricIsFilled(VM.SelectedMetricTabIndex))
                    VM.MetricExport();
            },
            param => VM.IsReady && VM.MetricIsFilled(VM.SelectedMetricTabIndex)
            );
            // The suggested name comes from MetricFNGet with "png". VM.MetricExport is handed over
            // as the save callback and receives the chosen path.
            VM.PlotExportToFileCmd = new RelayCommand(param =>
            {
                if (!VM.IsReady || !VM.MetricIsFilled(VM.SelectedMetricTabIndex)) return;
                ImageFileSaveDialog("Save Image", VM.MetricExport, VM.MetricFNGet(VM.SelectedMetricTabIndex, "png"));
            },
            param => VM.IsReady && VM.MetricIsFilled(VM.SelectedMetricTabIndex)
            );
            VM.PlotsWindowCloseCmd = new RelayCommand(param =>
            {
                VM.IsShowPlotsWindow = false;
            },
            param => VM.IsShowPlotsWindow
            );
            VM.PlotsWindowToggleCmd = new RelayCommand(param =>
            {
                VM.IsShowPlotsWindow = !VM.IsShowPlotsWindow;
            },
            param => true
            );
            // Clears the options with null and drops the project path, so the next Save asks for a
            // file.
            VM.ProjectNewCmd = new RelayCommand(param =>
            {
                if (VM.IsReady)
                {
                    VM.OptionsSet(null, false);
                    VM.ProjectFS = null;
                }
            },
            param => VM.IsReady
            );
            VM.ProjectOpenCmd = new RelayCommand(param =>
            {
                if (VM.IsReady)
                {
                    var FS = ProjectFileOpenDialog("Open Project");
                    if (!string.IsNullOrEmpty(FS))
                    {
                        ProjectFileOpen(FS);
                    }
                }
            },
            param => VM.IsReady
            );
            // Without a project path the dialog asks for one, and the path is stored after the
            // save; with a path the file is saved again in place.
            VM.ProjectSaveCmd = new RelayCommand(param =>
            {
                if (VM.IsReady)
                {
                    if (string.IsNullOrEmpty(VM.ProjectFS))
                    {
                        var FS = ProjectFileSaveDialog("Save Project");
                        if (!string.IsNullOrEmpty(FS))
                        {
                            ProjectFileSave(FS);
                            VM.ProjectFS = FS;
                        }
                    }
                    else
                    {
                        ProjectFileSave(VM.ProjectFS);
                    }
                }
            },
            param => VM.IsReady
            );
            VM.ProjectSaveAsCmd = new RelayCommand(param =>
            {
                if (VM.IsReady)
                {
                    var FS = ProjectFileSaveDialog("Save Project As");
                    if (!string.IsNullOrEmpty(FS))
                    {
                        ProjectFileSave(FS);
                        VM.ProjectFS = FS;
                    }
                }
            },
            param => VM.IsReady
            );
            VM.RefOpenCmd = new RelayCommand(param =>
            {
                if (VM.IsReady) // Protects from start busy running
                {
                    MediaFilesOpenDialog("Select Reference File");
                }
            },
            param => VM.IsReady
            );

            // Each reset is enabled only when its metric is supported and has values; the action
            // checks support only.
            VM.ResetPSNRCmd = new RelayCommand(param =>
            {
                if (VM.IsReady && VM.FFInfo.IsSupported("PSNR"))
                {
                    VM.MetricClear("PSNR");
                }
            },
            param => VM.IsReady && VM.FFInfo.IsSupported("PSNR") && VM.IsMetricFilled("PSNR")
            );
            VM.ResetSSIMCmd = new RelayCommand(param =>
            {
                if (VM.IsReady && VM.FFInfo.IsSupported("SSIM"))
                {
                    VM.MetricClear("SSIM");
                }
            },
            param => VM.IsReady && VM.FFInfo.IsSupported("SSIM") && VM.IsMetricFilled("SSIM")
            );
            VM.ResetVMAFCmd = new RelayCommand(param =>
            {
                if (VM.IsReady && VM.FFInfo.IsSupported("VMAF"))
                {
                    VM.MetricClear("VMAF");
                }
            },
            param => VM.IsReady && VM.FFInfo.IsSupported("VMAF") && VM.IsMetricFilled("VMAF")
            );
            // Same as the single resets, but for every metric at once.
            VM.ResetAllCmd = new RelayCommand(param =>
            {
                if (VM.IsReady && VM.FFInfo.IsSupported())
                {
                    VM.MetricsClear();
                }
            },
            param => VM.IsReady && VM.FFInfo.IsSupported() && VM.IsMetricFilled()
            );
            // The dialog opens at the auto-save path, else the last saved path, else the default
            // (see CSVFileSaveDialog).
            VM.ResultsSaveCmd = new RelayCommand(param =>
            {
                if (!VM.IsReady || !VM.IsFileEnabledWithDataExist()) return;
                var FS = CSVFileSaveDialog("Save Results to CSV");

                if (!string.IsNullOrEmpty(FS))
                {
                    try
                    {
                        ResultsSave(FS);
                        // The comparison ignores case, so "APP.Results.csv" also counts as the
                        // default and is not stored.
                        if (!FS.Equals(SaveResultsDefaultFS, StringComparison.OrdinalIgnoreCase))
                        {
                            VM.SaveResultsFS = FS;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogLevel.ERROR, "Unable to save CSV file " + FS + ": " + e.Message);
                    }
                }
            },
            param => VM.IsReady && VM.IsFileEnabledWithDataExist()
            );

            Log.Write(LogLevel.DEBUG, "InitializeCommands finished");
        }

        /// <summary>
        /// Reads "&lt;exe name&gt;.conf" when it exists. A load or processing error is logged, the
        /// log is closed, and defaults are used. FF.Set receives the config on every path.
        /// </summary>
        private void InitializeProgramConfig()
        {
            Log.Write(LogLevel.DEBUG, "InitializeProgramConfig started");
            var cfgFS = BuildFileSpec("conf");
            if (File.Exists(cfgFS))
            {
                try
                {
                    ProgramConfig = ProgramConfig.LoadFromFile(cfgFS);
                    // The config temp dir applies only when the arguments did not give one, so
                    // arguments take priority.
                    if (!string.IsNullOrEmpty(ProgramConfig.TempDir) && string.IsNullOrEmpty(ArgsOptions.TempDir))
                    {
                        Global.SetTempDir(ProgramConfig.TempDir);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(LogLevel.ERROR, "Cannot process configuration file " + cfgFS + ": " + e.Message);
                    Log.Close();
                }
            }
            // Also covers a failed load, where ProgramConfig can stay null.
            if (ProgramConfig == null)
            {
                ProgramConfig = new ProgramConfig();
            }
            FF.Set(ProgramConfig);
            Log.Write(LogLevel.DEBUG, "InitializeProgramConfig finished");
        }

        // WORKER: Workers initialization
        private void InitializeWorkers()
        {
            // DoWork runs on a pool thread. ProgressChanged and RunWorkerCompleted are raised
            // through the synchronization context captured when RunWorkerAsync is called, which is
            // the UI thread here.
            Log.Write(LogLevel.DEBUG, "InitializeWorkers started");

            // ExecBW
            this.ExecBW = new System.ComponentModel.BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            this.ExecBW.DoWork += new System.ComponentModel.DoWorkEventHandler(ExecBW_DoWork);
            this.ExecBW.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(ExecBW_ProgressChanged);
            this.ExecBW.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(ExecBW_Completed);

            Log.Write(LogLevel.DEBUG, "InitializeWorkers finished");
        }

        // WORKER: Callable start, stop metric calculation means process
        private void ExecStart()
        {
            // Worker first, then the UI state. IsReady false disables every command whose test
            // includes it. The plots window opens unless the user controls it manually.
            ExecBW.RunWorkerAsync();

            VM.IsReady = false; // Disable commands
            VM.IsWorking = true;
            if (!VM.ManualPlotWindow)
            {
                VM.IsShowPlotsWindow = true;
            }
        }
        private void ExecStop()
        {
            // CancelAsync only sets CancellationPending. The wait loop in ExecBW_DoWorkItem checks
            // it every 300 ms and then stops the external process.
            ExecBW.CancelAsync();

            // The UI is re-enabled at once, without waiting for the worker; ExecBW_Completed later
            // sets the same flags again.
            VM.IsReady = true; // Re-enable commands
            VM.IsWorking = false;

            VM.OverallProgress.Reset();
            VM.OverallProgress.Stop();
        }

        // METHOD: BadFramesExtract
        private async Task BadFramesExtractAsync()
        {
            // Counts the filled (file, metric) pairs on the UI thread. With none it returns before
            // the progress bar is started. Otherwise the work moves to a pool thread. E.g. two
            // enabled files with PSNR and SSIM filled and five frames per item give a progress
            // total of 4 × 5 = 20.
            Log.Write(LogLevel.DEBUG, "BadFramesExtractAsync started");

            // Progress<T> captures the synchronization context at construction, which is the UI
            // thread here, so Inc runs there. Each report adds one step, whatever it carries.
            var Progress = new Progress<BW_State>(value => // More to UI thread
            {
                VM.OverallProgress.Inc();
            });

            // Calculate overall number of frames to be processed
            int OverallFramesNum = 0;
            for (int fileIndex = 0; fileIndex < VM.Files.Count; fileIndex++)
            {
                FileItem file = VM.FileGet(fileIndex);
                if (!file.IsExistsAndEnabled) continue;
                for (int metricIndex = 0; metricIndex < VM.Metrics.Count; metricIndex++)
                {
                    if (file.Data[metricIndex].IsFilled)
                    {
                        ++OverallFramesNum;
                    }
                }
            }
            // Returning here skips the finally below, which is fine because Start has not been
            // called yet.
            if (OverallFramesNum == 0) return;

            VM.OverallProgress.Init(OverallFramesNum * BadFramesPerItem); // Just allow progress bar move
            VM.OverallProgress.Start();

            try
            {
                // Exceptions from the pool thread come back through this await; the finally stops
                // the progress bar, and the exception goes on to the command's catch.
                await Task.Run(() =>
                {
                    BadFramesExtract_ProcessAll(Progress);
                });
            }
            finally
            {
                VM.OverallProgress.Stop();
            }

            Log.Write(LogLevel.DEBUG, "BadFramesExtractAsync finished");
        }

        /// <summary>
        /// Needs a reference with media info, a first video stream and a nonzero frame rate. For
        /// each bad frame of each filled pair it grabs one image from the distorted file and one
        /// from the reference, both at the same time offset, and copies them beside the distorted
        /// file.
        /// </summary>
        private void BadFramesExtract_ProcessAll(IProgress<BW_State> progress)
        {
            if (!VM.Ref.IsExists || VM.Ref.MediaInfo == null || !VM.Ref.MediaInfo.IsFilled || VM.Ref.MediaInfo.Video0 == null) return;

            double frameRate = VM.Ref.MediaInfo.Video0.GetFrameRate();
            // A zero frame rate would make every offset infinite, so nothing is extracted.
            if (frameRate == 0) return;

            for (int fileIndex = 0; fileIndex < VM.Files.Count; fileIndex++)
            {
                FileItem file = VM.FileGet(fileIndex);
                if (!file.IsExistsAndEnabled) continue;

                for (int metricIndex = 0; metricIndex < VM.Metrics.Count; metricIndex++)
                {
                    Metric metric = VM.Metrics[metricIndex];
                    if (!file.Data[metricIndex].IsFilled) continue;

                    Log.Write(LogLevel.DEBUG, "Getting bad frames for file " + fileIndex + ", metric " + metricIndex);

                    // Find bad frames
                    var BadFrames = metric.DataFrameItemsGetBadFrames(file.Data[metricIndex], BadFramesPerItem);

                    // Save frames
                    var BW_State = new BW_State()
                    {
                        Action = BW_Action.FRAME,
                        FileIndex = fileIndex,
                        MetricIndex = metricIndex
                    };
                    // Each frame is reported before its extraction, so the progress bar moves even
                    // when the extraction fails. i counts frames where both images were saved.
                    int i = 0;
                    foreach (LowestArrayPair BadFrame in BadFrames)
                    {
                        BW_State.Frame = i;
                        progress.Report(BW_State);

                        // Offset in seconds is the skip plus frame index divided by rate: skip 2,
                        // frame 150, 25 fps give 2 + 6 = 8.0.
                        double offset = (VM.Skip == null ? 0 : VM.Skip.Value) + BadFrame.Frame / frameRate;
                        string FN = BadFrameExtract(file, BadFramesExt, offset);
                        if (!string.IsNullOrEmpty(FN))
                        {
                            // The frame index is padded to six digits, 150 → "000150". Overwrite
                            // is on, so a repeated extraction replaces earlier images, and the
                            // temporary file is deleted after the copy.
                            File.Copy(FN, file.FS + "." + metric.Name + ".bf" + string.Format("{0:000000}", BadFrame.Frame) + "." + BadFramesExt, true);
                            File.Delete(FN);

                            // The reference image is taken only when the distorted one was saved,
                            // and gets the "-ref" suffix so the two sort side by side.
                            FN = BadFrameExtract(VM.Ref, BadFramesExt, offset);
                            if (!string.IsNullOrEmpty(FN))
                            {
                                File.Copy(FN, file.FS + "." + metric.Name + ".bf" + string.Format("{0:000000}", BadFrame.Frame) + "-ref." + BadFramesExt, true);
                                File.Delete(FN);

                                ++i;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs the file and offset, then returns the result of FF.BadFrameExtract, which the
        /// caller treats as a file to copy when it is not null or empty.
        /// </summary>
        private string BadFrameExtract(FileItem file, string ext, double offset)
        {
            Log.Write(LogLevel.DEBUG, "Extracting frame for file: " + file.FS + ", offset: " + offset);

            return FF.BadFrameExtract(file, ext, offset);
        }

        /// <summary>
        /// Runs on the worker thread; an exception that escapes here reaches ExecBW_Completed as
        /// e.Error.
        /// </summary>
        private void ExecBW_DoWork(object sender, DoWorkEventArgs e)
        {
            Log.Write(LogLevel.DEBUG, "ExecBW started");
            ExecBW_DoWorkAll(e);
        }
        /// <summary>
        /// Runs on the UI thread when the worker ends, whether it finished, was cancelled or
        /// failed. It finishes the plots and statistics and re-enables the UI. It may then save
        /// results and may exit the program.
        /// </summary>
        private void ExecBW_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // First, handle the case where an exception was thrown.
            if (e.Error != null)
            {
                Log.Write(LogLevel.ERROR, "ERROR: ExecBW finished: " + e.Error.Message);
            }
            else if (e.Cancelled)
            {
                Log.Write(LogLevel.DEBUG, "ExecBW finished (CANCEL)");
            }
            else
            {
                Log.Write(LogLevel.DEBUG, "ExecBW finished (OK)");
            }

            VM.AxesFixIncomplete();

            VM.PlotsRedraw();

            Log.Close();
            VM.IsReady = true;
            VM.IsWorking = false;

            VM.OverallProgress.Stop();
            VM.OverallProgress.Reset();

            VM.ValuesStatsUpdate();

            // IsReady is set true above first; ResultsSaveCmd's test includes it and would
            // otherwise always fail here.
            if (VM.ResultsSaveCmd.CanExecute(null))
            {
                bool save;
                string saveFS = null;

                // A command-line auto run that asks for saving uses the argument path. Otherwise
                // the user's AutoSaveResults flag decides. An empty path falls to
                // VM.AutoSaveResultsFS, and ResultsSave falls back further to
                // GetAutoSaveResultsFS.
                if (AutoRun && ArgsOptions.IsFilled && ArgsOptions.SaveResults)
                {
                    save = true;
                    saveFS = ArgsOptions.AutoSaveResultsFS;
                }
                else
                {
                    save = VM.AutoSaveResults;
                }
                if (save)
                {
                    ResultsSave(string.IsNullOrEmpty(saveFS) ? VM.AutoSaveResultsFS : saveFS);
                }
            }

            // Arguments asking to run and exit close the program after the first run; otherwise
            // the auto-run flag is cleared so later runs count as manual.
            if (ArgsOptions.IsFilled && ArgsOptions.Run && ArgsOptions.Exit)
            {
                VM.ExitCmd.Execute(null);
            }
            else
            {
                AutoRun = false;
                VM.RefreshUI();
            }
        }
        /// <summary>
        /// UserState is the BW_State built in ExecBW_ReportProgress; the percentage is unused.
        /// </summary>
        private void ExecBW_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ExecBW_UIAction((BW_State)e.UserState);
        }

        // WORKER: Metrics calculation
        private void ExecBW_DoWorkAll(DoWorkEventArgs doWorkerEventArgs)
        {
            // Metrics form the outer loop and files the inner one, so each metric runs over all
            // files before the next metric starts. Disabled metrics and files that are not ready
            // are skipped. An error moves on to the next file; a cancel marks the worker cancelled
            // and stops everything.
            VM.ValuesStatsClear();

            // Progress is sized from the metric list and the count of files that exist, are
            // enabled and ready.
            VM.OverallProgress.Init(VM.Metrics, VM.FilesCountExistAndEnableAndReady());
            VM.OverallProgress.Start();

            for (int metricIndex = 0; metricIndex < VM.Metrics.Count; metricIndex++)
            {
                if (!VM.Metrics[metricIndex].IsEnabled) continue;
                int fileNum = 0;
                for (int fileIndex = 0; fileIndex < VM.Files.Count; fileIndex++)
                {
                    FileItem file = VM.FileGet(fileIndex);
                    if (!file.IsReady) continue;

                    if (ExecBW_DoWorkItem(metricIndex, fileIndex, fileNum) == BW_Status.CANCELLED)
                    {
                        doWorkerEventArgs.Cancel = true;
                        return;
                    }

                    // fileNum counts processed files within one metric and restarts at 0 for the
                    // next, so "0" in FILE_STARTED marks a metric's first file.
                    fileNum++;
                }
            }
        }

        /// <summary>
        /// Runs one external process for one file and metric. stdout lines are parsed into frame
        /// data, stderr lines go to the metric, and the process is polled for cancellation. A
        /// normal exit then parses the totals. The status and the progress reports go back to the
        /// loop.
        /// </summary>
        private BW_Status ExecBW_DoWorkItem(int metricIndex, int fileIndex, int fileNum)
        {
            FileItem file = VM.FileGet(fileIndex);
            string value = file.ValueGet(metricIndex);

            // A file that already has a non-error value is not recalculated. An error value
            // ("ERROR:" and the message), or an empty one, is retried.
            if (!string.IsNullOrEmpty(value) && !value.StartsWith("ERROR"))
            {
                ExecBW_ReportProgress(metricIndex, fileIndex, BW_Action.FILE_FINISHED);
                return BW_Status.SKIPPED;
            }

            // fileNum goes out as the state's Value string; the UI switches the metric tab when it
            // is "0".
            ExecBW_ReportProgress(metricIndex, fileIndex, BW_Action.FILE_STARTED, null, fileNum.ToString());

            Metric metric = VM.Metrics[metricIndex];
            var data = file.Data[metricIndex];
            // The data is prepared with the metric's temporary file path for this file; Cleanup at
            // the end of this method pairs with it.
            data.Prepare(metric.TempFileGetFS(file.FS));

            // A null skip or duration is passed as 0.
            var Args = metric.ArgsGet(file, VM.Ref, data.LogFS, VM.ScalingMethod, VM.Skip == null ? 0 : VM.Skip.Value, VM.Duration == null ? 0 : VM.Duration.Value);
            Log.WriteCommand(Args);

            // FramesLogBuildFileSpec returns null when frame logging is off, and the logger is
            // then built with a null path.
            FramesLogger = new Logger(LogLevel.DEBUG, FramesLogBuildFileSpec(metricIndex, fileIndex), false);

            Process Exec = new Process();
            {
                // Runs from the application folder, so relative paths in the arguments resolve
                // there. UseShellExecute must be false to redirect the streams.
                Exec.StartInfo.FileName = FF.Executable;
                Exec.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                Exec.StartInfo.UseShellExecute = false;
                Exec.EnableRaisingEvents = false;
                Exec.StartInfo.CreateNoWindow = true;
                Exec.StartInfo.Arguments = Args;

                Exec.StartInfo.RedirectStandardOutput = true;
                // This handler runs on a thread-pool thread, not the UI thread; it updates the
                // metric data directly and reaches the UI only through ExecBW_ReportProgress. The
                // null or empty line seen at end of stream is skipped.
                Exec.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        Debug.WriteLine("StdOut: " + e.Data);
                        // A line that does not parse as frame metrics gives null and is ignored; a
                        // parsed line is stored, then logged and reported when it yields a frame
                        // number.
                        var FrameMetricsDictionary = metric.FrameItemParse(data, e.Data);
                        if (FrameMetricsDictionary != null)
                        {
                            // Update file data
                            var FrameNo = metric.DataFrameItemsSet(data, FrameMetricsDictionary);

                            // Update UI
                            if (FrameNo != null)
                            {
                                FramesLogger.LogCSV(FrameMetricsDictionary, FrameNo.Value, "frame", '\t');
                                ExecBW_ReportProgress(metricIndex, fileIndex, BW_Action.FRAME, FrameNo);
                            }
                        }
                    }
                });

                Exec.StartInfo.RedirectStandardError = true;
                // stderr is handed to the metric, which may collect it for the error message and
                // may return a frame number for progress.
                Exec.ErrorDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        Debug.WriteLine("StdErr: " + e.Data);
                        var FrameNo = metric.StdErrLineProcess(data, e.Data);
                        if (FrameNo != null)
                        {
                            ExecBW_ReportProgress(metricIndex, fileIndex, BW_Action.FRAME, FrameNo);
                        }
                    }
                });
            }

            var Status = BW_Status.OK;
            int? ExitCode = null;
            try
            {
                bool AbortFlag = false;

                // Reading starts only after Start, since BeginOutputReadLine needs a running
                // process with redirected streams.
                Exec.Start();
                // The priority is set right after Start. A process that has already exited
                // cannot take it, and its run goes on as usual.
                try
                {
                    Exec.PriorityClass = ProcessPriorityClass.BelowNormal;
                }
                catch (InvalidOperationException)
                {
                }
                Exec.BeginOutputReadLine();
                Exec.BeginErrorReadLine();

                // Wait loop
                do
                {
                    //Check cancellation request
                    if (ExecBW.CancellationPending)
                    {
                        Log.Write(LogLevel.DEBUG, "Cancellation request received");
                        AbortFlag = true;

                        Exec.CancelOutputRead();
                        Exec.CancelErrorRead();

                        break;
                    }
                } while (!Exec.WaitForExit(300));

                // Stop proc if aborted
                if (AbortFlag)
                {
                    // CloseMainWindow returns false for a process with no main window, as with
                    // CreateNoWindow, and then Kill ends it.
                    Log.Write(LogLevel.DEBUG, "Closing external program...");
                    if (Exec.CloseMainWindow())
                    {
                        Log.Write(LogLevel.DEBUG, "External program closed successfully");
                    }
                    else
                    {
                        Log.Write(LogLevel.DEBUG, "External program closing failed. Killing it");
                        Exec.Kill();
                    }

                    // Waits for the process to end before it is disposed and its data is cleared
                    // below.
                    Exec.WaitForExit();

                    ExecBW_ReportProgress(metricIndex, fileIndex, BW_Action.FILE_CANCELLED);
                    Status = BW_Status.CANCELLED;
                }
                else
                {
                    // The untimed WaitForExit after the timed one returned true also waits for the
                    // asynchronous output handlers to finish, so every stdout line is stored
                    // before parsing.
                    Exec.WaitForExit();
                    // Refresh reloads the cached process state before HasExited and ExitCode are
                    // read.
                    Exec.Refresh();

                    if (Exec.HasExited)
                    {
                        ExitCode = Exec.ExitCode;
                    }

                    Log.Write(LogLevel.DEBUG, "Exited (status: " + ExitCode + ")");
                    // A null ExitCode also differs from 0, so a process whose exit could not be
                    // read is treated as failed. The thrown stderr text becomes the file's error
                    // value through the catch below.
                    if (ExitCode != 0)
                    {
                        throw new InvalidOperationException(data.StdErrGet());
                    }

                    // Evaluate resulting metrics & length
                    var metricsList = metric.FrameItemsParse(data);
                    if (metricsList != null)
                    {
                        // The parsed per-frame items are written to the frames CSV keyed by the
                        // metric's frame number key, stored in the data, and added to the plot
                        // series.
                        FramesLogger.LogCSV(metricsList, metric.FrameNoKey, '\t');

                        // Save metrics dictionaries
                        metric.DataFramesItemsSet(data, metricsList);

                        VM.SerieAddPoints(metricIndex, file, metric.DataFrameItemsGet(data).ToArray());
                    }

                    // Get metrics values from StdOut
                    var valueDictionary = metric.ItemParse(data);
                    // Summary values get the options they were computed with (skip, duration and
                    // metric options), which ResultsSave writes out later.
                    if (valueDictionary != null)
                    {
                        data.ItemsSet(valueDictionary, new MetricDataOptions(VM.Skip, VM.Duration, metric.MetricOptions));
                    }

                    ExecBW_ReportProgress(metricIndex, fileIndex, BW_Action.FILE_FINISHED);
                }
            }
            catch (Exception e)
            {
                // A null ExitCode prints as an empty string. The reported message becomes an
                // "ERROR:" value, which the next run retries.
                Log.Write(LogLevel.ERROR, ExitCode.ToString(), VM.Ref.FS, file.FS, e.Message);
                ExecBW_ReportProgress(metricIndex, fileIndex, BW_Action.FILE_ERROR, null, e.Message);
                Status = BW_Status.ERROR;
            }

            Log.Write(LogLevel.DEBUG, "External program finished");
            // Runs after success, cancel or a caught error, so the process, the frames log and the
            // temporary data are released in each of those cases.
            Exec.Dispose();
            FramesLogger.Close();

            data.Cleanup();

            return Status;
        }

        private void ExecBW_ReportProgress(int metricIndex, int fileIndex, BW_Action action, int? frame = null, string value = null)
        {
            // Percent is always 0. Each call builds a new state object, since the UI thread reads
            // it later, after the worker may have moved on.
            ExecBW.ReportProgress(0, new BW_State() { Action = action, MetricIndex = metricIndex, FileIndex = fileIndex, Frame = frame, Value = value });
        }

        /// <summary>
        /// UI-thread side of the worker reports, chosen by the action: per-file start, finish,
        /// cancel and error handling, and per-frame updates. Each finish, cancel or error advances
        /// the file count of the overall progress.
        /// </summary>
        private void ExecBW_UIAction(BW_State state)
        {
            var MetricIndex = state.MetricIndex;
            var FileIndex = state.FileIndex;
            Metric metric = VM.Metrics[MetricIndex];
            FileItem file = VM.FileGet(FileIndex);
            MetricData data = file.Data[MetricIndex];

            switch (state.Action)
            {
                // Scrolls the list to the file, shows "…" as its value, clears its series, weights
                // the progress by the metric, and records the processor time.
                case BW_Action.FILE_STARTED:
                    Log.Write(LogLevel.DEBUG, "MatricCalcUIAction: STARTED: " + state.Value);

                    listviewFiles.ScrollIntoView(file);
                    if (state.Value == "0")
                    {
                        VM.SelectedMetricTabIndex = MetricIndex;
                    }
                    VM.FileMetricValueSet(FileIndex, MetricIndex, "…");
                    VM.SerieClear(MetricIndex, file);
                    VM.OverallProgress.CurrentWeightSet(metric);
                    // This is processor time used by this process, not by the external program or
                    // wall-clock time.
                    startTime = Process.GetCurrentProcess().TotalProcessorTime;
                    break;
                case BW_Action.FILE_FINISHED:
                    Log.Write(LogLevel.DEBUG, "MatricCalcUIAction: FINISHED");

                    // startTime is not reset after use; it stays zero only until the first
                    // FILE_STARTED, so a file skipped before any start has no elapsed time.
                    TimeSpan? Elapsed = null;
                    if (startTime != TimeSpan.Zero)
                    {
                        Elapsed = Process.GetCurrentProcess().TotalProcessorTime - startTime;
                    }

                    // The cell shows the metric value computed by the worker, then the per-file
                    // statistics are refreshed.
                    VM.FileMetricValueSet(FileIndex, MetricIndex, metric.DataValueGet(data), Elapsed);
                    VM.FileMetricCalcStats(FileIndex, MetricIndex);

                    // update plot
                    int? MaximumXNew = metric.DataFrameMaxGet(data);
                    // Without a last frame number the plot is left as is; with one the X axis may
                    // grow before the series is redrawn.
                    if (MaximumXNew != null)
                    {
                        if (VM.AxisXMaximumSet(MetricIndex, MaximumXNew))
                        {
                            VM.AxesRedraw();
                        }
                        VM.SerieRedraw(MetricIndex, file, null, true);
                    }
                    // calculate progress by the file
                    VM.OverallProgress.IncFile();
                    if (MaximumXNew != null)
                    {
                        // Frames are numbered from 0, so a last index of 249 gives 250 frames.
                        VM.OverallProgress.FramesTotalSet(MaximumXNew.Value + 1); // actual files frames length
                    }
                    break;
                case BW_Action.FILE_CANCELLED:
                    Log.Write(LogLevel.DEBUG, "MatricCalcUIAction: CANCELLED");
                    // The value and data are cleared, so a cancelled file has no value and the
                    // next run calculates it again.
                    VM.FileMetricValueSet(FileIndex, MetricIndex, null);

                    data.Clear();

                    VM.SerieClear(MetricIndex, file);
                    VM.AxesRedraw();
                    VM.SerieRedraw(MetricIndex, file, null, true);

                    // Calculate progress by the file
                    VM.OverallProgress.IncFile();
                    break;
                case BW_Action.FILE_ERROR:
                    Log.Write(LogLevel.DEBUG, "MatricCalcUIAction: ERROR: " + state.Value);
                    // The "ERROR:" prefix is what ExecBW_DoWorkItem checks to retry this file on
                    // the next run.
                    VM.FileMetricValueSet(FileIndex, MetricIndex, "ERROR:\n" + state.Value);

                    // Calculate progress by the file
                    VM.OverallProgress.IncFile();
                    break;
                case BW_Action.FRAME:
                    if (state.Frame != null)
                    {
                        int frame = state.Frame.Value;
                        // The cell shows progress as "Frame N" until the final value arrives.
                        VM.FileMetricValueSet(FileIndex, MetricIndex, "Frame " + frame);

                        // A point is added only when the data holds a value for this frame.
                        double? value = metric.DataFrameItemValueGet(data, frame);
                        if (value != null)
                        {
                            VM.SerieAddPoint(MetricIndex, file, frame, val: (double)value);
                            // The plot is redrawn only every PlotUpdateSpeedFrame frames while the
                            // plots window is shown; with 25 it redraws at 25, 50, 75…, never at
                            // frame 0, and never when the setting is 0.
                            if (frame > 0 && VM.IsShowPlotsWindow && VM.PlotUpdateSpeedFrame > 0 && frame % VM.PlotUpdateSpeedFrame == 0)
                            {
                                if (VM.AxisXMaximumSet(MetricIndex, frame))
                                {
                                    VM.AxesRedraw();
                                }
                                VM.SerieRedraw(MetricIndex, file, null, true);
                            }
                        }

                        // Calc progress by current frame
                        VM.OverallProgress.FramesProcessedSet(frame + 1);
                    }
                    break;
            }
        }

        /// <summary>
        /// With a project "dir\run.ffmproj" this gives "dir\run.Results.csv"; without a project it
        /// gives the default path.
        /// </summary>
        private string GetAutoSaveResultsFS()
        {
            if (!string.IsNullOrEmpty(VM.ProjectFS))
            {
                return DirGet(VM.ProjectFS) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(VM.ProjectFS) + ".Results.csv";
            }
            return SaveResultsDefaultFS;
        }

        /// <summary>
        /// A null or empty path means the executable's own path, so the result is the application
        /// folder.
        /// </summary>
        private static string DirGet(string fs = null)
        {
            if (string.IsNullOrEmpty(fs))
            {
                fs = Process.GetCurrentProcess().MainModule.FileName;
            }
            return Path.GetDirectoryName(fs);
        }

        /// <summary>
        /// With "dir\app.exe", "log" gives "dir\app.log" and "Results.csv" gives
        /// "dir\app.Results.csv".
        /// </summary>
        private static string BuildFileSpec(string ext)
        {
            string FN = Process.GetCurrentProcess().MainModule.FileName;
            return DirGet(FN) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(FN) + "." + ext;
        }

        private string CSVFileSaveDialog(string title)
        {
            // Starting path priority: the auto-save path, then the last saved path, then the
            // default.
            var FileName = string.IsNullOrEmpty(VM.AutoSaveResultsFS) ? (string.IsNullOrEmpty(VM.SaveResultsFS) ? SaveResultsDefaultFS : VM.SaveResultsFS) : VM.AutoSaveResultsFS;
            var fileDialog = new WinForms.SaveFileDialog()
            {
                Filter = "Text Files|*.csv;*.txt;*.log|All files|*.*",
                OverwritePrompt = false,
                DefaultExt = "csv",
                Title = title,
                InitialDirectory = Path.GetDirectoryName(FileName),
                FileName = Path.GetFileName(FileName)
            };

            // Set before the modal dialog so the first mouse event after it closes is ignored.
            IsFileDialogJustFinished = true;
            WinForms.DialogResult result = fileDialog.ShowDialog();

            return result != WinForms.DialogResult.OK ? null : fileDialog.FileName;
        }

        /// <summary>
        /// Starts at the application folder; a cancel returns null.
        /// </summary>
        private string DirBrowserDialog(string description = null)
        {
            var dialog = new WinForms.FolderBrowserDialog()
            {
                Description = description,
                SelectedPath = DirGet(),
                RootFolder = Environment.SpecialFolder.MyComputer
            };

            IsFileDialogJustFinished = true;
            var result = dialog.ShowDialog();

            return result != WinForms.DialogResult.OK ? null : dialog.SelectedPath;
        }

        private void ImageFileSaveDialog(string title, Action<string> fnSave, string fs = null)
        {
            // The default extension follows the suggested name: "chart.svg" gives "svg", and no
            // name gives "png".
            string DefaultExt = string.IsNullOrEmpty(fs) ? "png" : Path.GetExtension(fs).TrimStart('.');
            string Format = "PNG files|*.png|SVG files|*.svg|All files|*.*";
            SaveFileDialog fileDialog = new SaveFileDialog
            {
                Filter = Format,
                RestoreDirectory = true,
                OverwritePrompt = true,
                DefaultExt = DefaultExt,
                Title = title
            };
            if (!string.IsNullOrEmpty(fs))
            {
                fileDialog.FileName = Path.GetFileName(fs);
            }

            IsFileDialogJustFinished = true;
            if (fileDialog.ShowDialog() == true)
            {
                try
                {
                    // The callback does the actual writing; its failure is logged and the dialog
                    // just closes.
                    fnSave(fileDialog.FileName);
                }
                catch (Exception e)
                {
                    Log.Write(LogLevel.ERROR, "Cannot save image file " + fileDialog.FileName + ": " + e.Message);
                }
            }
        }

        private void MediaFilesOpenDialog(string title, bool multiple = false)
        {
            // The config's list is used when it passes VideoListRegexp; an invalid list is logged
            // and replaced by the built-in one below.
            string VideoListFilter = this.ProgramConfig.VideoFilesList.Trim();
            if (!string.IsNullOrEmpty(VideoListFilter) && !VideoListRegexp.Match(VideoListFilter).Success)
            {
                VideoListFilter = null;
                Log.Write(LogLevel.WARNING, "VideoFilesList specified in conf has invalid format and ignored");
            }
            if (string.IsNullOrEmpty(VideoListFilter))
            {
                VideoListFilter = "*.264;*.avi;*.avs;*.h264;*.hevc;*.m2ts;*.m4v;*.mkv;*.mov;*.mp4;*.mpeg;*.mpg;*.mts;*.mxf;*.ts;*.webm"; // https://ffmpeg.org/general.html#File-Formats
            }

            OpenFileDialog fileDialog = new OpenFileDialog
            {
                Filter = "Video Files|" + VideoListFilter + "|All files|*.*",
                RestoreDirectory = true,
                Multiselect = multiple,
                Title = title
            };

            IsFileDialogJustFinished = true;
            // Multiselect adds every chosen file to the list; single selection sets the reference
            // path.
            if (fileDialog.ShowDialog() == true)
            {
                if (multiple)
                {
                    foreach (var FileName in fileDialog.FileNames)
                    {
                        VM.FileAdd(FileName, true);
                    }
                }
                else
                {
                    VM.RefFS = fileDialog.FileName;
                }
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when cancelled.
        /// </summary>
        private string ProjectFileOpenDialog(string title)
        {
            var fileDialog = new OpenFileDialog()
            {
                Filter = "Project Files|*." + FFMetricsProjExt + "|All files|*.*",
                RestoreDirectory = true,
                Title = title
            };

            IsFileDialogJustFinished = true;
            return fileDialog.ShowDialog() != true ? null : fileDialog.FileName;
        }

        /// <summary>
        /// Asks before overwriting and adds the project extension when none is typed; returns null
        /// when cancelled.
        /// </summary>
        private string ProjectFileSaveDialog(string title)
        {
            var fileDialog = new WinForms.SaveFileDialog()
            {
                Filter = "Project Files|*." + FFMetricsProjExt + "|All files|*.*",
                RestoreDirectory = true,
                OverwritePrompt = true,
                DefaultExt = FFMetricsProjExt,
                Title = title
            };

            IsFileDialogJustFinished = true;

            return fileDialog.ShowDialog() != WinForms.DialogResult.OK ? null : fileDialog.FileName;
        }

        /// <summary>
        /// Returns false for an empty path or a failed load, and leaves the current options
        /// untouched then.
        /// </summary>
        private bool ProjectFileOpen(string fs)
        {
            if (string.IsNullOrEmpty(fs)) return false;

            var Options = OptionsLoad(fs);
            if (Options == null) return false;

            VM.OptionsSet(Options, false);
            return true;
        }

        /// <summary>
        /// Returns null for an empty path or when loading throws; the error is logged.
        /// </summary>
        private ProgramOptions OptionsLoad(string fs)
        {
            ProgramOptions Result = null;
            if (string.IsNullOrEmpty(fs)) return Result;

            try
            {
                Result = ProgramOptions.LoadFromFile(fs);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Cannot load project file " + fs + ": " + e.Message);
            }
            return Result;
        }

        /// <summary>
        /// Returns true only when the options were written.
        /// </summary>
        private bool ProjectFileSave(string fs)
        {
            try
            {
                var Options = VM.OptionsGet();
                Options.SaveToFile(fs);
                // The dirty flag is cleared only after a write that did not throw.
                VM.OptionsDirtySet(false);
                return true;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "Cannot save project file " + fs + ": " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Null when frame logging is off. Otherwise the CSV goes beside the media file, or into
        /// the chosen folder: "clip.mp4" with PSNR gives "clip.mp4.PSNR.csv".
        /// </summary>
        private string FramesLogBuildFileSpec(int metricIndex, int fileIndex)
        {
            if (!VM.LogFrames)
            {
                return null;
            }
            FileItem file = VM.FileGet(fileIndex);
            Metric metric = VM.Metrics[metricIndex];
            return (string.IsNullOrEmpty(VM.LogFramesDir) ? file.FS : (VM.LogFramesDir + "/" + file.FN)) + "." + metric.Name + ".csv";
        }

        // Window event handlers
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The plots window is not stored; setting Owner keeps it in this window's
            // OwnedWindows.
            new PlotsWindow { Owner = this, DataContext = VM };
            // Slow setup runs off the UI thread: probing the external program, marking metric
            // availability and building the VMAF models. Changes to metric models and options are
            // sent to the UI thread with Dispatcher.Invoke. IsReady is set last, which requeries
            // the commands.
            Task.Run(() =>
            {
                // FFMpeg information acquire
                VM.OverallProgress.Show("Getting FFMpeg version info");
                VM.FFInfo.Load();

                VM.MetricGetByName("PSNR").IsAvailable = VM.FFInfo.IsSupported("PSNR");
                VM.MetricGetByName("SSIM").IsAvailable = VM.FFInfo.IsSupported("SSIM");
                if (VM.FFInfo.IsSupported("VMAF"))
                {
                    var VMAFMetric = (MetricVMAF)VM.MetricGetByName("VMAF");
                    VMAFMetric.IsRelativePath = VM.FFInfo.IsLocal;
                    var VMAFModels = VMAFMetric.ModelsListBuild(VM.OverallProgress);
                    // With no VMAF models found, VMAF is marked unsupported, so its reset command
                    // stays disabled.
                    if (VMAFModels.Count == 0)
                    {
                        Log.Write(LogLevel.WARNING, "VMAF metric initialization failed");
                        VM.FFInfo.MetricSupportSet("VMAF", false);
                    }
                    else
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            VMAFMetric.ModelsSet(VMAFModels);
                        });
                    }
                }

                VM.OverallProgress.Show("Assigning program options");

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    VM.OptionsSet(ProgramOptions, false);
                });

                VM.OverallProgress.Hide();

                // Triggers the PropertyChanged handler from the constructor, which posts RefreshUI
                // to the UI thread.
                VM.IsReady = true;

                if (ArgsOptions.IsFilled && ArgsOptions.Run)
                {
                    // For a command-line run an action is stored in VM.BW_OnComplete. It clears
                    // itself before anything else, so it starts at most one run, and it starts
                    // only when ExecStartCmd can execute.
                    VM.BW_OnComplete = new Action(() =>
                    {
                        VM.BW_OnComplete = null;
                        if (VM.ExecStartCmd.CanExecute(null))
                        {
                            AutoRun = true;
                            VM.ExecStartCmd.Execute(null);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// An empty path falls back to GetAutoSaveResultsFS. The header row is written only when
        /// logger.IsEmpty() is true. Then one row is written per existing, enabled file, with three
        /// metric column groups. The logger is closed even when writing throws.
        /// </summary>
        private void ResultsSave(string fs = null, bool withVersions = true)
        {
            if (string.IsNullOrEmpty(fs))
            {
                fs = GetAutoSaveResultsFS();
            }
            Logger logger = new Logger(LogLevel.DEBUG, fs, true);

            try
            {
                var KeysOrdered = new System.Collections.Generic.List<string>() { "MeanA", "MeanH", "Min", "Max", "StdDevP" };

                // The expected column count is 1 + 3 metrics × (3 + 5 keys) + 3 option columns + Frame
                // + Bitrate + FileSpec + 2 version columns = 33.
                int ExpectedCap = 1 + (3 * (3 + KeysOrdered.Count)) + 3 + 1 + 1 + 1 + 2;
                if (logger.IsEmpty())
                {
                    var Fields = new System.Collections.Generic.List<string>(ExpectedCap)
                    {
                        "DateTime"
                    };

                    // Three metric groups are always written; a missing metric is filled with
                    // empty cells so the later columns keep their place.
                    for (int i = 0; i < 3; i++)
                    {
                        if (i < VM.Metrics.Count)
                        {
                            var MetricName = VM.Metrics[i].Name;
                            Fields.Add(MetricName + "-DateTime");
                            Fields.Add(MetricName + "-Value");
                            foreach (var KeyName in KeysOrdered)
                            {
                                Fields.Add(MetricName + "-" + KeyName);
                            }
                        }
                        else
                        {
                            Fields.Add("");
                            foreach (var _ in KeysOrdered)
                            {
                                Fields.Add("");
                            }
                        }
                    }

                    // Assumes three metrics, as the constructor creates.
                    for (int i = 0; i < 3; i++)
                    {
                        Fields.Add(VM.Metrics[i].Name + "-Options");
                    }

                    Fields.Add("Frame");
                    Fields.Add("Bitrate");
                    Fields.Add("FileSpec");

                    if (withVersions)
                    {
                        Fields.Add("FFMetrics");
                        Fields.Add("FFMpeg");
                    }

                    logger.Log(Fields, '\t', false);
                }

                // Both versions are read once and repeated in every row.
                var FFMetricsVerData = ProgramInfo.Version;
                var FFMpegVerData = VM.FFInfo.Version;

                for (int fileIndex = 0; fileIndex < VM.Files.Count; fileIndex++)
                {
                    var file = VM.FileGet(fileIndex);
                    // Files that are missing or disabled get no row.
                    if (!file.IsExistsAndEnabled) continue;

                    var Fields = new System.Collections.Generic.List<string>(ExpectedCap);
                    for (int metricIndex = 0; metricIndex < 3; metricIndex++)
                    {
                        if (metricIndex < VM.Metrics.Count)
                        {
                            MetricData data = file.Data[metricIndex];
                            // The time is written only when the data is filled; the value uses the
                            // invariant culture, so the decimal point is "." in any locale.
                            Fields.Add(data.IsFilled ? data.DT?.ToString("yyyy-MM-dd HH:mm:ss") : "");
                            Fields.Add(VM.Metrics[metricIndex].DataValueGet(data)?.ToString(CultureInfo.InvariantCulture));

                            var item = file.MValues[metricIndex];
                            foreach (var KeyName in KeysOrdered)
                            {
                                // Each statistic is read from the file's values by its property
                                // name and given six decimals: 0.9876543 gives "0.987654"; a
                                // missing value stays empty.
                                Fields.Add(Helpers.GetPropertyValue<double?>(item, KeyName)?.ToString("0.000000", CultureInfo.InvariantCulture));
                            }
                        }
                        else
                        {
                            Fields.Add("");
                            Fields.Add("");

                            foreach (var KeyName in KeysOrdered)
                            {
                                Fields.Add("");
                            }
                        }
                    }

                    for (int i = 0; i < 3; i++)
                    {
                        // Options the values were computed with, one column per metric.
                        Fields.Add(file.Data[i]?.DataOptions?.ToString());
                    }

                    Fields.Add(file.MediaInfo?.Video0?.ToString((VideoStreamToStringMode?)null));
                    Fields.Add(file.MediaInfo?.BitRate?.Value.ToString());
                    Fields.Add(file.FS);

                    if (withVersions)
                    {
                        Fields.Add(FFMetricsVerData);
                        Fields.Add(FFMpegVerData);
                    }

                    logger.Log(Fields);
                }
            }
            finally
            {
                logger.Close();
            }
        }

        /// <summary>
        /// A drag start point is recorded only when there is something to drag: at least two files
        /// in the list, or a reference path in the text box. Otherwise startPoint keeps its old
        /// value.
        /// </summary>
        private void Control_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender is ListView && VM.Files.Count <= 1) || (sender is TextBox && string.IsNullOrEmpty(VM.RefFS))) return;
            startPoint = e.GetPosition(null);
        }

        /// <summary>
        /// Starts an internal drag once the left button is held and the mouse has moved far enough.
        /// A list row drag carries its FileItem; a text box drag carries the reference.
        /// </summary>
        private void Control_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsFileDialogJustFinished)
            {
                IsFileDialogJustFinished = false;
                return;
            }

            // Get the current mouse position
            Point mousePos = e.GetPosition(null);
            Vector diff = startPoint - mousePos;

            // No drag until the move reaches the system minimum on either axis: with a 4-pixel
            // minimum, a move of (3, 3) is ignored and (5, 0) starts a drag.
            if (e.LeftButton != MouseButtonState.Pressed || (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)) return;

            if (sender is ListView)
            {
                if (DragInProgress) return;
                var lv = sender as ListView;
                ListViewItem lvi = Helpers.FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);

                if (lvi == null) return;

                // The row container is mapped back to its FileItem; a container with no item ends
                // the drag attempt.
                var lviData = (FileItem)lv.ItemContainerGenerator.ItemFromContainer(lvi);
                if (lviData == null) return;

                // The selected index is taken as the source index; PreviewDrop uses it to move or
                // swap.
                dragFileIndex = listviewFiles.SelectedIndex;

                DataObject dragData = new DataObject("FileItem", lviData);
                try
                {
                    DragInProgress = true;
                    DragItem = lvi;
                    // Invoke from the UI thread runs DoDragDrop at once. DragDrop.DoDragDrop
                    // returns only when the drag ends, so DragInProgress stays true for the whole
                    // drag.
                    Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ParameterizedThreadStart(DoDragDrop), dragData);
                }
                catch (InvalidOperationException)
                {
                    DragInProgress = false;
                }
                finally
                {
                    DragInProgress = false;
                }
                DragItem = null;
            }
            else if (sender is TextBox)
            {
                if (string.IsNullOrEmpty(VM.RefFS)) return;
                var textBox = sender as TextBox;

                // -1 marks the reference as the drag source.
                dragFileIndex = -1;

                DataObject dragData = new DataObject("FileItem", VM.Ref);
                DragDrop.DoDragDrop(textBox, dragData, DragDropEffects.Move);
            }
        }
        /// <summary>
        /// Static callback for Dispatcher.Invoke; it reads the static DragItem set just before the
        /// call.
        /// </summary>
        private static void DoDragDrop(object data)
        {
            if (DragItem != null)
            {
                DragDrop.DoDragDrop(DragItem, data, DragDropEffects.Move);
            }
        }

        private void Control_DragEnter(object sender, DragEventArgs e)
        {
            // cannot be removed!
        }

        /// <summary>
        /// Sets the allowed effect for both kinds of drag. Internal FileItem drags need a pending
        /// source and a reference path; external file drops are always handled.
        /// </summary>
        private void Control_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent("FileItem"))
            {
                if (dragFileIndex == null || string.IsNullOrEmpty(VM.RefFS)) return;
                e.Handled = true;
                // Dragging the reference onto its own text box is refused; any other internal
                // target is a move.
                e.Effects = sender is TextBox && dragFileIndex == -1 ? DragDropEffects.None : DragDropEffects.Move;
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Handled = true;
                // The text box accepts one dropped file only, the list any number.
                e.Effects = sender is TextBox && (e.Data.GetData(DataFormats.FileDrop) as string[]).Length > 1 ? DragDropEffects.None : DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Applies a drop. On the list, an internal drag moves a file or swaps it with the
        /// reference, and dropped files are added. On the text box, a list drag swaps with the
        /// reference and a single dropped file becomes the reference.
        /// </summary>
        private void Control_PreviewDrop(object sender, DragEventArgs e)
        {
            if (IsFileDialogJustFinished)
            {
                IsFileDialogJustFinished = false;
                return;
            }
            if (sender is ListView)
            {
                if (e.Data.GetDataPresent("FileItem"))
                {
                    if (dragFileIndex == null) return;
                    int dragIndex = dragFileIndex.Value;
                    // Cleared before the checks below, so a drop that returns early also ends the
                    // pending drag.
                    dragFileIndex = null;

                    ListViewItem lvi = Helpers.FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
                    if (lvi == null) return;

                    var lv = sender as ListView;
                    var dropData = (FileItem)lv.ItemContainerGenerator.ItemFromContainer(lvi);
                    if (dropData == null) return;

                    // The display order is made the default first, so IndexOf and FileMove use the
                    // order shown on screen.
                    VM.FilesSetDisplayOrderAsDefaultOrder();
                    int dropIndex = VM.Files.IndexOf(dropData);

                    // -1 means the reference was dropped on a list row: that row and the reference
                    // trade places.
                    if (dragIndex == -1)
                    {
                        // Swap new reference with existing file
                        SwapFileWithRef(dropIndex);
                    }
                    else
                    {
                        // An index out of range, or a drop on the source row itself, does nothing.
                        if (dragIndex < 0 || dragIndex >= VM.Files.Count || dragIndex == dropIndex) return;

                        // Move in the lists
                        VM.FileMove(dragIndex, dropIndex);
                    }
                }
                else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var filesData = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (filesData != null)
                    {
                        for (int i = 0; i < filesData.Length; i++)
                        {
                            VM.FileAdd(filesData[i], true);
                        }
                    }
                }
            }
            else if (sender is TextBox)
            {
                if (e.Data.GetDataPresent("FileItem"))
                {
                    if (dragFileIndex == null) return;
                    SwapFileWithRef(dragFileIndex.Value);
                    dragFileIndex = null;
                }
                else if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var filesData = e.Data.GetData(DataFormats.FileDrop) as string[];
                    // Only a single dropped file sets the reference path.
                    if (filesData.Length == 1)
                    {
                        VM.RefFS = filesData[0];
                    }
                }
            }
        }

        /// <summary>
        /// The file's slot gets the current reference path and keeps its enabled flag, then the
        /// reference gets the file's path: ref "a.mp4" with file 2 "b.mp4" ends as file 2 "a.mp4"
        /// and ref "b.mp4". FileReplace runs first because it reads RefFS before it is overwritten.
        /// </summary>
        private void SwapFileWithRef(int fileIndex)
        {
            // Data to be carried
            FileItem file = VM.FileGet(fileIndex);
            if (file == null) return;

            VM.FileReplace(fileIndex, VM.RefFS, file.IsEnabled);
            VM.RefFS = file.FS;
        }

        // Text boxes event handlers
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Select content if focused via keyboard
            if (Mouse.LeftButton == MouseButtonState.Released)
            {
                // With the mouse button up, focus came from the keyboard, so all text is selected
                // and Tag records that the selection was done.
                var textBox = sender as TextBox;
                textBox.SelectAll();
                textBox.Tag = true;
            }
        }

        /// <summary>
        /// Clears the selection and the Tag marker so the next focus starts fresh.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectionLength = 0;
            (sender as TextBox).Tag = false;
        }

        private void TextBox_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            var textBox = sender as TextBox;
            // On the first mouse click after focus, with no selection, all text is selected and
            // Tag is set; later clicks place the caret normally.
            if (textBox.Tag == null || !((bool)textBox.Tag))
            {
                if (textBox.SelectionLength == 0)
                {
                    textBox.Tag = true;
                    textBox.SelectAll();
                }
            }
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            // Settings are stored only for runs without command-line arguments, so those runs
            // leave the stored settings as they were.
            if (!ArgsOptions.IsFilled)
            {
                try
                {
                    var Options = VM.OptionsGet();
                    Options.SaveToSettings();
                }
                catch (Exception ex)
                {
                    Log.Write(LogLevel.ERROR, "Cannot save program settings: " + ex.Message);
                }
            }

            Log.Write(LogLevel.DEBUG, "Finished");
            Log.Close();
        }

        #endregion
    }
}
