/*
 * Runs the external ffmpeg executable with command templates from configuration and turns its text
 * output into program objects. Set must run first: it copies templates and timeouts from
 * ProgramConfig into static properties that every other method reads. Each operation fills a
 * template through Helpers.Subst, hands the command line to Exec and reads the ExecStatus it
 * returns, where negative codes come from Exec itself and zero or positive codes are ffmpeg's own
 * exit code. MediaInfoParse and VersionInfoParse pick duration, streams, bitrate, interlace
 * results and filter support out of that output with the static regular expressions.
 * FrameImageExtract, BadFrameExtract and ThumbnailGet write single frames to image files in the
 * temp directory.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace FFMetrics
{
    /// <summary>
    /// Static-only wrapper: all fields and properties are static, so every caller shares the same
    /// executable name, templates and timeouts.
    /// </summary>
    public class FF
    {
        private static readonly Regex VersionRegex      = new Regex("^ffmpeg version\\s+(.+)\\sCopyright", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Skips leading non-digits and takes two or three dot-separated numbers, so "n4.4.1-abc"
        /// gives "4.4.1" and "4.4-full" gives "4.4".
        /// </summary>
        private static readonly Regex VersionShortRegex = new Regex("^\\D*(\\d+\\.\\d+(?:\\.\\d+)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Multiline so ^ matches at each line of the filter list; the line must start with
        /// whitespace, then a 3–5 character flags column of letters or dots, then the filter name.
        /// </summary>
        private static readonly Regex FilterPSNRRegex   = new Regex("^\\s+[A-Z.]{3,5}\\s+psnr\\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex FilterSSIMRegex   = new Regex("^\\s+[A-Z.]{3,5}\\s+ssim\\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex FilterVMAFRegex   = new Regex("^\\s+[A-Z.]{3,5}\\s+libvmaf\\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex HWOptionsFRegex   = new Regex("Hardware[^:]+:(.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Group 3 is the "Duration: ..." line and group 4 everything after it up to the line
        /// before "Stream mapping:"; one extra line is allowed between the Input header and
        /// Duration.
        /// </summary>
        private static readonly Regex MediaInfoInputRegex        = new Regex("\\b\\s*Input\\s+#(\\d+),([^\\n]+)\\n(?:.+?\\n)?\\s+(Duration:[^\\n]+)\\n\\s*(.+)?\\n\\s*Stream mapping:", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Groups 1 and 2 are file and stream index, group 3 optional text before the colon such as
        /// a language tag, group 4 the stream type, group 5 the rest of the line, group 6 the
        /// six-space indented lines under a four-space "Metadata:" line.
        /// </summary>
        private static readonly Regex MediaInfoStreamsRegex      = new Regex("\\b\\s*Stream\\s+#(\\d+):(\\d+)([^:]+)?:\\s*([^:]+):([^\\n]+)(?:\\n\\s{4}Metadata:[^\\n]+\\n((?:\\s{6}[^\\n]+\\n)+))?", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex MediaInfoBitRateRegex      = new Regex("\\b(\\d+)\\b\\s+(kb/s)\\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Matches the idet filter summaries; group 1 is the number in the "_idet_N" tag, group 3
        /// the list of counts that MediaInfoInterlaceWeightsRegex then splits.
        /// </summary>
        private static readonly Regex MediaInfoInterlaceRegex    = new Regex("\\[\\w+?_idet_(\\d+)[^\\]]+\\]\\s+(Single|Multi) frame detection\\s*:\\s*([^\\n]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex MediaInfoInterlaceWeightsRegex = new Regex("\\b(BFF|TFF|Progressive|Undetermined)\\s*:\\s*(\\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static ColorRange     ColorRangeDefault = new ColorRange(null, "None");
        /// <summary>
        /// Used as the process FileName and, in VersionInfoParse, to look for a copy of the program
        /// in the application directory.
        /// </summary>
        public static string Executable                = "ffmpeg";           // app name
        /// <summary>
        /// Used by Exec whenever a caller passes a null timeout.
        /// </summary>
        public static int    DefaultTimeout            = 5 * 1000;           // msec

        /// <summary>
        /// These stay null or zero until Set has been called.
        /// </summary>
        public static string BadFrameTemplate   { get; set; }                // command for bad frame detection
        public static int    BadFrameTimeout    { get; set; }                // timeout
        public static string MediaInfoTemplate  { get; set; }                // command for mediainfo
        public static int    MediaInfoTimeout   { get; set; }                // timeout
        public static string MetricTemplate     { get; set; }                // command for making metric log
        public static string ModelCheckTemplate { get; set; }                // command for vmaf model checking
        public static int    ModelCheckTimeout  { get; set; }                // timeout
        public static string ThumbnailTemplate  { get; set; }                // command for getting thumbnail
        public static int    ThumbnailTimeout   { get; set; }                // timeout
        public static string VersionInfoTemplate{ get; set; }                // command for version checking
        public static int    VersionInfoTimeout { get; set; }                // timeout

        /// <summary>
        /// Fills the {src} placeholder of MediaInfoTemplate with the escaped path and returns
        /// Exec's raw result. Only negative codes are logged as failure; a non-zero ffmpeg exit
        /// code still logs OK and is left to the caller.
        /// </summary>
        public static ExecStatus MediaInfoGet(string fs)
        {
            Log.Write(LogLevel.DEBUG, "FF.MediaInfoGet.Started: " + fs);
            Dictionary<string, string> p = new Dictionary<string, string>()
            {
                { "src", CommandLine.EscapeArgument(fs, "src") },
            };
            // get media info
            ExecStatus exec = FF.Exec(Helpers.Subst(MediaInfoTemplate, p, SubstType.CMD), MediaInfoTimeout);
            if (exec.Code < 0)
            {
                Log.Write(LogLevel.DEBUG, "FF.MediaInfoGet.Finished: FAIL", exec.Code.ToString(), exec.StdErr);
                Log.Write(LogLevel.WARNING, "Error getting media info for", fs, exec.StdErr);
            }
            else
            {
                Log.Write(LogLevel.DEBUG, "FF.MediaInfoGet.Finished: OK");
            }
            return exec;
        }

        /// <summary>
        /// Must run before any template-based call; otherwise Helpers.Subst receives null templates
        /// and timeouts are zero. The metric template has no timeout copied here.
        /// </summary>
        public static void Set(ProgramConfig programConfig)
        {
            FF.BadFrameTemplate    = programConfig.BadFrames.Template;
            FF.BadFrameTimeout     = programConfig.BadFrames.Timeout;
            FF.MediaInfoTemplate   = programConfig.MediaInfo.Template;
            FF.MediaInfoTimeout    = programConfig.MediaInfo.Timeout;
            FF.MetricTemplate      = programConfig.Metric.Template;
            FF.ModelCheckTemplate  = programConfig.ModelCheck.Template;
            FF.ModelCheckTimeout   = programConfig.ModelCheck.Timeout;
            FF.ThumbnailTemplate   = programConfig.Thumbnail.Template;
            FF.ThumbnailTimeout    = programConfig.Thumbnail.Timeout;
            FF.VersionInfoTemplate = programConfig.VersionInfo.Template;
            FF.VersionInfoTimeout  = programConfig.VersionInfo.Timeout;
        }

        // parse info from ffmpeg -i <FILE> -hide_banner -loglevel info -vf idet -frames:v 500 -an -sn -dn -f null NUL
        public static void MediaInfoGet(MediaInfo info, string fs)
        {
            // Only exit code 0 is parsed; otherwise the code and stderr go to Status and Message
            // and IsFilled is left untouched. The InvalidOperationException from MediaInfoParse is
            // not caught here and reaches the caller.
            ExecStatus exec = MediaInfoGet(fs);
            if(exec.Code == 0)
            {
                MediaInfoParse(info, exec.StdErr);
            }
            else
            {
                info.Status  = exec.Code;
                info.Message = exec.StdErr;
            }
        }
        private static void MediaInfoParse(MediaInfo info, string text)
        {
            Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.Started: " + text);
            // ffmpeg prints the input description on stderr, which is why the caller passes StdErr
            // as text.
            Match match = MediaInfoInputRegex.Match(text);
            if(!match.Success)
            {
                throw new InvalidOperationException("Could not parse media info (no input)");
            }

            Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.Metadata: " + match.Groups[3].Value);
            // Group 3 is a line like "Duration: 00:01:02.50, start: 0.000000, bitrate: 1200 kb/s";
            // the lookups below use upper-case keys.
            Dictionary<string, string> metadata = Helpers.ParseLine(match.Groups[3].Value, ',', ':');

            // get duration
            if(metadata.ContainsKey("DURATION"))
            {
                // A value TimeSpan cannot read, such as "N/A", throws and leaves Duration
                // unchanged.
                try
                {
                    // Fixed en-US culture so the "hh:mm:ss.ff" form reads the same on any system
                    // locale.
                    info.Duration = TimeSpan.Parse(metadata["DURATION"], new CultureInfo("en-US"));
                    Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.Duration: " + info.Duration.ToString(@"hh\:mm\:ss\.ff"));
                }
                catch(Exception) { /* Ignore this */ }
            }
            // get start
            if(metadata.ContainsKey("START") && Helpers.TryParseDouble(metadata["START"], out double start))
            {
                info.Start = start;
                Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.Start: " + info.Start.ToString(CultureInfo.InvariantCulture));
            }
            // get bitrate
            if(metadata.ContainsKey("BITRATE"))
            {
                // UInt.Find applies the "N kb/s" pattern to the value; a null result is logged as
                // unknown.
                info.BitRate = UInt.Find(metadata["BITRATE"], MediaInfoBitRateRegex);
                Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.BitRate: " + (info.BitRate == null ? ConverterHelper.Unknown : info.BitRate.ToString(' ')));
            }

            // Parse streams
            Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.Streams: " + match.Groups[4].Value);
            string streams = match.Groups[4].Value;
            foreach(Match m in MediaInfoStreamsRegex.Matches(streams))
            {
                // The "file:stream" id only feeds the log; the stream object gets the text from
                // group 3 as its Id.
                string   id = m.Groups[1].Value + ":" + m.Groups[2].Value;
                string   tn = m.Groups[3].Value;
                string   tp = m.Groups[4].Value;
                string   sf = m.Groups[5].Value;
                Metadata md = new Metadata(m.Groups[6].Value);
                Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.Stream #" + id + ": " + sf);
                // Upper-casing makes "Video", "Audio" and "Subtitle" match; other types such as
                // data streams fall to default and are not stored.
                switch(tp.ToUpper())
                {
                case "VIDEO":
                    VideoStream vi = new VideoStream(sf, md);
                    vi.Id = tn;
                    Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.VideoStream: " + vi.ToString());
                    info.VideoStreams.Add(vi);
                    break;
                case "AUDIO":
                    AudioStream ai = new AudioStream(sf, md);
                    ai.Id = tn;
                    Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.AudioStream: " + ai.ToString());
                    info.AudioStreams.Add(ai);
                    break;
                case "SUBTITLE":
                    SubtitleStream si = new SubtitleStream(sf, md);
                    si.Id = tn;
                    Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.AudioStream: " + si.ToString());
                    info.SubtitleStreams.Add(si);
                    break;
                default:
                    Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.UnknownStream");
                    break;
                }
            }
            // Searches the whole output, not just the stream block, because the idet summaries are
            // printed after processing.
            foreach(Match gi in MediaInfoInterlaceRegex.Matches(text))
            {
                // The tag number is used directly as a position in VideoStreams; numbers past the
                // end are skipped. Both the Single and Multi lines for the same number pass
                // through here, so the later line wins unless its result is undecided.
                int streamIndex = int.Parse(gi.Groups[1].Value);
                if(streamIndex < info.VideoStreams.Count)
                {
                    FrameTypeDetection detection = new FrameTypeDetection();
                    foreach(Match weight in MediaInfoInterlaceWeightsRegex.Matches(gi.Groups[3].Value))
                    {
                        detection.Set(weight.Groups[1].Value, int.Parse(weight.Groups[2].Value));
                    }
                    // Null means the counts did not decide, and any value already set is kept.
                    bool? isProgressive = detection.IsProgressive();
                    if(isProgressive != null)
                    {
                        info.VideoStreams[streamIndex].Format.ProgressiveIDET = isProgressive;
                    }
                }
            }
            // Set only after the whole parse, even if no stream matched; an exception earlier
            // leaves it false.
            info.IsFilled = true;
            Log.Write(LogLevel.DEBUG, "FF.MediaInfoParse.Finished: OK");
        }

        /// <summary>
        /// Launches Executable with args and returns a status whose Code is the exit code, -1 on an
        /// exception, -2 on timeout or -3 if the process is not seen as exited. A null timeout
        /// becomes DefaultTimeout; an empty dir means the application base directory.
        /// </summary>
        public static ExecStatus Exec(string args, int? timeout = null, string dir = null)
        {
            // perform call
            Log.WriteCommand(args);
            Log.Write(LogLevel.DEBUG, "FF.ExecStatus.Started", args);
            timeout       = timeout ?? DefaultTimeout;
            ExecStatus status = new ExecStatus();
            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();
            // Each handle is signalled when its stream delivers the final null line, so cleanup
            // can wait until all output has been appended.
            using(AutoResetEvent stdoutWaitHandle = new AutoResetEvent(false))
            using(AutoResetEvent stderrWaitHandle = new AutoResetEvent(false))
            using(Process process = new Process())
            {
                #region process config
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.Arguments = args;
                process.StartInfo.FileName = Executable;
                process.StartInfo.WorkingDirectory = string.IsNullOrEmpty(dir) ? AppDomain.CurrentDomain.BaseDirectory : dir;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += (sender, e) =>
                {
                    // Null Data marks end of stream, not an empty line.
                    if(e.Data == null)
                    {
                        stdoutWaitHandle.Set();
                    }
                    else
                    {
                        stdout.AppendLine(e.Data);
                    }
                };
                process.StartInfo.RedirectStandardError = true;
                process.ErrorDataReceived += (sender, e) =>
                {
                    if(e.Data == null)
                    {
                        stderrWaitHandle.Set();
                    }
                    else
                    {
                        stderr.AppendLine(e.Data);
                    }
                };
                #endregion process config
                #region process start
                // Lets the cleanup skip HasExited and the handle waits when Start threw, since
                // there is then no running process to ask about.
                bool started = false;
                try
                {
                    process.Start();
                    started = true;
                    // Below-normal priority keeps long converter runs from starving the UI. A
                    // process that has already exited cannot take it.
                    try
                    {
                        process.PriorityClass = ProcessPriorityClass.BelowNormal;
                    }
                    catch(InvalidOperationException)
                    {
                    }
                    // Asynchronous reads can only begin after Start; redirecting both streams and
                    // reading them this way keeps a full pipe from blocking the child.
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if(process.WaitForExit((int)timeout))
                    {
                        process.WaitForExit(); // this second method asynchronous output has time to read
                        process.Refresh();
                        // After a successful wait HasExited should be true; -3 covers the case
                        // where the refreshed state still says otherwise.
                        status.Code = process.HasExited ? process.ExitCode : -3;
                        status.StdOut = stdout.ToString();
                        status.StdErr = stderr.ToString();
                        Log.Write(LogLevel.DEBUG, "FF.ExecStatus.StdOut: " + status.StdOut);
                        Log.Write(LogLevel.DEBUG, "FF.ExecStatus.StdErr: " + status.StdErr);
                        // Guarantees a non-empty message for callers that show StdErr on failure.
                        if(status.Code != 0 && string.IsNullOrEmpty(status.StdErr))
                        {
                            status.StdErr = "Could not get any output";
                        }
                    }
                    else // on timeout
                    {
                        // Any output collected so far is discarded; callers only see "Timed out".
                        status.Code = -2;
                        status.StdErr = "Timed out";
                    }
                }
                catch(Exception e)
                {
                    // Covers a missing executable or any other launch failure, with the exception
                    // message as StdErr.
                    status.Code = -1;
                    status.StdErr = e.Message;
                }
                finally
                {
                    #region process clean up
                    // Reached mainly after a timeout. CloseMainWindow returns false when the
                    // process has no main window, and the process is then killed.
                    if(started && !process.HasExited)
                    {
                        Log.Write(LogLevel.DEBUG, "FF.ExecStatus: External program not exited, trying to close it");
                        if(process.CloseMainWindow())
                        {
                            Log.Write(LogLevel.DEBUG, "FF.ExecStatus: External program closed successfully");
                        }
                        else
                        {
                            Log.Write(LogLevel.DEBUG, "FF.ExecStatus: External program closing failed. Killing it");
                            process.Kill();
                        }
                        process.WaitForExit();
                    }
                    if(started)
                    {
                        // Each wait is bounded by the timeout, so with the default 5000 ms a hung
                        // run can take about the wait for exit plus up to two more 5-second waits
                        // before returning.
                        stdoutWaitHandle.WaitOne((int)timeout);
                        stderrWaitHandle.WaitOne((int)timeout);
                    }
                    #endregion process clean up
                }
                #endregion process start
            }
            Log.Write(LogLevel.DEBUG, "FF.ExecStatus.Finished. stdout: " + status.StdOut + ", stderr: " + status.StdErr + "(" + status.Code.ToString() + ")");
            return status;
        }

        /// <summary>
        /// The version template is passed as-is, with no placeholder substitution.
        /// </summary>
        public static ExecStatus VersionInfoGet()
        {
            Log.Write(LogLevel.DEBUG, "FF.VersionInfoGet.Started");
            ExecStatus exec = FF.Exec(VersionInfoTemplate, VersionInfoTimeout);
            if(exec.Code < 0)
            {
               Log.Write(LogLevel.DEBUG, "FF.VersionInfoGet.Finished: FAIL", exec.Code.ToString(), exec.StdErr);
               Log.Write(LogLevel.WARNING, "Error getting FFMPEG version info", exec.StdErr);
            }
            else
            {
                Log.Write(LogLevel.DEBUG, "FF.VersionInfoGet.Finished: OK");
            }
            return exec;
        }

        /// <summary>
        /// Reads the version from stderr and the filter list from stdout of the same run. When no
        /// version is found, Status and Message are set before throwing, so the object still
        /// records the failure.
        /// </summary>
        public static void VersionInfoParse(VersionInfo ffinfo, ExecStatus status)
        {
            Log.Write(LogLevel.DEBUG, "FF.VersionInfoParse.Started");
            Match match = VersionRegex.Match(status.StdErr);
            if(!match.Success)
            {
                ffinfo.Status = -1;
                ffinfo.Message = "Could not parse output (no version found)";
                throw new InvalidOperationException("Could not parse output (no version found)");
            }
            ffinfo.Status           = status.Code;
            // Message keeps stdout, which holds the filter list checked below.
            ffinfo.Message          = status.StdOut;
            ffinfo.Version          = match.Groups[1].Value;
            // VersionShort starts as the full version string and is only replaced when the short
            // pattern finds a number.
            ffinfo.VersionShort     = match.Groups[1].Value;
            match                   = VersionShortRegex.Match(ffinfo.Version);
            if (match.Success)
                ffinfo.VersionShort = match.Groups[1].Value;
            // Each flag is true only if the filter list shows a line for that filter name.
            ffinfo.MetricSupportSet("PSNR", FilterPSNRRegex.IsMatch(status.StdOut));
            ffinfo.MetricSupportSet("SSIM", FilterSSIMRegex.IsMatch(status.StdOut));
            ffinfo.MetricSupportSet("VMAF", FilterVMAFRegex.IsMatch(status.StdOut));

            string nameNoExt        = Helpers.NormalizeDirSpec(AppDomain.CurrentDomain.BaseDirectory) + Executable;
            // True when the executable sits in the application directory, with or without the .exe
            // extension.
            ffinfo.IsLocal          = File.Exists(nameNoExt + ".exe") || File.Exists(nameNoExt);
            Log.Write(LogLevel.DEBUG, "FF.VersionInfoParse.Finished: OK");
        }

        /// <summary>
        /// Substitutes twice: the libvmaf filter template is filled with the model's settings, then
        /// the result is escaped as one argument into {filter} of ModelCheckTemplate. The model is
        /// marked as checked before the run, whatever the outcome, and only exit code 0 counts as
        /// supported.
        /// </summary>
        public static bool IsVMAFModelSupported(string libvmaf, VMAFModel model)
        {
            Log.Write(LogLevel.DEBUG, "FF.IsVMAFModelSupported.Started");
            model.IsChecked         = true;
            // prepare libvmaf filter configuration
            LibvmafConf conf        = new LibvmafConf(model);
            Dictionary<string, string> p = new Dictionary<string, string>()
            {
                { "filter", CommandLine.EscapeArgument(Helpers.Subst(libvmaf, conf.ToDictionary(), SubstType.LAVFI), "filter") },
            };
            // do filter test
            ExecStatus exec     = FF.Exec(Helpers.Subst(ModelCheckTemplate, p, SubstType.CMD), ModelCheckTimeout);
            if (exec.Code < 0)
            {
                Log.Write(LogLevel.DEBUG, "FF.IsVMAFModelSupported.Finished: FAIL", exec.Code.ToString(), exec.StdErr);
            }
            else
            {
                Log.Write(LogLevel.DEBUG, "FF.IsVMAFModelSupported.Finished: OK");
            }
            return (exec.Code == 0);
        }

        /// <summary>
        /// Fills {src}, {dest}, {offset}, {framerate} and {scale}. Framerate 0 becomes the word
        /// "null". Width 640 with no height gives "scale=640:-1", letting ffmpeg keep the aspect
        /// ratio, and with neither size the scale slot is also "null". Returns true only for exit
        /// code 0; callers still check that the file exists.
        /// </summary>
        public static bool FrameImageExtract(string template, int timeout, string srcFS, string destFS, double offset = 0 /*sec*/, double framerate = 0, int? width = null, int? height = null)
        {
            Log.Write(LogLevel.DEBUG, "FF.ImageGet.Started", srcFS, offset.ToString(CultureInfo.InvariantCulture), destFS);
            Dictionary<string, string> p = new Dictionary<string, string>
            {
                { "src",       CommandLine.EscapeArgument(srcFS,  "src")  },
                { "dest",      CommandLine.EscapeArgument(destFS, "dest") },
                { "offset",    offset   .ToString(CultureInfo.InvariantCulture) },
                { "framerate", framerate != 0 ? framerate.ToString(CultureInfo.InvariantCulture) : "null" },
                { "scale",     width != null || height != null ? "scale=" + (width == null ? -1 : width).ToString() + ":" + (height == null ? -1 : height).ToString() : "null" },
            };
            ExecStatus exec = FF.Exec(Helpers.Subst(template, p, SubstType.CMD), timeout);
            if(exec.Code < 0)
            {
                Log.Write(LogLevel.DEBUG, "FF.ImageGet.Finished: FAIL", exec.Code.ToString(), exec.StdErr);
                Log.Write(LogLevel.WARNING, "Error extracting image from", srcFS, "into file", destFS, exec.StdErr);
            }
            else
            {
                Log.Write(LogLevel.DEBUG, "FF.ImageGet.Finished: OK");
            }
            return (exec.Code == 0);
        }

        /// <summary>
        /// Needs parsed media info with a first video stream and a non-zero frame rate. On success
        /// returns the path of a new uniquely named temp file that the caller must delete;
        /// otherwise returns null.
        /// </summary>
        public static string BadFrameExtract(FileItem src, string ext, double offset /*sec*/)
        {
            if(src.IsExists && src.MediaInfo!= null && src.MediaInfo.IsFilled && src.MediaInfo.Video0 != null)
            {
                double framerate   = src.MediaInfo.Video0.GetFrameRate();
                string destName = Global.TempDir + Guid.NewGuid().ToString() + "." + ext;
                if (framerate != 0 && FrameImageExtract(BadFrameTemplate, BadFrameTimeout, src.FS, destName, offset, framerate) && File.Exists(destName))
                    return destName;
            }
            return null;
        }

        public static byte[] ThumbnailGet(FileItem src, int? width = null, int? height = null)
        {
            byte[] thumbnail = null;
            if(src.IsExists && src.MediaInfo!= null && src.MediaInfo.IsFilled && src.MediaInfo.Video0 != null)
            {
                // A GUID name keeps concurrent thumbnail runs from overwriting each other's temp
                // files.
                string destName = Global.TempDir + Guid.NewGuid().ToString() + ".bmp";
                double framerate   = src.MediaInfo.Video0.GetFrameRate();
                // Seeks one second past the stream start, or the whole duration if shorter: start
                // 2.0 and duration 0.5 give 2.5, while a 90-second file gives 3.0.
                double startPoint  = src.MediaInfo.Start + Math.Min(src.MediaInfo.Duration.TotalSeconds /*sec*/, 1);
                if (framerate != 0 && FrameImageExtract(ThumbnailTemplate, ThumbnailTimeout, src.FS, destName, startPoint, framerate, width, height) && File.Exists(destName))
                {
                    // The bitmap is read into memory and its temp file deleted, so the caller gets
                    // only bytes; null is returned if any earlier check or the extraction fails.
                    FileStream image = new FileStream(destName, FileMode.Open, FileAccess.Read);
                    thumbnail = new Byte[image.Length];
                    image.Read(thumbnail, 0, Convert.ToInt32(image.Length));
                    image.Close();
                    File.Delete(destName);
                }
            }
            return thumbnail;
        }
    }
}
