using System.Collections.Generic;

namespace FFMetrics
{
    /// <summary>
    /// A metric's templates and keys, from its defaults or the config's "Metrics" entry. Null
    /// means unset, so that Metric.ParamsBuild takes the default.
    /// </summary>
    public class MetricParams
    {
        public string Filter { get; set; }
        public string LAVFI { get; set; }
        public string ValueKey { get; set; }
        public string FrameNoKey { get; set; }
        public string FrameValueKey { get; set; }
        public double? FrameMinValue { get; set; }
        public double? FrameMaxValue { get; set; }
        public int? FrameFirstIndex { get; set; }
        /// <summary>
        /// Per-model options by model name: "default" (bool), "min-height" (int).
        /// </summary>
        public Dictionary<string, Dictionary<string, dynamic>> Models { get; set; } = new Dictionary<string, Dictionary<string, dynamic>>();
        /// <summary>
        /// Built-in model names to take without probing; null probes them.
        /// </summary>
        public List<string> BuiltInModels { get; set; }
    }
}
