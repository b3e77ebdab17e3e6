/*
 * Parses the command-line arguments into the inherited program options. Arguments without a
 * leading dash fill the reference path first, then the list of distorted files. Dashed arguments
 * are matched case-insensitively once the dash is removed. Options that take a value consume the
 * next argument. Unknown options are logged as warnings and skipped, and IsFilled records whether
 * anything was recognised.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FFMetrics
{
    /// <summary>
    /// The command line: options named after the members (case-insensitive, with a leading '-'),
    /// then the reference file and the distorted files:
    /// FFMetrics.exe [-ProjectFS file] [-Run] [-Exit] [-SaveResults] [-AutoSaveResultsFS file]
    /// [-TempDir dir] [-LogLevel DEBUG|INFO|WARNING|ERROR] [-LogCommands] [-Metrics PSNR,SSIM,VMAF]
    /// [-VMAFModel name] [-VMAFPool mean|harmonic_mean] [-VMAFSubsample n] [-VMAFPhoneModel]
    /// [-Skip seconds] [-Duration seconds] [-ScalingMethod name] [-LogFrames] [-LogFramesDir dir]
    /// [reference [distorted ...]]
    /// </summary>
    public class ArgsOptions : ProgramOptions
    {
        /// <summary>
        /// An option or a file was given.
        /// </summary>
        public bool IsFilled { get; private set; }
        public bool Run { get; private set; }
        public bool Exit { get; private set; }
        public bool SaveResults { get; private set; }
        public string TempDir { get; private set; }
        public LogLevel LogLevel { get; private set; } = LogLevel.INFO;

        /// <summary>
        /// args[0] is the executable.
        /// </summary>
        public ArgsOptions(string[] args) : base(false)
        {
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                // Value moves i past the argument it takes, so the loop does not read it again as
                // a file. The next argument is taken even when it starts with a dash: "-TempDir
                // -Run" sets TempDir to "-Run". At the end of args it returns null and does not
                // advance.
                string Value() { return i + 1 < args.Length ? args[++i] : null; }
                // The next argument is consumed even when it is not a number. "-Skip x 5" sets
                // Skip to null, and "5" is then read as a file.
                int? Int() { return int.TryParse(Value(), out int n) ? n : (int?)null; }

                if (!arg.StartsWith("-"))
                {
                    // The first bare argument is the reference; each later one is appended in
                    // order as an enabled file.
                    if (RefFS == null)
                    {
                        RefFS = arg;
                    }
                    else
                    {
                        if (Files == null) Files = new List<ProgramOptionsFile>();
                        Files.Add(new ProgramOptionsFile() { FS = arg, IsEnabled = true });
                    }
                    IsFilled = true;
                    continue;
                }

                switch (arg.Substring(1).ToUpperInvariant())
                {
                    case "PROJECTFS": ProjectFS = Value(); break;
                    case "RUN": Run = true; break;
                    case "EXIT": Exit = true; break;
                    case "SAVERESULTS": SaveResults = true; break;
                    case "AUTOSAVERESULTSFS": AutoSaveResultsFS = Value(); break;
                    case "TEMPDIR": TempDir = Value(); break;
                    case "LOGLEVEL":
                        string level = Value();
                        if (Enum.TryParse(level, true, out LogLevel logLevel)) LogLevel = logLevel;
                        else Log.Write(LogLevel.WARNING, "ArgsOptions: unknown log level " + level);
                        break;
                    case "LOGCOMMANDS": LogCommands = true; break;
                    // "psnr,vmaf," gives ["PSNR", "VMAF"]: empty entries are dropped. A missing
                    // value gives an empty list, not null.
                    case "METRICS": Metrics = (Value() ?? "").ToUpperInvariant().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList(); break;
                    case "VMAFMODEL": VMAFModel = Value(); break;
                    case "VMAFPOOL": VMAFPool = Value(); break;
                    case "VMAFSUBSAMPLE": VMAFSubsample = Int(); break;
                    case "VMAFPHONEMODEL": VMAFPhoneModel = true; break;
                    case "SKIP": Skip = Int(); break;
                    case "DURATION": Duration = Int(); break;
                    case "SCALINGMETHOD": ScalingMethod = Value(); break;
                    case "LOGFRAMES": LogFrames = true; break;
                    case "LOGFRAMESDIR": LogFramesDir = Value(); break;
                    default:
                        Log.Write(LogLevel.WARNING, "ArgsOptions: unknown option ignored: " + arg);
                        // continue skips the IsFilled assignment below, so an unknown option alone
                        // leaves IsFilled false.
                        continue;
                }
                // Any recognised option sets IsFilled, even when its value was missing or could
                // not be parsed.
                IsFilled = true;
            }
        }
    }
}
