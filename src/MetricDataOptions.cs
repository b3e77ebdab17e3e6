/*
 * Records the skip, duration and metric options a run used, so that results can be labeled and two
 * runs' settings compared.
 */
using System;
using System.Collections.Generic;

namespace FFMetrics
{
    public class MetricDataOptions
    {
        public Duration Duration { get; private set; }
        public Duration Skip { get; private set; }
        public MetricOptions MetricOptions { get; private set; }

        public MetricDataOptions(Duration skip, Duration duration, MetricOptions metricOptions)
        {
            Skip = skip;
            Duration = duration;
            MetricOptions = metricOptions;
        }

        public override string ToString()
        {
            List<string> items = new List<string>();
            // Zero or negative values are left out of the label, and the remaining parts are
            // joined with commas.
            if (Duration.Value > 0)
            {
                items.Add("Duration=" + Duration.Value.ToString());
            }
            if (Skip.Value > 0)
            {
                items.Add("Skip=" + Skip.Value.ToString());
            }

            String s = MetricOptions.ToString();
            if (!string.IsNullOrEmpty(s))
            {
                items.Add(s);
            }

            return string.Join(", ", items);
        }

        /// <summary>
        /// Needs equal duration and skip values and agreement from MetricOptions.IsEqualTo.
        /// </summary>
        public bool IsEqualTo(MetricDataOptions metricDataOptions)
        {
            return Duration.Value == metricDataOptions.Duration.Value &&
                    Skip.Value == metricDataOptions.Skip.Value &&
                    MetricOptions.IsEqualTo(metricDataOptions.MetricOptions);
        }
    }
}
