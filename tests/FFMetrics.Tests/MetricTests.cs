/*
 * Runs PSNR, SSIM and VMAF through ffmpeg on the test clips and checks per-frame values, pooled
 * scores, skip and duration windows, scaling and failure messages. Run drives one measurement from
 * building the arguments, through parsing lines as they arrive, to storing the pooled value. The
 * last two tests feed lines straight into FrameItemParse and DataFrameItemsSet, without ffmpeg, to
 * check bad-frame choice, statistics and parameter overrides.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FFMetrics.Tests
{
    public class MetricTests
    {
        /// <summary>
        /// Runs one metric on one file with the calls of MainWindow.ExecBW_DoWorkItem, in its order.
        /// </summary>
        private static MetricData Run(Metric metric, FileItem file, FileItem reference, int skip = 0, int duration = 0)
        {
            // The MetricData is the file's own Data[0], so repeated runs of one FileItem reuse the
            // same object; Prepare gives it this metric's temporary log path for the file.
            MetricData data = file.Data[0];
            data.Prepare(metric.TempFileGetFS(file.FS));
            string args = metric.ArgsGet(file, reference, data.LogFS, "bicubic", skip, duration);
            using (var exec = new Process())
            {
                exec.StartInfo = new ProcessStartInfo(FF.Executable, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
                exec.OutputDataReceived += (s, e) =>
                {
                    // Lines that FrameItemParse cannot read as a frame give null and are skipped.
                    var pairs = string.IsNullOrEmpty(e.Data) ? null : metric.FrameItemParse(data, e.Data);
                    if (pairs != null)
                    {
                        metric.DataFrameItemsSet(data, pairs);
                    }
                };
                // Each stderr line is handed to the metric, which lets StdErrGet return ffmpeg's
                // messages when the run fails.
                exec.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) metric.StdErrLineProcess(data, e.Data); };
                exec.Start();
                exec.BeginOutputReadLine();
                exec.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous output handlers to
                // finish, so every frame line is in data before the exit code is checked.
                exec.WaitForExit();
                if (exec.ExitCode != 0)
                {
                    throw new InvalidOperationException(data.StdErrGet());
                }
            }
            // After exit, frames that the metric reads from its log are added, and then the pooled
            // values are stored with the skip and duration that produced them.
            var frames = metric.FrameItemsParse(data);
            if (frames != null)
            {
                metric.DataFramesItemsSet(data, frames);
            }
            var values = metric.ItemParse(data);
            if (values != null)
            {
                data.ItemsSet(values, new MetricDataOptions(new Duration(skip, ""), new Duration(duration, ""), metric.MetricOptions));
            }
            data.Cleanup();
            return data;
        }

        private static Metric MetricGet(string name)
        {
            return name == "PSNR" ? new MetricPSNR(null) : (Metric)new MetricSSIM(null);
        }

        [Theory]
        [InlineData("PSNR", 100.0)]
        [InlineData("SSIM", 1.0)]
        public void ScoresEachFrameAndTheNoisyCopyLower(string name, double max)
        {
            Metric metric = MetricGet(name);
            FileItem reference = TestMedia.FileGet(TestMedia.Ref);
            MetricData same = Run(metric, TestMedia.FileGet(TestMedia.Ref), reference);
            MetricData noisy = Run(metric, TestMedia.FileGet(TestMedia.Noisy), reference);

            // The reference has 50 frames, 2 s at 25 fps; compared with itself, every frame scores
            // the maximum, 100 for PSNR and 1.0 for SSIM.
            Assert.Equal(50, metric.DataFrameItemsGet(same).Count);
            Assert.All(metric.DataFrameItemsGet(same), p => Assert.Equal(max, p.Y, 6));
            // 49 is the last of 50 frames when they are counted from 0.
            Assert.Equal(49, metric.DataFrameMaxGet(noisy));
            // Each noisy frame must score from 0.01 up to 99% of the maximum, and the noisy
            // average must lie strictly between 0 and the identical run's average.
            Assert.All(metric.DataFrameItemsGet(noisy), p => Assert.InRange(p.Y, 0.01, max * 0.99));
            Assert.True(metric.DataValueGet(noisy) < metric.DataValueGet(same));
            Assert.True(metric.DataValueGet(noisy) > 0);
        }

        [Fact]
        public void VMAFFindsModelsAndPoolsAsThePoolSays()
        {
            var metric = new MetricVMAF(null);
            metric.ModelsSet(metric.ModelsListBuild());
            Assert.Equal(new[] { "vmaf_4k_v0.6.1", "vmaf_v0.6.1", "vmaf_v0.6.1neg" }, metric.Models.Select(m => m.Name));
            FileItem reference = TestMedia.FileGet(TestMedia.Ref);
            // For the 240-line reference, ModelSet succeeds and picks vmaf_v0.6.1 of the three
            // models.
            Assert.True(metric.ModelSet(reference.MediaInfo));
            Assert.Equal("vmaf_v0.6.1", metric.Model.Name);

            metric.PoolSet("harmonic_mean");
            MetricData data = Run(metric, TestMedia.FileGet(TestMedia.Noisy), reference);
            var stats = new MetricValues();
            stats.Calc(metric.DataFrameItemsGet(data).Select(p => p.Y));
            Assert.Equal(50, metric.DataFrameItemsGet(data).Count);
            // DataValueGet pools with the pool in effect at the call, so after switching to "mean"
            // the same data, with no second run, gives the arithmetic mean of the frames within
            // 1e-3.
            Assert.Equal(stats.MeanH.Value, metric.DataValueGet(data).Value, 1e-3);
            metric.PoolSet("mean");
            Assert.Equal(stats.MeanA.Value, metric.DataValueGet(data).Value, 1e-3);
        }

        [Theory]
        [InlineData(1, 0)]
        [InlineData(0, 1)]
        public void SkipAndDurationMeasureFewerFrames(int skip, int duration)
        {
            var metric = new MetricPSNR(null);
            var whole = metric.DataFrameItemsGet(Run(metric, TestMedia.FileGet(TestMedia.Noisy), TestMedia.FileGet(TestMedia.Ref)));
            // At 25 fps, skip 1 must give exactly frames 25 to 49 of the whole run, and duration 1
            // must give frames 0 to 24.
            MetricData data = Run(metric, TestMedia.FileGet(TestMedia.Noisy), TestMedia.FileGet(TestMedia.Ref), skip, duration);

            // The measured second is the same frames of the whole run.
            Assert.Equal(whole.Skip(skip * 25).Take(25).Select(p => p.Y), metric.DataFrameItemsGet(data).Select(p => p.Y));
            Assert.NotNull(metric.DataValueGet(data));
        }

        [Fact]
        public void DistortedOfOtherSizeIsScaledToTheReference()
        {
            var metric = new MetricSSIM(null);
            // Large is bigger than the reference, yet the run must still give 50 frames and an
            // SSIM from 0.8 to 1.0, which shows the frames were compared at one size.
            MetricData data = Run(metric, TestMedia.FileGet(TestMedia.Large), TestMedia.FileGet(TestMedia.Ref));

            Assert.Equal(50, metric.DataFrameItemsGet(data).Count);
            Assert.InRange(metric.DataValueGet(data).Value, 0.8, 1.0);
        }

        [Fact]
        public void UnreadableFileFailsWithFFmpegMessage()
        {
            string fs = Path.Combine(TestMedia.Dir, "bad.mp4");
            File.WriteAllText(fs, "not a video");

            FileItem file = TestMedia.FileGet(fs);
            var e = Assert.Throws<InvalidOperationException>(() => Run(new MetricPSNR(null), file, TestMedia.FileGet(TestMedia.Ref)));
            // ffmpeg's "Invalid data found" message reaches the exception through StdErrGet.
            Assert.Contains("Invalid data found", e.Message);
            // A retry of the same file shows only its own run's messages.
            var retry = Assert.Throws<InvalidOperationException>(() => Run(new MetricPSNR(null), file, TestMedia.FileGet(TestMedia.Ref)));
            // Both runs share file.Data[0], so equal line counts show that the first run's
            // messages were not carried into the second.
            Assert.Equal(e.Message.Split('\n').Length, retry.Message.Split('\n').Length);
        }

        [Fact]
        public void BadFramesAreTheLowestAndStatisticsAreRight()
        {
            var metric = new MetricPSNR(null);
            var data = new MetricData();
            // Frame 6 (n:7) leaves frame 5 missing; "inf" counts as FrameMaxValue.
            foreach (string line in new[] { "n:1 psnr_avg:30", "n:2 psnr_avg:20", "n:3 psnr_avg:inf", "n:4 psnr_avg:25", "n:5 psnr_avg:10", "n:7 psnr_avg:40", "frame=  7 fps=0.0" })
            {
                // n counts from 1 while Frame counts from 0, so n:5 with 10 becomes Frame 4; the
                // progress line "frame=" gives null, and n:6 never appears.
                var pairs = metric.FrameItemParse(data, line);
                if (pairs != null)
                {
                    metric.DataFrameItemsSet(data, pairs);
                }
            }

            // The 3 lowest frames come back in ascending value: 10 (Frame 4), 20 (Frame 1), 25
            // (Frame 3).
            var bad = metric.DataFrameItemsGetBadFrames(data, 3);
            Assert.Equal(new[] { 4, 1, 3 }, bad.Select(b => b.Frame));
            Assert.Equal(new[] { 10.0, 20.0, 25.0 }, bad.Select(b => b.Value));

            var stats = new MetricValues();
            stats.Calc(metric.DataFrameItemsGet(data).Select(p => p.Y));
            // The six values 30, 20, 100, 25, 10 and 40 sum to 225, a mean of 37.5; "inf" enters
            // as 100, the maximum, and StdDevP divides by 6.
            Assert.Equal(37.5, stats.MeanA.Value, 6);
            Assert.Equal(10, stats.Min);
            Assert.Equal(100, stats.Max);
            Assert.Equal(6 / (1 / 30.0 + 1 / 20.0 + 1 / 100.0 + 1 / 25.0 + 1 / 10.0 + 1 / 40.0), stats.MeanH.Value, 6);
            Assert.Equal(Math.Sqrt((7.5 * 7.5 + 17.5 * 17.5 + 62.5 * 62.5 + 12.5 * 12.5 + 27.5 * 27.5 + 2.5 * 2.5) / 6), stats.StdDevP.Value, 6);
        }

        [Fact]
        public void ConfigParamsOverrideOnlyWhatTheySet()
        {
            var metric = new MetricPSNR(new MetricParams { FrameValueKey = "psnr_y" });
            var data = new MetricData();
            // FrameValueKey psnr_y replaces the per-frame key, so 40.25 is read rather than
            // psnr_avg 42.11, while ValueKey keeps its default "average".
            metric.DataFrameItemsSet(data, metric.FrameItemParse(data, "n:1 mse_avg:4.00 psnr_avg:42.11 psnr_y:40.25 "));

            Assert.Equal(40.25, metric.DataFrameItemValueGet(data, 0));
            Assert.Equal("average", metric.ValueKey);
        }
    }
}
