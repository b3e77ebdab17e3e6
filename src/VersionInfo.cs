using System;
using System.Collections.Generic;

namespace FFMetrics
{
    /// <summary>
    /// ffmpeg version and the metric filters it provides.
    /// </summary>
    public class VersionInfo : Bindable
    {
        private readonly Dictionary<string, bool> MetricsSupport = new Dictionary<string, bool>();

        public int Status { get { return Get<int>(); } set { Set(value); } }
        public string Message { get { return Get<string>(); } set { Set(value); } }
        public string Version { get { return Get<string>(); } set { Set(value); } }
        public string VersionShort { get { return Get<string>(); } set { Set(value); } }
        public bool IsLocal { get { return Get<bool>(); } set { Set(value); } }

        /// <summary>
        /// Runs ffmpeg and parses its output. Never throws: on failure Status is negative and
        /// Message says why, and every metric stays unsupported.
        /// </summary>
        public void Load()
        {
            Log.Write(LogLevel.DEBUG, "VersionInfo.Load.Started");
            try
            {
                ExecStatus exec = FF.VersionInfoGet();
                if (exec.Code < 0)
                {
                    Status = exec.Code;
                    Message = exec.StdErr;
                }
                else
                {
                    FF.VersionInfoParse(this, exec);
                }
            }
            catch (Exception e)
            {
                Status = -1;
                Message = e.Message;
            }
            Log.Write(Status < 0 ? LogLevel.WARNING : LogLevel.DEBUG, "VersionInfo.Load.Finished: " + Status.ToString(), Status < 0 ? Message : Version);
        }

        public void MetricSupportSet(string metricName, bool isSupported)
        {
            lock (MetricsSupport)
            {
                MetricsSupport[metricName] = isSupported;
            }
        }

        public bool IsSupported(string metricName)
        {
            lock (MetricsSupport)
            {
                return MetricsSupport.TryGetValue(metricName, out bool isSupported) && isSupported;
            }
        }

        /// <summary>
        /// ffmpeg was found and its version parsed.
        /// </summary>
        public bool IsSupported()
        {
            return Status >= 0 && Version != null;
        }
    }
}
