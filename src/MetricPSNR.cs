/*
 * Sets up PSNR as a Metric; its defaults fill whatever the given params leave null.
 */
namespace FFMetrics
{
    public class MetricPSNR : Metric
    {
        public MetricPSNR(MetricParams metricParams) : base("PSNR", Metric.ParamsBuild(metricParams, DefaultParamsGet()))
        {
        }

        private static MetricParams DefaultParamsGet()
        {
            // FrameFirstIndex 1 turns ffmpeg's "n:1" into frame index 0.
            return new MetricParams()
            {
                Filter = "psnr=stats_file=-",
                LAVFI = DefaultLAVFI,
                ValueKey = "average", // from the summary line on stderr
                FrameNoKey = "n",
                FrameValueKey = "psnr_avg",
                FrameMinValue = 0.0,
                FrameMaxValue = 100.0, // identical frames are "inf"
                FrameFirstIndex = 1,
            };
        }
    }
}
