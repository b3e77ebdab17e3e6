/*
 * Runs MainViewModel against the real clips from TestMedia. The tests cover media-info loading,
 * VMAF model choice by reference height, file-list operations, refresh, statistics built from
 * frame values, clearing results when options change, plots and export, and OverallProgress
 * weighting. Each test builds a fresh view model with VMGet. After any step that queues media
 * info, the test blocks in Wait until BW_OnComplete fires, so the asserts that follow see loaded
 * data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OxyPlot;
using Xunit;

namespace FFMetrics.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// A view model as MainWindow sets it up: ffmpeg probed, metrics available, VMAF given two
        /// models (the second for references taller than 241 lines), default options.
        /// </summary>
        private static MainViewModel VMGet()
        {
            // Reading TestMedia.Dir runs the TestMedia static constructor first, which creates the
            // temp folder, points Global's temp dir at it and sets FF's config before the view
            // model is built.
            Assert.NotNull(TestMedia.Dir);
            // The list order fixes the metric indices used below: 0 is PSNR, 1 is SSIM and 2 is
            // VMAF, as in Metrics[2], Data[2] and Plots[0].
            var vm = new MainViewModel(new List<Metric>() { new MetricPSNR(null), new MetricSSIM(null), new MetricVMAF(null) });
            vm.FFInfo.Load();
            vm.MetricGetByName("PSNR").IsAvailable = true;
            vm.MetricGetByName("SSIM").IsAvailable = true;
            ((MetricVMAF)vm.MetricGetByName("VMAF")).ModelsSet(new List<VMAFModel>() { new VMAFModel(null, "vmaf_v0.6.1"), new VMAFModel(null, "tall") { MinHeight = 241 } });
            vm.OptionsSet(null, false);
            return vm;
        }

        /// <summary>
        /// Waits for the media-info queue through BW_OnComplete, as MainWindow's auto-run does.
        /// </summary>
        private static void Wait(MainViewModel vm)
        {
            // The handler is installed before waiting. When nothing is queued the callback still
            // runs, so Wait returns even then.
            var done = new ManualResetEventSlim();
            vm.BW_OnComplete = () => done.Set();
            // The 60 s limit makes a stalled queue fail the test instead of hanging it.
            Assert.True(done.Wait(60000));
            // Cleared so completions outside a Wait signal no stale event.
            vm.BW_OnComplete = null;
            Assert.False(vm.IsGettingMediaInfo);
        }

        [Fact]
        public void RefAndFiles_MediaInfoArrives_ModelFollowsRefHeight()
        {
            var vm = VMGet();
            var vmaf = (MetricVMAF)vm.MetricGetByName("VMAF");
            Assert.NotNull(vm.Ref);
            Wait(vm); // nothing queued: the callback still runs

            // The second argument is the enabled state: large.mp4, added with false in the list
            // test, is still disabled after the swap.
            vm.FileAdd(TestMedia.Noisy, true);
            vm.FileAdd(TestMedia.Large, true);
            // Loading starts as soon as a file is added, before any Wait.
            Assert.True(vm.IsGettingMediaInfo);
            Wait(vm);
            Assert.All(vm.Files, file => Assert.True(file.IsReady));
            Assert.False(vm.IsOptionsReady()); // no reference

            // Setting RefFS queues the reference's media info and thumbnail; the VMAF model is
            // chosen once they arrive.
            vm.RefFS = TestMedia.Ref;
            Wait(vm);
            Assert.Equal(240, vm.Ref.MediaInfo.Video0.Resolution.Y);
            Assert.Equal((byte)'B', vm.Ref.Thumbnail[0]); // BMP
            // 240 lines is below the tall model's MinHeight of 241, so the default model stays
            // selected. At 480 lines Large reaches it and "tall" is picked.
            Assert.Equal("vmaf_v0.6.1", vmaf.Model.Name);
            Assert.True(vm.IsOptionsReady());

            vm.RefFS = TestMedia.Large;
            Wait(vm);
            Assert.Equal("tall", vmaf.Model.Name);

            // A missing file is kept, but is not ready and does not make the options ready
            vm.FileAdd(Path.Combine(TestMedia.Dir, "missing.mp4"), true);
            Wait(vm);
            Assert.Equal(3, vm.Files.Count);
            Assert.False(vm.Files[2].IsReady);
            // With both ready files disabled, only the missing one is enabled, so no file counts
            // as existing, enabled and ready.
            vm.Files[0].IsEnabled = vm.Files[1].IsEnabled = false;
            Assert.False(vm.IsOptionsReady());
            Assert.Equal(0, vm.FilesCountExistAndEnableAndReady());
        }

        [Fact]
        public void FileList_RemoveClearMoveSortSwap()
        {
            var vm = VMGet();
            vm.RefFS = TestMedia.Ref;
            vm.FileAdd(TestMedia.Noisy, true);
            vm.FileAdd(TestMedia.Large, false);
            Wait(vm);

            // Ascending by name first: "large.mp4" sorts before "noisy.mp4".
            vm.FilesSort("FN");
            Assert.Equal(new[] { "large.mp4", "noisy.mp4" }, vm.Files.Select(f => f.FN));
            vm.FilesSort("FN"); // the same key again: descending
            Assert.Equal(new[] { "noisy.mp4", "large.mp4" }, vm.Files.Select(f => f.FN));
            // Moves the entry at 0 to 1, which restores large, noisy.
            vm.FileMove(0, 1);
            Assert.Equal(new[] { "large.mp4", "noisy.mp4" }, vm.Files.Select(f => f.FN));
            // An index past the end gives null, not an exception.
            Assert.Null(vm.FileGet(2));

            // Swap as MainWindow.SwapFileWithRef does: the file keeps its place and enabled state
            FileItem file = vm.FileGet(0);
            // Files[0] is large.mp4, added disabled; its slot takes the old reference path with
            // that same disabled state.
            vm.FileReplace(0, vm.RefFS, file.IsEnabled);
            vm.RefFS = file.FS;
            Wait(vm);
            Assert.Equal(TestMedia.Large, vm.Ref.FS);
            Assert.Equal(480, vm.Ref.MediaInfo.Video0.Resolution.Y);
            Assert.Equal(TestMedia.Ref, vm.Files[0].FS);
            Assert.False(vm.Files[0].IsEnabled);
            // The replaced entry gets its media info loaded again under the new path.
            Assert.True(vm.Files[0].MediaInfo.IsFilled);

            vm.FileRemove(vm.Files[0]);
            Assert.Equal("noisy.mp4", vm.Files.Single().FN);
            vm.FilesClear();
            Assert.Empty(vm.Files);
        }

        [Fact]
        public void MediaInfoRefresh_NoDuplicatedStreams()
        {
            var vm = VMGet();
            vm.RefFS = TestMedia.Ref;
            vm.FileAdd(TestMedia.Noisy, true);
            Wait(vm);
            // The old object is kept so the next asserts can show that refresh builds a new
            // MediaInfo instead of appending streams to the old lists.
            MediaInfo before = vm.Ref.MediaInfo;

            vm.MediaInfoRefresh();
            Wait(vm);
            Assert.NotSame(before, vm.Ref.MediaInfo);
            Assert.Single(vm.Ref.MediaInfo.VideoStreams);
            Assert.Single(vm.Ref.MediaInfo.AudioStreams);
            Assert.Single(vm.Files[0].MediaInfo.VideoStreams);
            Assert.Equal(320, vm.Files[0].MediaInfo.Video0.Resolution.X);
        }

        [Fact]
        public void ValuesAndStats_FromFrameValues_MetricClearOnlyOne()
        {
            var vm = VMGet();
            vm.FileAdd(TestMedia.Noisy, true);
            Wait(vm);
            FileItem file = vm.Files[0];
            Metric vmaf = vm.Metrics[2];
            MetricData data = file.Data[2];
            // Mean is (80+90+100+70)/4 = 85. The deviations -5, 5, 15 and -15 square to 500, and
            // 500/4 = 125, so StdDevP is √125 ≈ 11.18. The harmonic mean is 4 /
            // (1/80+1/90+1/100+1/70) ≈ 83.51.
            double[] frames = { 80, 90, 100, 70 };
            vmaf.DataFramesItemsSet(data, frames.Select((v, i) => new DataDictionary() { { "frameNum", i }, { "vmaf", v } }).ToList());
            // The summary "mean" is set apart from the frame items; the displayed value comes from
            // it, while the statistics come from the frames.
            data.ItemsSet(new DataDictionary() { { "mean", 85.0 } }, new MetricDataOptions(vm.Skip, vm.Duration, vmaf.MetricOptions));
            file.Data[0].ItemsSet(new DataDictionary() { { "psnr_avg", 30.0 } }, new MetricDataOptions(vm.Skip, vm.Duration, vm.Metrics[0].MetricOptions));

            // The value shows with four decimals and the elapsed time with two, plus " s".
            vm.FileMetricValueSet(0, 2, vmaf.DataValueGet(data), TimeSpan.FromSeconds(1.5));
            vm.FileMetricCalcStats(0, 2);
            Assert.Equal("85.0000", file.Values[2]);
            Assert.Equal("1.50 s", file.Elapsed[2]);
            MetricValues values = file.MValues[2];
            Assert.Equal(85, values.MeanA.Value, 9);
            Assert.Equal(70, values.Min);
            Assert.Equal(100, values.Max);
            Assert.Equal(Math.Sqrt(125), values.StdDevP.Value, 9);
            Assert.Equal(4 / frames.Sum(v => 1 / v), values.MeanH.Value, 9);
            // Reads a statistic by property name, formatted the same way in any culture.
            Assert.Equal("85.000000", Helpers.GetPropertyValue<double?>(values, "MeanA")?.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture));

            // Clearing drops the statistics, but the frame items stay in data, so
            // ValuesStatsUpdate can compute them again.
            vm.ValuesStatsClear();
            Assert.Null(values.MeanA);
            vm.ValuesStatsUpdate();
            Assert.Equal(85, values.MeanA.Value, 9);

            Assert.True(vm.IsMetricFilled("VMAF") && vm.MetricIsFilled(2) && vm.IsFileEnabledWithDataExist());
            // Only VMAF is cleared: its value, statistics and frames. PSNR's data stays, so the
            // view model is still filled overall.
            vm.MetricClear("VMAF");
            Assert.False(vm.IsMetricFilled("VMAF") || vm.MetricIsFilled(2));
            Assert.Null(file.Values[2]);
            Assert.Null(values.MeanA);
            Assert.Empty(data.FramesItems);
            Assert.True(vm.IsMetricFilled("PSNR") && vm.IsMetricFilled());
        }

        [Fact]
        public void OptionsChange_ClearsResultsWithOtherOptions()
        {
            var vm = VMGet();
            vm.FileAdd(TestMedia.Noisy, true);
            Wait(vm);
            FileItem file = vm.Files[0];
            // Fills one metric for file 0 with the current options: its data, its displayed value
            // and one plot point.
            Action<int> fill = index =>
            {
                file.Data[index].ItemsSet(new DataDictionary() { { "mean", 85.0 } }, new MetricDataOptions(vm.Skip, vm.Duration, vm.Metrics[index].MetricOptions));
                vm.FileMetricValueSet(0, index, 85.0, TimeSpan.FromSeconds(1));
                vm.SerieAddPoint(index, file, 0, 85);
            };
            fill(0);
            fill(2);

            ((MetricVMAF)vm.Metrics[2]).PoolSet("harmonic_mean");
            // A VMAF option change clears only VMAF's data, value, time and plot series. PSNR
            // stays.
            Assert.False(file.Data[2].IsFilled);
            Assert.Null(file.Values[2]);
            Assert.Null(file.Elapsed[2]);
            Assert.Empty(vm.Plots[2].Series);
            Assert.True(file.Data[0].IsFilled);
            Assert.Equal("85.0000", file.Values[0]);
            Assert.Single(vm.Plots[0].Series);

            fill(2);
            // Skip belongs to every metric's data options, so changing it clears both filled
            // metrics.
            vm.Skip = vm.Skips[1];
            Assert.False(file.Data[0].IsFilled || file.Data[2].IsFilled);
            Assert.Null(file.Values[0]);
        }

        [Fact]
        public void Plots_TwoFilesTwoSeries_ExportPngAndSvg()
        {
            var vm = VMGet();
            vm.FileAdd(TestMedia.Noisy, true);
            vm.FileAdd(TestMedia.Large, true);
            Wait(vm);
            // Five live points per file: file 0 rises from 30 to 34 and file 1 falls from 40 to
            // 36.
            for (int frame = 0; frame < 5; frame++)
            {
                vm.SerieAddPoint(0, vm.Files[0], frame, val: 30 + frame);
                vm.SerieAddPoint(0, vm.Files[1], frame, val: 40 - frame);
            }
            // The points of a finished item replace the live ones
            vm.SerieAddPoints(0, vm.Files[1], new[] { new DataPoint(0, 1), new DataPoint(1, 2) });
            // One series per file, and only on the PSNR plot.
            Assert.Equal(2, vm.Plots[0].Series.Count);
            // The two finished points replaced file 1's five live ones.
            Assert.Equal(2, ((OxyPlot.Series.LineSeries)vm.Plots[0].Series[1]).Points.Count);
            Assert.Empty(vm.Plots[1].Series);

            Assert.True(vm.AxisXMaximumSet(0, 4));
            Assert.False(vm.AxisXMaximumSet(0, 3));
            vm.SerieRedraw(0, vm.Files[0], null, true);
            Assert.NotEmpty(vm.Plots[0].Png);

            vm.SelectedMetricTabIndex = 0;
            string png = Path.Combine(TestMedia.Dir, vm.MetricFNGet(0, "png"));
            string svg = Path.ChangeExtension(png, "svg");
            // The format follows the extension: the PNG starts with its 4-byte signature and the
            // SVG text holds an svg element.
            vm.MetricExport(png);
            vm.MetricExport(svg);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
            Assert.Contains("<svg", File.ReadAllText(svg));
        }

        [Fact]
        public void OverallProgress_WeightedByMetricAndFrames()
        {
            var psnr = new MetricPSNR(null) { IsEnabled = true };
            var vmaf = new MetricVMAF(null) { IsEnabled = true };
            var progress = new OverallProgress();
            // Only PSNR (weight 1) and VMAF (weight 25) are enabled, so for two files the total
            // weight is 52.
            progress.Init(new List<Metric>() { psnr, new MetricSSIM(null), vmaf }, 2); // (1 + 25) × 2
            progress.Start();
            progress.CurrentWeightSet(vmaf);
            // Progress stays at 0 until the frame total is known.
            progress.FramesProcessedSet(10); // frame count still unknown
            Assert.Equal(0, progress.Value);
            progress.FramesTotalSet(50);
            progress.FramesProcessedSet(10);
            // 10 of 50 frames is 0.2 of VMAF's weight 25, and 5/52 of 100 ≈ 9.62.
            Assert.Equal(25 * 0.2 * 100 / 52, progress.Value, 9);
            progress.IncFile();
            // After IncFile, VMAF's full weight for one file counts: 25/52 of 100 ≈ 48.08.
            Assert.Equal(25 * 100.0 / 52, progress.Value, 9);
            // Init(4) switches to counting four equal steps, so one Inc gives 25.
            progress.Init(4); // bad-frames count mode
            progress.Inc();
            Assert.Equal(25, progress.Value, 9);
        }
    }
}
