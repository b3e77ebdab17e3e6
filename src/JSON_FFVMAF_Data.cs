using Newtonsoft.Json;
using System.Collections.Generic;

namespace FFMetrics
{
    /// <summary>
    /// libvmaf's JSON log (libvmaf 2.x): frames[].frameNum with frames[].metrics, and
    /// pooled_metrics.vmaf.{min,max,mean,harmonic_mean}.
    /// </summary>
    public class JSON_FFVMAF_Data
    {
        public class Frame
        {
            [JsonProperty("frameNum")]
            public int FrameNum { get; set; }
            [JsonProperty("metrics")]
            public Dictionary<string, double?> Metrics { get; set; }
        }

        [JsonProperty("frames")]
        public List<Frame> Frames { get; set; }
        [JsonProperty("pooled_metrics")]
        public Dictionary<string, Dictionary<string, double?>> PooledMetrics { get; set; }

        /// <summary>
        /// One dictionary per frame: frameNum and each metric, as boxed doubles.
        /// </summary>
        public List<DataDictionary> GetFramesPairs()
        {
            var ret = new List<DataDictionary>();
            foreach (Frame frame in Frames ?? new List<Frame>())
            {
                var pairs = new DataDictionary { { "frameNum", (double)frame.FrameNum } };
                foreach (var metric in frame.Metrics ?? new Dictionary<string, double?>())
                {
                    pairs[metric.Key] = metric.Value;
                }
                ret.Add(pairs);
            }

            return ret;
        }

        /// <summary>
        /// The pooled vmaf values: min, max, mean, harmonic_mean.
        /// </summary>
        public DataDictionary GetValuePairs()
        {
            var ret = new DataDictionary();
            if (PooledMetrics != null && PooledMetrics.TryGetValue("vmaf", out var pooled))
            {
                foreach (var pair in pooled)
                {
                    ret[pair.Key] = pair.Value;
                }
            }

            return ret;
        }
    }
}
