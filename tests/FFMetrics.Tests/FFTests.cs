/*
 * Exercises the ffmpeg wrapper against the clips that TestMedia builds in its directory, and also
 * tests the plain parsing helpers. Most tests run a real ffmpeg for version probing, media info
 * with idet, thumbnails, frame extraction and filter-graph escaping that ffmpeg must read back.
 * The logger test swaps the static program log, and it re-initializes Log with a logger that has
 * no file before it reads back what was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FFMetrics.Tests
{
    public class FFTests
    {
        [Fact]
        public void VersionInfoLoad_DetectsFFmpegAndSurvivesMissingOne()
        {
            Assert.NotNull(TestMedia.Dir);
            var info = new VersionInfo();
            info.Load();
            Assert.True(info.Status >= 0, info.Message);
            // VersionShort must begin with major.minor digits.
            Assert.Matches(@"^\d+\.\d+", info.VersionShort);
            Assert.True(info.IsSupported() && info.IsSupported("PSNR") && info.IsSupported("SSIM"));

            string executable = FF.Executable;
            // FF.Executable is global state, so the finally block restores it even when an assert
            // fails; otherwise later tests would run against a missing ffmpeg.
            FF.Executable = Path.Combine(TestMedia.Dir, "no-such-ffmpeg");
            try
            {
                var missing = new VersionInfo();
                missing.Load();
                Assert.True(missing.Status < 0);
                Assert.False(string.IsNullOrEmpty(missing.Message));
                // A failed Load leaves both forms of IsSupported false, because Status is negative
                // and no metric was marked supported.
                Assert.False(missing.IsSupported() || missing.IsSupported("PSNR") || missing.IsSupported("SSIM"));
            }
            finally
            {
                FF.Executable = executable;
            }
        }

        [Fact]
        public void MediaInfoGet_ReadsClipAndIdetAndFailsSoftOnMissingFile()
        {
            // The asserts below require TestMedia.Ref to be a 2-second, 320x240 clip at 25 frames
            // per second with one 44.1 kHz audio stream.
            MediaInfo info = TestMedia.FileGet(TestMedia.Ref).MediaInfo;
            Assert.True(info.IsFilled);
            Assert.Equal("320 240", info.Video0.Resolution.ToString());
            Assert.Equal(25, info.Video0.GetFrameRate());
            Assert.Equal(2, info.Duration.TotalSeconds, 1);
            Assert.Equal(0, info.Start);
            Assert.True(info.BitRate.Value > 0);
            Assert.Equal(44100, Assert.Single(info.AudioStreams).Frequency.Value);
            // A null mode gives the long form: the size, then the frame rate with p or i from the
            // field type, then the format text.
            Assert.Equal("320x240-25p, yuv420p(progressive)", info.Video0.ToString((VideoStreamToStringMode?)null));
            Assert.Equal("240p, " + info.Video0.BitRate.ToString(' '), info.Video0.ToString(VideoStreamToStringMode.SHORT));
            // A stream tag DURATION with fewer than five fraction digits.
            var tags = new Metadata("      NUMBER_OF_BYTES : 1000000\n      DURATION        : 00:00:10.00\n");
            // DURATION gives 10 s, and 1,000,000 bytes × 8 / 10 s = 800,000 bit/s, which is
            // reported as 800, so BitRate is in kbit/s.
            Assert.Equal(TimeSpan.FromSeconds(10), tags.Duration);
            Assert.Equal(800, tags.BitRate.Value);

            // Interlaced frames in a stream flagged progressive: idet wins.
            string interlaced = TestMedia.Make("interlaced.mp4", "-f lavfi -i mandelbrot=size=320x240:rate=50 -t 2 -vf tinterlace=interleave_top -pix_fmt yuv420p -c:v libx264");
            // tinterlace=interleave_top weaves 50 fps frames into 25 fps interlaced frames, but
            // the stream is still printed as progressive; the idet result wins, so the summary
            // shows 25i.
            VideoStream video = TestMedia.FileGet(interlaced).MediaInfo.Video0;
            Assert.Equal("yuv420p(progressive)", video.Format.ToString());
            Assert.False(video.Format.ProgressiveIDET);
            Assert.StartsWith("320x240-25i", video.ToString((VideoStreamToStringMode?)null));

            var none = new MediaInfo();
            // MediaInfoGet does not throw for a missing file; it sets a nonzero Status, a message
            // that names the file, and leaves IsFilled false.
            FF.MediaInfoGet(none, Path.Combine(TestMedia.Dir, "no-such-file.mp4"));
            Assert.NotEqual(0, none.Status);
            Assert.Contains("no-such-file", none.Message);
            Assert.False(none.IsFilled);
        }

        [Fact]
        public void VideoStreamFormat_ParsesRangeSpaceAndFieldOrder()
        {
            var hdr = new VideoStreamFormat("yuv420p10le(tv, bt2020nc/bt2020/smpte2084)");
            Assert.Equal("bt2020nc/bt2020/smpte2084", hdr.ToString(VideoStreamFormatToStringMode.COLOR_SPACE_FULL));
            Assert.Equal("TV", hdr.ToString(VideoStreamFormatToStringMode.COLOR_RANGE));
            // With no field order and no idet result, the field type prints empty.
            Assert.Equal("", hdr.ToString(VideoStreamFormatToStringMode.FIELD_TYPE));
            // Split2 keeps "top coded first (swapped)" as one item, and because it contains "
            // first" it becomes FieldOrder, which prints i; with no tv or pc item the range prints
            // empty.
            var tff = new VideoStreamFormat("yuv420p(top coded first (swapped))");
            Assert.Equal("i", tff.ToString(VideoStreamFormatToStringMode.FIELD_TYPE));
            Assert.Equal("", tff.ToString(VideoStreamFormatToStringMode.COLOR_RANGE));
            // A set ProgressiveIDET takes precedence over FieldOrder.
            tff.ProgressiveIDET = true;
            Assert.Equal("p", tff.ToString(VideoStreamFormatToStringMode.FIELD_TYPE));
        }

        [Fact]
        public void ThumbnailGet_ReturnsBmpOfRequestedSize()
        {
            byte[] bmp = FF.ThumbnailGet(TestMedia.FileGet(TestMedia.Ref), 160, 120);
            // A BMP starts with "BM"; its info header holds the width at offset 18 and the height
            // at offset 22, and the height is negative for top-down rows, hence Math.Abs.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp, 0, 2));
            Assert.Equal(160, BitConverter.ToInt32(bmp, 18));
            Assert.Equal(120, Math.Abs(BitConverter.ToInt32(bmp, 22)));
        }

        [Fact]
        public void BadFrameExtract_WritesPngAtOffset()
        {
            FileItem file = TestMedia.FileGet(TestMedia.Ref);
            // BadFrameExtract returns the path of the image it wrote; 0.2 and 1.5 are offsets into
            // the 2-second clip, far enough apart to give different frames.
            byte[] early = File.ReadAllBytes(FF.BadFrameExtract(file, "png", 0.2));
            byte[] late = File.ReadAllBytes(FF.BadFrameExtract(file, "png", 1.5));
            // A PNG starts with 0x89 and "PNG"; bytes 16 to 19 hold the big-endian IHDR width, and
            // 320 fits in the two low bytes read here.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new ArraySegment<byte>(early, 0, 4));
            Assert.Equal(320, early[18] << 8 | early[19]);
            Assert.NotEqual(early, late);
        }

        [Fact]
        public void Logger_WritesHeaderOnceAndRowsLineUp_LogReopensAfterClose()
        {
            string fs = Path.Combine(TestMedia.Dir, "results.csv");
            // Both passes open the same CSV, but only the first finds it empty and writes the
            // header, so the file ends with one header and two rows.
            for (int save = 0; save < 2; save++)
            {
                var logger = new Logger(LogLevel.DEBUG, fs, true);
                if (logger.IsEmpty())
                {
                    // The false argument keeps the time stamp off the header line; each row gets a
                    // time stamp in front, as lines[2] shows.
                    logger.Log(new List<string> { "DateTime", "Value", "FileSpec" }, '\t', false);
                }
                logger.Log(new List<string> { "1.5", "a.mp4" });
                logger.Close();
            }
            string[] lines = File.ReadAllLines(fs);
            Assert.Equal(3, lines.Length);
            Assert.Equal("DateTime\tValue\tFileSpec", lines[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\t1\.5\ta\.mp4$", lines[2]);

            string log = Path.Combine(TestMedia.Dir, "main.log");
            // The WARNING level must drop the DEBUG line, an ERROR written after Close must still
            // reach the file, and WriteCommand prefixes the executable name passed to Init.
            Log.Init(new Logger(LogLevel.WARNING, log, false, true), "ffmpeg", true);
            Log.Write(LogLevel.DEBUG, "hidden");
            Log.Close();
            Log.Write(LogLevel.ERROR, "after", "close");
            Log.WriteCommand("-i x");
            // A file that cannot be written is reported once in the program log.
            string missing = Path.Combine(TestMedia.Dir, "missing", "r.csv");
            // The directory "missing" does not exist, so both writes fail, yet the program log
            // must hold only one "Cannot write" error for that path.
            var failing = new Logger(LogLevel.DEBUG, missing, true);
            failing.Log(new List<string> { "a" });
            failing.Log(new List<string> { "b" });
            Log.Init(new Logger(LogLevel.ERROR, null, false), null, false);
            string text = File.ReadAllText(log);
            Assert.Single(Regex.Matches(text, Regex.Escape("[ERROR] Cannot write " + missing + ": ")));
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("[ERROR] after close", text);
            Assert.Contains("ffmpeg -i x", text);
        }

        [Fact]
        public void Subst_LavfiDropsEmptyOptionsAndEscapesQuotedPaths()
        {
            string filter = "libvmaf=log_path='{{log_path}}':model_path='{{model_path}}':n_subsample={{n}}:model=version={{model_version}}";
            var vars = new Dictionary<string, string> { { "log_path", @"C:\x\y.log" }, { "model_path", "" }, { "n", "1" }, { "model_version", "vmaf_v0.6.1" } };
            // The empty model_path drops its whole option; in the log path the colon and the
            // backslashes are escaped, so C:\x\y.log becomes C\:\\x\\y.log.
            Assert.Equal(@"libvmaf=log_path='C\:\\x\\y.log':n_subsample=1:model=version=vmaf_v0.6.1", Helpers.Subst(filter, vars, SubstType.LAVFI));
            vars["log_path"] = null;
            vars["model_path"] = "m.json";
            vars["model_version"] = null;
            // Null values drop their options too, including model=version=..., while m.json passes
            // through unchanged.
            Assert.Equal("libvmaf=model_path='m.json':n_subsample=1", Helpers.Subst(filter, vars, SubstType.LAVFI));
            // CMD mode inserts the already quoted "a b" as it is and leaves {{x}}, which has no
            // entry, in place.
            Assert.Equal("-i \"a b\" {{x}}", Helpers.Subst("-i {{src}} {{x}}", new Dictionary<string, string> { { "src", CommandLine.EscapeArgument("a b", "src") } }, SubstType.CMD));

            // ffmpeg itself reads back a path with : ' and \ in it.
            string stats = Path.Combine(TestMedia.Dir, @"s:t'a\ts.log");
            // The file name holds a colon, a quote and a backslash; an exit code of 0 and the
            // existing stats file show that the path survived both the filter-graph escaping and
            // the command-line escaping.
            string lavfi = Helpers.Subst("[0:v][0:v]ssim=stats_file='{{f}}':eof_action={{e}}", new Dictionary<string, string> { { "f", stats } }, SubstType.LAVFI);
            Assert.Equal(0, FF.Exec("-hide_banner -nostdin -f lavfi -i color=s=32x32:d=0.2 -lavfi " + CommandLine.EscapeArgument(lavfi, "lavfi") + " -f null -").Code);
            Assert.True(File.Exists(stats));
        }

        [Fact]
        public void ParseLineAndSplit2_KeepColonsAndParentheses()
        {
            // ParseLine splits each item at its first colon only, so the time keeps its own
            // colons; keys come back upper-cased and the trailing \r is dropped.
            var pairs = Helpers.ParseLine("Duration: 00:00:10.04, start: -0.021000, bitrate: N/A\r", ',', ':');
            Assert.Equal("00:00:10.04", pairs["DURATION"]);
            Assert.Equal("N/A", pairs["BITRATE"]);
            Assert.True(Helpers.TryParseDouble(pairs["START"], out double start) && start == -0.021);
            // With its third argument false, TryParseDouble rejects the negative -1.
            Assert.False(Helpers.TryParseDouble("-1", out _, false));
            // Commas inside parentheses do not split, and leading spaces are trimmed from each
            // item.
            Assert.Equal(new List<string> { "h264 (High) (avc1 / 0x31637661)", "yuv420p(tv, bt709, progressive)", "1920x1080 [SAR 1:1 DAR 16:9]" },
                Helpers.Split2(" h264 (High) (avc1 / 0x31637661), yuv420p(tv, bt709, progressive), 1920x1080 [SAR 1:1 DAR 16:9]", ','));
        }
    }
}
