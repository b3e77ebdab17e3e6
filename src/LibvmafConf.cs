using System;
using System.Collections.Generic;
using System.Globalization;

namespace FFMetrics
{
    /// <summary>
    /// The libvmaf filter options for one run or model probe. With only the model set, the
    /// defaults still give a runnable filter.
    /// </summary>
    public class LibvmafConf
    {
        public VMAFModel Model { get; private set; }
        public bool IsPhoneModel { get; set; }
        public string LogFormat { get; set; }
        public string LogFS { get; set; }
        public VMAFPool Pool { get; set; }
        public VMAFSubsample Subsample { get; set; }

        public LibvmafConf(VMAFModel model)
        {
            Model = model;
        }

        /// <summary>
        /// The Filter placeholders. A built-in model leaves model_path empty and a model file
        /// leaves model_version empty, so that LAVFI substitution drops the unused option.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string>
            {
                { "log_fmt", LogFormat },
                { "log_path", LogFS },
                { "model_path", Model == null || Model.IsBuiltIn ? "" : Model.FS },
                { "n_threads", Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture) },
                { "n_subsample", (Subsample?.Value ?? 1).ToString(CultureInfo.InvariantCulture) },
                { "phone_model", IsPhoneModel ? "1" : "0" },
                { "pool", Pool?.Value ?? "mean" },
                { "model_version", Model != null && Model.IsBuiltIn ? Model.Name : "" },
            };
        }
    }
}
