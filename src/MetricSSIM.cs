/*
 * Sets up SSIM as a Metric; its defaults fill whatever the given params leave null.
 */
namespace FFMetrics
{
    public class MetricSSIM : Metric
    {
        public MetricSSIM(MetricParams metricParams) : base("SSIM", Metric.ParamsBuild(metricParams, DefaultParamsGet()))
        {
        }

        private static MetricParams DefaultParamsGet()
        {
            // SSIM reads "All" both from the stderr summary and from each frame line.
            return new MetricParams()
            {
                Filter = "ssim=stats_file=-",
                LAVFI = DefaultLAVFI,
                ValueKey = "All", // from the summary line on stderr
                FrameNoKey = "n",
                FrameValueKey = "All",
                FrameMinValue = 0.0,
                FrameMaxValue = 1.0,
                FrameFirstIndex = 1,
            };
        }
    }
}
