/*
 * Checks how ProgramOptions move between a project file, the command line, the user settings and
 * MainViewModel, and how a partial FFMetrics.conf keeps the defaults it leaves out. Adding files
 * starts the view model's background media-info queue, so each view-model test waits for that
 * queue before it asserts or ends. MetricsNew lists PSNR, SSIM and VMAF, so indices 0 to 2 name
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FFMetrics.Tests
{
    public class OptionsTests
    {
        private static List<Metric> MetricsNew()
        {
            return new List<Metric>() { new MetricPSNR(null), new MetricSSIM(null), new MetricVMAF(null) };
        }

        /// <summary>
        /// Lets the view model's media-info queue finish, so no worker outlives the test.
        /// </summary>
        private static void Wait(MainViewModel vm)
        {
            var done = new ManualResetEventSlim();
            // The callback is set before the wait and cleared afterwards; a queue that does not
            // finish within 60 s fails the test.
            vm.BW_OnComplete = () => done.Set();
            Assert.True(done.Wait(60000));
            vm.BW_OnComplete = null;
        }

        private static string FileWrite(string name, string text)
        {
            string fs = Path.Combine(TestMedia.Dir, name);
            File.WriteAllText(fs, text);
            return fs;
        }

        [Fact]
        public void ProjectSaveAndOpen()
        {
            var vm = new MainViewModel(MetricsNew());
            vm.RefFS = TestMedia.Ref;
            vm.FileAdd(TestMedia.Noisy, true);
            vm.FileAdd(TestMedia.Large, true);
            // The second file is disabled, PSNR and VMAF are enabled, SSIM is left off, Skip is 1
            // and the pool is harmonic mean, and each of these must survive the round trip.
            vm.FileGet(1).IsEnabled = false;
            vm.Metrics[0].IsEnabled = vm.Metrics[2].IsEnabled = true;
            vm.Skip = vm.Skips.First(d => d.Value == 1);
            ((MetricVMAF)vm.Metrics[2]).PoolSet("harmonic_mean");
            string fs = Path.Combine(TestMedia.Dir, "test.ffmproj");
            vm.OptionsGet().SaveToFile(fs);
            Wait(vm);

            var opened = new MainViewModel(MetricsNew());
            // Every metric is marked available first, because OptionsSet leaves a metric that is
            // not available disabled, as the CommandLine test shows.
            opened.Metrics.ForEach(metric => metric.IsAvailable = true);
            opened.OptionsSet(ProgramOptions.LoadFromFile(fs), false);
            Wait(opened);

            Assert.Equal(TestMedia.Ref, opened.RefFS);
            Assert.Equal(new[] { TestMedia.Noisy, TestMedia.Large }, opened.Files.Select(f => f.FS));
            Assert.True(opened.FileGet(0).IsEnabled);
            Assert.False(opened.FileGet(1).IsEnabled);
            Assert.Equal(new[] { true, false, true }, opened.Metrics.Select(m => m.IsEnabled));
            Assert.Equal(1, opened.Skip.Value);
            Assert.Equal("harmonic_mean", ((MetricVMAF)opened.Metrics[2]).Pool.Value);

            // A project file that is not JSON throws its JSON error, which MainWindow.OptionsLoad logs.
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => ProgramOptions.LoadFromFile(FileWrite("bad.ffmproj", "{ not json")));
        }

        [Fact]
        public void CommandLine()
        {
            // The program name alone means that no option was given.
            Assert.False(new ArgsOptions(new[] { "FFMetrics.exe" }).IsFilled);

            // As MainWindow.Initialize: the arguments are read before Log.Init, and their warnings reach the log.
            Log.Init(null, null, false);
            // Option names match in any case, metric names are upper-cased, the first plain path
            // is the reference and the rest are files; the unknown option only gives a warning,
            // which is held until the file logger below is set up.
            var args = new ArgsOptions(new[] { "FFMetrics.exe", "-run", "-Exit", "-SaveResults", "-AutoSaveResultsFS", "r.csv", "-Skip", "1",
                "-Metrics", "psnr,VMAF", "-VMAFModel", "vmaf_v0.6.1neg", "-NoSuchOption", TestMedia.Ref, TestMedia.Noisy, TestMedia.Large });
            string log = Path.Combine(TestMedia.Dir, "args.log");
            Log.Init(new Logger(LogLevel.INFO, log, false, true), "ffmpeg", false);
            // The file logger is replaced before args.log is read back.
            Log.Init(new Logger(LogLevel.ERROR, null, false), null, false);
            Assert.Contains("[WARNING] ArgsOptions: unknown option ignored: -NoSuchOption", File.ReadAllText(log));
            Assert.True(args.IsFilled && args.Run && args.Exit && args.SaveResults);
            Assert.Equal("r.csv", args.AutoSaveResultsFS);
            Assert.Equal(new[] { "PSNR", "VMAF" }, args.Metrics);
            Assert.Equal(TestMedia.Ref, args.RefFS);
            Assert.Equal(new[] { TestMedia.Noisy, TestMedia.Large }, args.Files.Select(f => f.FS));

            // As MainWindow.Initialize merges them, then Window_Loaded applies them.
            var options = new ProgramOptions(false);
            // The true argument lets the command-line values overwrite values already in options.
            options.Add(args, true);
            var vm = new MainViewModel(MetricsNew());
            var vmaf = (MetricVMAF)vm.Metrics[2];
            // VMAF gets two built-in models, so -VMAFModel can select vmaf_v0.6.1neg.
            vmaf.ModelsSet(new List<VMAFModel>() { new VMAFModel(null, "vmaf_v0.6.1"), new VMAFModel(null, "vmaf_v0.6.1neg") });
            vm.MetricGetByName("SSIM").IsAvailable = true; // PSNR is named but, as if ffmpeg lacked it, not available
            vm.OptionsSet(options, false);
            Wait(vm);

            Assert.Equal(TestMedia.Ref, vm.RefFS);
            Assert.Equal(2, vm.Files.Count);
            // PSNR is named but not available, and SSIM is available but not named, so only VMAF
            // ends up enabled.
            Assert.Equal(new[] { false, false, true }, vm.Metrics.Select(m => m.IsEnabled));
            Assert.Equal(1, vm.Skip.Value);
            Assert.Equal("vmaf_v0.6.1neg", vmaf.Model.Name);
        }

        [Fact]
        public void AddFillsUnsetOrOverwrites()
        {
            // With false, only unset values are filled: Skip stays 2 while Duration and Metrics
            // come in. With true, the set Skip of 7 wins, but the unset RefFS does not clear
            // base.mp4.
            var options = new ProgramOptions(false) { Skip = 2, RefFS = "base.mp4" };
            options.Add(new ProgramOptions(false) { Skip = 5, Duration = 10, Metrics = new List<string>() { "SSIM" } }, false);
            Assert.Equal(2, options.Skip);
            Assert.Equal(10, options.Duration);
            Assert.Equal(new[] { "SSIM" }, options.Metrics);

            options.Add(new ProgramOptions(false) { Skip = 7 }, true);
            Assert.Equal(7, options.Skip);
            Assert.Equal("base.mp4", options.RefFS);
        }

        [Fact]
        public void SettingsSaveAndLoad()
        {
            var options = new ProgramOptions(true)
            {
                ProjectFS = "p.ffmproj",
                RefFS = "ref.mp4",
                Files = new List<ProgramOptionsFile>() { new ProgramOptionsFile() { FS = "a.mp4", IsEnabled = false } },
                Metrics = new List<string>() { "VMAF" },
                VMAFSubsample = 3,
            };
            // This round-trips through Settings.ProgramOptions, and comparing the JSON of both
            // objects checks every serialized field at once.
            options.SaveToSettings();

            var loaded = ProgramOptions.LoadFromSettings();
            Assert.Equal(Newtonsoft.Json.JsonConvert.SerializeObject(options), Newtonsoft.Json.JsonConvert.SerializeObject(loaded));
        }

        [Fact]
        public void ConfigFile()
        {
            var config = ProgramConfig.LoadFromFile(FileWrite("FFMetrics.conf",
                "{ \"BadFrames\": { \"Count\": 3 }, \"Metrics\": { \"VMAF\": { \"BuiltInModels\": [ \"vmaf_v0.6.1\", \"vmaf_4k_v0.6.1\" ] } }," +
                " \"Plots\": { \"Series\": [ { \"SerieStyle\": { \"Color\": \"#FF0000\" } } ] } }"));
            Assert.Equal(3, config.BadFrames.Count);
            Assert.Equal("#FF0000", config.Plots.Series[0].SerieStyle.Color);
            // Sections the file leaves out, such as Thumbnail, keep their defaults; the
            // BuiltInModels list comes back in name order, not in the order written.
            Assert.NotNull(config.Thumbnail.Template);
            // Listed built-in models are taken without probing ffmpeg.
            Assert.Equal(new[] { "vmaf_4k_v0.6.1", "vmaf_v0.6.1" }, new MetricVMAF(config.Metrics["VMAF"]).ModelsListBuild().Select(m => m.Name));

            // As InitializeProgramConfig: the JSON error of a config that cannot be read reaches its catch, and the defaults apply.
            ProgramConfig bad = null;
            try
            {
                bad = ProgramConfig.LoadFromFile(FileWrite("bad.conf", "{ \"BadFrames\": "));
            }
            catch (Newtonsoft.Json.JsonException)
            {
            }
            // When the load throws, bad stays null and a new ProgramConfig gives the default
            // BadFrames.Count of 5.
            Assert.Equal(5, (bad ?? new ProgramConfig()).BadFrames.Count);
        }
    }
}
