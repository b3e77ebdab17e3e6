using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using FFMetrics.Properties;

namespace FFMetrics
{
    public class ProgramOptionsFile
    {
        public string FS { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// The options of a project file (.ffmproj, JSON) and of the user settings. Every member is
    /// nullable: null means unset, which Add relies on.
    /// </summary>
    public class ProgramOptions
    {
        public string ProjectFS { get; set; }
        public string RefFS { get; set; }
        public List<ProgramOptionsFile> Files { get; set; }
        /// <summary>
        /// Names of the enabled metrics.
        /// </summary>
        public List<string> Metrics { get; set; }
        public string VMAFModel { get; set; }
        public string VMAFPool { get; set; }
        public int? VMAFSubsample { get; set; }
        public bool? VMAFPhoneModel { get; set; }
        /// <summary>
        /// Seconds.
        /// </summary>
        public int? Skip { get; set; }
        /// <summary>
        /// Seconds; 0 is the whole stream.
        /// </summary>
        public int? Duration { get; set; }
        public string ScalingMethod { get; set; }
        public bool? LogFrames { get; set; }
        public string LogFramesDir { get; set; }
        public bool? LogCommands { get; set; }
        public bool? AutoSaveResults { get; set; }
        public string AutoSaveResultsFS { get; set; }
        public string SaveResultsFS { get; set; }
        public int? PlotUpdateSpeedFrame { get; set; }
        public bool? ManualPlotWindow { get; set; }

        public ProgramOptions()
        {
        }

        /// <summary>
        /// withDefaults false leaves every member unset.
        /// </summary>
        public ProgramOptions(bool withDefaults)
        {
            if (withDefaults)
            {
                Skip = 0;
                Duration = 0;
                VMAFPool = "mean";
                VMAFSubsample = 1;
                VMAFPhoneModel = false;
                ScalingMethod = "bicubic";
                LogFrames = false;
                LogCommands = false;
                AutoSaveResults = false;
                ManualPlotWindow = false;
            }
        }

        /// <summary>
        /// Merges other into this: overwrite takes every member set in other, otherwise only the
        /// members unset here are filled.
        /// </summary>
        public void Add(ProgramOptions other, bool overwrite)
        {
            if (other == null) return;

            foreach (var property in typeof(ProgramOptions).GetProperties())
            {
                object value = property.GetValue(other);
                if (value != null && (overwrite || property.GetValue(this) == null))
                {
                    property.SetValue(this, value);
                }
            }
        }

        /// <summary>
        /// Throws when the file cannot be read. ProjectFS becomes the path it was read from.
        /// </summary>
        public static ProgramOptions LoadFromFile(string fs)
        {
            Log.Write(LogLevel.DEBUG, "ProgramOptions.LoadFromFile: " + fs);
            var item = Json.FileRead<ProgramOptions>(fs);
            if (item != null)
            {
                item.ProjectFS = fs;
            }
            return item;
        }

        public void SaveToFile(string fs)
        {
            Log.Write(LogLevel.DEBUG, "ProgramOptions.SaveToFile: " + fs);
            Json.FileWrite(fs, this);
        }

        /// <summary>
        /// Never null: blank options when nothing usable is stored.
        /// </summary>
        public static ProgramOptions LoadFromSettings()
        {
            ProgramOptions item = null;
            try
            {
                Settings.Default.Reload();
                string json = Settings.Default.ProgramOptions;
                if (!string.IsNullOrEmpty(json))
                {
                    item = JsonConvert.DeserializeObject<ProgramOptions>(json);
                }
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.WARNING, "ProgramOptions.LoadFromSettings: " + e.Message);
            }
            return item ?? new ProgramOptions(false);
        }

        public void SaveToSettings()
        {
            Log.Write(LogLevel.DEBUG, "ProgramOptions.SaveToSettings");
            Settings.Default.ProgramOptions = JsonConvert.SerializeObject(this);
            Settings.Default.Save();
        }
    }
}
