using System;
using System.Collections.Generic;

namespace FFMetrics
{
    /// <summary>
    /// The progress bar model. A run is weighted: each (metric, file) item counts its metric's
    /// ProgressWeight, and within the current item the processed frames move the bar. Init(int)
    /// with Inc is a plain count, used for bad frames. Show/Hide display a status text with an
    /// indeterminate bar. Calls come from the UI, worker and task threads.
    /// </summary>
    public class OverallProgress : Bindable
    {
        private readonly object sync = new object();
        private double total;        // total weight, or the count in count mode
        private double done;         // weight of finished items, or the count done
        private double currentWeight;
        private int framesTotal;     // 0 while unknown: the current item then adds nothing
        private int framesProcessed;

        public double Value { get { return Get<double>(); } private set { Set(value); } }
        public bool IsVisible { get { return Get<bool>(); } private set { Set(value); } }
        public bool IsIndeterminate { get { return Get<bool>(); } private set { Set(value); } }
        public string Message { get { return Get<string>(); } private set { Set(value); } }

        public void Show(string message)
        {
            Message = message;
            IsIndeterminate = true;
            IsVisible = true;
        }

        public void Hide()
        {
            IsVisible = false;
            IsIndeterminate = false;
            Message = null;
        }

        public void Init(int count)
        {
            lock (sync)
            {
                Clear();
                total = count;
            }
        }

        public void Init(List<Metric> metrics, int filesCount)
        {
            lock (sync)
            {
                Clear();
                foreach (Metric metric in metrics)
                {
                    if (metric.IsEnabled)
                    {
                        total += metric.ProgressWeight * filesCount;
                    }
                }
            }
        }

        public void Start()
        {
            Message = null;
            IsIndeterminate = false;
            IsVisible = true;
            Update();
        }

        public void Stop()
        {
            IsVisible = false;
        }

        public void Reset()
        {
            lock (sync)
            {
                Clear();
            }
            Value = 0;
        }

        public void Inc()
        {
            lock (sync)
            {
                done++;
            }
            Update();
        }

        public void IncFile()
        {
            lock (sync)
            {
                done += currentWeight;
                framesProcessed = 0;
            }
            Update();
        }

        public void CurrentWeightSet(Metric metric)
        {
            lock (sync)
            {
                currentWeight = metric.ProgressWeight;
                framesProcessed = 0;
            }
        }

        public void FramesTotalSet(int frames)
        {
            lock (sync)
            {
                framesTotal = frames;
            }
        }

        public void FramesProcessedSet(int frames)
        {
            lock (sync)
            {
                framesProcessed = frames;
            }
            Update();
        }

        private void Clear()
        {
            total = done = currentWeight = 0;
            framesTotal = framesProcessed = 0;
        }

        private void Update()
        {
            double value;
            lock (sync)
            {
                double current = framesTotal > 0 ? currentWeight * Math.Min(1.0, (double)framesProcessed / framesTotal) : 0;
                value = total > 0 ? Math.Min(100.0, (done + current) * 100 / total) : 0;
            }
            Value = value;
        }
    }
}
