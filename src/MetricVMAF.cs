/*
 * Configures and drives the VMAF metric through the libvmaf filter. At construction it fills the
 * pool and subsample choices, but models arrive later: ModelsListBuild probes built-in names and
 * files under the models directory, and ModelsSet stores that list, picks a model and marks the
 * metric available. LavfiParamsGet then fills the filter template with the chosen model, pool,
 * subsample and phone flag, plus the per-file parameters. During a run StdErrLineProcess turns
 * progress lines into frame numbers. Afterwards FrameItemsParse and ItemParse read scores from a
 * JSON log that is loaded once into the shared MetricData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FFMetrics
{
    public class MetricVMAF : Metric
    {
        public ObservableCollection<VMAFModel> Models { get; set; }
        public ObservableCollection<VMAFPool> Pools { get; set; }
        public ObservableCollection<VMAFSubsample> Subsamples { get; set; }

        /// <summary>
        /// Every option setter also raises a change for MetricOptions, since that snapshot is
        /// rebuilt from these values on each read.
        /// </summary>
        public bool IsUsePhoneModel
        {
            get { return Get<bool>(); }
            set
            {
                Set(value);
                OnPropertyChanged("MetricOptions");
            }
        }

        /// <summary>
        /// ModelsSet sets this to true when any stored model is built in, and nothing here resets
        /// it; LavfiParamsGet uses it to rewrite model_path into model=path.
        /// </summary>
        public bool IsBuiltInModelsSupported { get; set; }
        /// <summary>
        /// Relative to the process working directory when Directory.Exists and Directory.GetFiles
        /// are called with it.
        /// </summary>
        private static readonly string ModelsDir = "vmaf-models/";
        private static readonly string DefaultModel = "vmaf_v0.6.1";
        private static readonly string DefaultPool = "mean";
        private static readonly int DefaultSubsample = 1;

        /// <summary>
        /// Matches lines beginning like "frame=  123 " and captures 123; the digits must be
        /// followed by whitespace.
        /// </summary>
        private static readonly Regex ProcessedFrameRegexp = new Regex(
            @"^frame=\s*(\d+)\s", RegexOptions.IgnoreCase | RegexOptions.Singleline
        );

        public VMAFPool Pool
        {
            get { return Get<VMAFPool>(); }
            set
            {
                Set(value);
                OnPropertyChanged("MetricOptions");
            }
        }

        public VMAFModel Model
        {
            get { return Get<VMAFModel>(); }
            set
            {
                Set(value);
                OnPropertyChanged("MetricOptions");
            }
        }

        public VMAFSubsample Subsample
        {
            get { return Get<VMAFSubsample>(); }
            set
            {
                Set(value);
                OnPropertyChanged("MetricOptions");
            }
        }

        /// <summary>
        /// Null while no pool is selected, otherwise the pool's value, such as "mean".
        /// </summary>
        public override string ValueKey
        {
            get
            {
                return Pool?.Value;
            }
        }

        /// <summary>
        /// A new options object is built on each read from the phone flag, pool and model.
        /// </summary>
        public override MetricOptions MetricOptions
        {
            get
            {
                return new MetricOptionsVMAF(IsUsePhoneModel, Pool, Model);
            }
        }

        /// <summary>
        /// Models start empty, so no model is selected until ModelsSet is called with the list from
        /// ModelsListBuild.
        /// </summary>
        public MetricVMAF(MetricParams metricParams) : base("VMAF", Metric.ParamsBuild(metricParams, DefaultParamsGet()))
        {
            IsUsePhoneModel = false;
            ProgressWeight = 25;

            Pools = new ObservableCollection<VMAFPool>() {
                new VMAFPool("harmonic_mean", "Harmonic Mean"),
                new VMAFPool("mean", "Mean"),
            };
            // Selects "mean"; this must come after the list is filled, because PoolSet searches
            // Pools.
            PoolSet(DefaultPool);

            Subsamples = new ObservableCollection<VMAFSubsample>() {
                new VMAFSubsample(1, "1 (default)"),
                new VMAFSubsample(2, "2"),
                new VMAFSubsample(3, "3"),
                new VMAFSubsample(5, "5"),
                new VMAFSubsample(10, "10"),
                new VMAFSubsample(15, "15"),
            };
            // Selects the subsample of value 1 from the list just filled, for the same reason as
            // the pool above.
            SubsampleSet(DefaultSubsample);

            Models = new ObservableCollection<VMAFModel>();
        }

        /// <summary>
        /// Matches names over Models case-insensitively and takes the first match. On a null, empty
        /// or unknown name it leaves Model unchanged and returns false.
        /// </summary>
        public bool ModelSet(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                return false;
            }

            foreach (VMAFModel model in Models)
            {
                if (model.Name.Equals(modelName, StringComparison.OrdinalIgnoreCase))
                {
                    Model = model;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the first video stream's height to choose the model with the largest MinHeight that
        /// the height exceeds; models without MinHeight never qualify. With the defaults, a
        /// 2160-pixel stream picks vmaf_4k_v0.6.1 (2160 &gt; 1081), while a 1080-pixel stream
        /// matches nothing and falls back to the default model name.
        /// </summary>
        public bool ModelSet(MediaInfo info)
        {
            if (info == null || info.VideoStreams.Count == 0 || info.VideoStreams[0].Resolution == null)
            {
                return false;
            }

            int height = info.VideoStreams[0].Resolution.Y;
            VMAFModel model = null;

            foreach (VMAFModel el in Models)
            {
                if (el.MinHeight != null && height > el.MinHeight)
                {
                    // Keeps the earlier candidate when a later one has an equal or smaller
                    // MinHeight, so ties go to the first model in list order.
                    if (model != null && el.MinHeight <= model.MinHeight)
                    {
                        continue;
                    }

                    model = el;
                }
            }

            if (model != null)
            {
                Model = model;
                return true;
            }

            // Returns false and leaves Model as it was when the default name is not in Models.
            return ModelSet(DefaultModel);
        }

        /// <summary>
        /// Appends to Models without clearing it, so repeated calls accumulate entries.
        /// </summary>
        public void ModelsSet(List<VMAFModel> models)
        {
            foreach (VMAFModel model in models)
            {
                Models.Add(model);
                if (model.IsBuiltIn)
                {
                    IsBuiltInModelsSupported = true;
                }
            }

            // A failed lookup leaves Model unchanged, so on the first call it stays null and the
            // fallback below applies.
            ModelSet(DefaultModel);

            // Default model not found, select the first one.
            if (Model == null && Models.Count > 0)
            {
                Model = Models[0];
            }

            // An empty list leaves Model null and the metric unavailable.
            IsAvailable = Model != null;
        }

        // Prepare a list of supported VMAF models
        public List<VMAFModel> ModelsListBuild(OverallProgress progress = null)
        {
            // Each candidate is probed with FF.IsVMAFModelSupported against the configured filter
            // template before it is kept. The exception is names given in Params.BuiltInModels,
            // which are added without probing.
            var ret = new List<VMAFModel>();
            
            // Without a filter template nothing can be probed, so an empty list is returned, and
            // ModelsSet would then mark the metric unavailable.
            if (string.IsNullOrEmpty(Params.Filter))
            {
                Log.Write(LogLevel.ERROR, "LibvmafTemplate must be defined");
                return ret;
            }

            string filter = Params.Filter;
            // count tracks only probed built-in models; below, it decides whether external models
            // are probed with the model=path syntax.
            int count = 0;
            int countJson = 0;
            int countPkl = 0;

            // --- Build-in models ---
            if (Params.BuiltInModels == null)
            {
                // Built-in names are tried only when the configuration lists none.
                progress?.Show("Checking build-in VMAF models");

                foreach (string name in new string[] { "vmaf_v0.6.1", "vmaf_v0.6.1neg", "vmaf_4k_v0.6.1" })
                {
                    VMAFModel model = new VMAFModel(null, name);

                    if (FF.IsVMAFModelSupported(filter, model))
                    {
                        count++;
                        ret.Add(model);
                    }
                }
            }
            else
            {
                // Configured names skip probing and leave count at zero.
                foreach (string name in Params.BuiltInModels)
                {
                    ret.Add(new VMAFModel(null, name));
                }
            }

            // --- External models ---
            if (!string.IsNullOrEmpty(ModelsDir) && Directory.Exists(ModelsDir))
            {
                // A successful built-in probe shows the filter accepts the model= option, so path
                // options are rewritten to that form for the external probes.
                if (count > 0)
                {
                    // `model_path` option is supported, use it
                    filter = FixModelPathOption(filter);
                }

                progress?.Show("Checking external VMAF models (json)");

                foreach (string file in Directory.GetFiles(ModelsDir, "*.json"))
                {
                    if (Json.IsValid<object>(file))
                    {
                        // The path is prefixed with the application base directory unless
                        // IsRelativePath holds.
                        VMAFModel model = new VMAFModel((IsRelativePath ? "" : Helpers.NormalizeDirSpec(AppDomain.CurrentDomain.BaseDirectory)) + file, null);

                        if (FF.IsVMAFModelSupported(filter, model))
                        {
                            countJson++;
                            ret.Add(model);
                        }
                    }
                }

                // Pickle models are tried only when no JSON model passed, and each needs a
                // companion file named after the .pkl with ".model" appended.
                if (countJson == 0)
                {
                    progress?.Show("Checking external VMAF models (pkl)");

                    foreach (string file in Directory.GetFiles(ModelsDir, "*.pkl"))
                    {
                        if (File.Exists(file + ".model"))
                        {
                            VMAFModel model = new VMAFModel((IsRelativePath ? "" : Helpers.NormalizeDirSpec(AppDomain.CurrentDomain.BaseDirectory)) + file, null);

                            if (FF.IsVMAFModelSupported(filter, model))
                            {
                                countPkl++;
                                ret.Add(model);
                            }
                        }
                    }
                }
            }

            // --- Set library parameters ---
            if (Params.Models != null)
            {
                foreach (VMAFModel item in ret)
                {
                    // Settings are matched by model name. Keys compare case-insensitively through
                    // ToUpper, so "default" and "min-height" from DefaultParamsGet apply, and
                    // unknown keys are ignored.
                    if (Params.Models.ContainsKey(item.Name) && Params.Models[item.Name] != null)
                    {
                        foreach (KeyValuePair<string, dynamic> conf in Params.Models[item.Name])
                        {
                            switch (conf.Key.ToString().ToUpper())
                            {
                                case "DEFAULT":
                                    item.IsDefault = conf.Value;
                                    break;
                                case "MIN-HEIGHT":
                                    // Convert.ToInt32 throws on values it cannot convert, such as
                                    // non-numeric text.
                                    item.MinHeight = Convert.ToInt32(conf.Value);
                                    break;
                            }
                        }
                    }
                }
            }

            // --- Sort by name ---
            ret.Sort((a, b) =>
            {
                // Models with a null name sort first; the rest use culture-sensitive string
                // comparison.
                return a.Name == null && b.Name == null
                    ? 0 : a.Name == null ? -1 : b.Name == null ? 1 : a.Name.CompareTo(b.Name);
            });

            return ret;
        }

        /// <summary>
        /// Looks up the pool by value, case-insensitively; on an empty or unknown value it returns
        /// false and leaves Pool unchanged.
        /// </summary>
        public bool PoolSet(string poolValue)
        {
            if (string.IsNullOrEmpty(poolValue))
            {
                return false;
            }

            foreach (VMAFPool pool in Pools)
            {
                if (pool.Value.Equals(poolValue, StringComparison.OrdinalIgnoreCase))
                {
                    Pool = pool;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Zero, negative or unlisted values return false and keep the current subsample; only 1,
        /// 2, 3, 5, 10 and 15 are listed.
        /// </summary>
        public bool SubsampleSet(int subsampleValue)
        {
            if (subsampleValue > 0)
            {
                foreach (VMAFSubsample subsample in Subsamples)
                {
                    if (subsample.Value == subsampleValue)
                    {
                        Subsample = subsample;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Default parameters passed to Metric.ParamsBuild together with the caller's MetricParams.
        /// The Filter and LAVFI templates hold {{name}} placeholders filled in LavfiParamsGet, and
        /// {{filter}} inside LAVFI receives the Filter template itself.
        /// </summary>
        private static MetricParams DefaultParamsGet()
        {
            var ret = new MetricParams()
            {
                Filter = @"libvmaf=eof_action=endall:log_fmt={{log_fmt}}:log_path='{{log_path}}':model_path='{{model_path}}':n_threads={{n_threads}}:n_subsample={{n_subsample}}:phone_model={{phone_model}}:pool={{pool}}:model=version={{model_version}}",
                LAVFI = "[0:v]{{main-trim}},{{main-settb}},{{main-setpts}},{{main-scale}},{{main-setrange}},{{main-format}}[main];[1:v]{{ref-trim}},{{ref-settb}},{{ref-setpts}},{{ref-setrange}},{{ref-format}}[ref];[main][ref]{{filter}}",
                ValueKey = "mean", // Score to display in the table header
                FrameNoKey = "frameNum", // Frame number key
                FrameValueKey = "vmaf", // Frame score key in the per-frame section
                FrameMinValue = 0.0, // Used for progress bar (calculating percent)
                FrameMaxValue = 100.0, // ^^^
                FrameFirstIndex = 0,
            };

            var opts = new Dictionary<string, dynamic>()
            {
                { "default", true }
            };

            // Marks vmaf_v0.6.1 as default. The 1081 below lets ModelSet(MediaInfo) pick
            // vmaf_4k_v0.6.1 only for streams taller than 1080.
            ret.Models.Add("vmaf_v0.6.1", opts);

            opts = new Dictionary<string, dynamic>()
            {
                { "min-height", 1081 }
            };

            ret.Models.Add("vmaf_4k_v0.6.1", opts);

            return ret;
        }

        /// <summary>
        /// Builds the filtergraph in two passes. First, {{filter}} in LAVFI is replaced by the
        /// Filter template without escaping; then all remaining placeholders are filled from the
        /// model configuration and the per-file parameters with LAVFI escaping. The order matters
        /// because the filter template's own placeholders only appear after the first pass.
        /// </summary>
        public override string LavfiParamsGet(FileItem mainFile, FileItem refFile, string logFS, string scalingMethod = null, int skip = 0, int duration = 0)
        {
            var config = new LibvmafConf(Model)
            {
                IsPhoneModel = IsUsePhoneModel,
                LogFormat = "json",
                LogFS = logFS,
                Pool = Pool,
                Subsample = Subsample,
            };

            var confOptions = config.ToDictionary();
            var confParams = LavfiFileParamsGet(mainFile, refFile, scalingMethod, skip, duration);

            // Adds the per-file values to the same map, so one substitution pass fills both groups
            // of placeholders.
            confOptions.AddRange(confParams);

            var filter_string_vars = new Dictionary<string, string>
            {
                { "filter", Filter }
            };

            var filter_string = Helpers.Subst(LAVFI, filter_string_vars, SubstType.NONE);

            var lavfi_string = Helpers.Subst(filter_string, confOptions, SubstType.LAVFI);

            // Rewrites every model_path= in the final string to model=path=, the same form used
            // for external probes when built-in models were found.
            if (IsBuiltInModelsSupported)
            {
                lavfi_string = FixModelPathOption(lavfi_string);
            }

            return lavfi_string;
        }

        protected string FixModelPathOption(string filter)
        {
            return filter.Replace("model_path=", "model=path=");
        }

        /// <summary>
        /// Ignores fs and returns a fresh GUID-named .log path under an FFMetrics folder in
        /// Global.TempDir, so each call yields a distinct name.
        /// </summary>
        public override string TempFileGetFS(string fs)
        {
            return Global.TempDir + @"FFMetrics\" + Guid.NewGuid().ToString() + ".log";
        }

        /// <summary>
        /// Returns the frame number for progress lines. Any other non-empty line, including a
        /// frame= line whose number overflows int, is stored as the last stderr line and null is
        /// returned, as it is for null or empty input.
        /// </summary>
        public override int? StdErrLineProcess(MetricData data, string line = null)
        {
            if (!string.IsNullOrEmpty(line))
            {
                Match match = ProcessedFrameRegexp.Match(line);

                if (match.Success && int.TryParse(match.Groups[1].Value, out int frameNo))
                {
                    return frameNo;
                }

                data.StdErrLastLineSet(line);
            }

            return null;
        }

        public override DataDictionary FrameItemParse(MetricData data, string line)
        {
            // We do not use per-frame data on STDERR, all frames are in the JSON file
            return null;
        }

        // Parse file with JSON data
        public override List<DataDictionary> FrameItemsParse(MetricData data)
        {
            // Loads the log at most once per MetricData; later calls reuse data.JSON.
            JSONFileLoad(data);
            
            // Null when no log was loaded.
            return ((JSON_FFVMAF_Data)data.JSON)?.GetFramesPairs();
        }

        // Same as ItemParse() but for JSON data
        public override DataDictionary ItemParse(MetricData data)
        {
            // Shares the cached JSON with FrameItemsParse, so whichever method runs first reads
            // the file.
            JSONFileLoad(data);

            return ((JSON_FFVMAF_Data)data.JSON)?.GetValuePairs();
        }

        private void JSONFileLoad(MetricData data)
        {
            // Reads only when nothing is cached and the log exists; a missing log leaves data.JSON
            // null, so callers get null.
            if (data.JSON == null && data.IsLogExists)
            {
                data.JSON = Json.FileRead<JSON_FFVMAF_Data>(data.LogFS);
            }
        }
    }
}
