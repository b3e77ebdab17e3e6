using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// FF keeps its settings in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FFMetrics.Tests
{
    /// <summary>
    /// Test clips made by the real ffmpeg from lavfi sources in a temp folder, once per run.
    /// </summary>
    public static class TestMedia
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "FFMetrics.Tests." + Process.GetCurrentProcess().Id);

        /// <summary>
        /// A 2 s 320x240 25 fps test pattern with a sine tone.
        /// </summary>
        public static string Ref { get { return Make("ref.mp4", "-f lavfi -i testsrc=size=320x240:rate=25:duration=2 -f lavfi -i sine=duration=2 -pix_fmt yuv420p -c:v libx264 -c:a aac -shortest"); } }

        /// <summary>
        /// The reference with noise added.
        /// </summary>
        public static string Noisy { get { return Make("noisy.mp4", "-i \"" + Ref + "\" -vf noise=alls=40:allf=t -pix_fmt yuv420p -c:v libx264 -an"); } }

        /// <summary>
        /// A 640x480 copy of the reference, to be scaled back to its size.
        /// </summary>
        public static string Large { get { return Make("large.mp4", "-i \"" + Ref + "\" -vf scale=640:480 -pix_fmt yuv420p -c:v libx264 -an"); } }

        static TestMedia()
        {
            Directory.CreateDirectory(Dir);
            Global.SetTempDir(Dir);
            FF.Set(new ProgramConfig());
        }

        public static string Make(string name, string args)
        {
            string fs = Path.Combine(Dir, name);
            lock (Dir)
            {
                if (!File.Exists(fs))
                {
                    using (Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + args + " \"" + fs + "\"") { UseShellExecute = false }))
                    {
                        p.WaitForExit();
                        Assert.Equal(0, p.ExitCode);
                    }
                }
            }
            return fs;
        }

        /// <summary>
        /// A FileItem with its media info loaded, as the view model loads it.
        /// </summary>
        public static FileItem FileGet(string fs, int metricsCount = 3)
        {
            var file = new FileItem(fs, true, metricsCount);
            var info = new MediaInfo();
            FF.MediaInfoGet(info, fs);
            file.MediaInfo = info;
            return file;
        }
    }
}
