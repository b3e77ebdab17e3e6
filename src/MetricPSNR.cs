namespace FFMetrics
{
    public class MetricPSNR : Metric
    {
        public MetricPSNR(MetricParams metricParams) : base("PSNR", Metric.ParamsBuild(metricParams, DefaultParamsGet()))
        {
        }

        private static MetricParams DefaultParamsGet()
        {
            return new MetricParams()
            {
                Filter = "psnr=stats_file=-",
                LAVFI = "[0:v]{{main-trim}},{{main-settb}},{{main-setpts}},{{main-scale}},{{main-setrange}},{{main-format}}[main];[1:v]{{ref-trim}},{{ref-settb}},{{ref-setpts}},{{ref-setrange}},{{ref-format}}[ref];[main][ref]{{filter}}",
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
