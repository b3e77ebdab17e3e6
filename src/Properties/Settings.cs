using System.Configuration;

namespace FFMetrics.Properties
{
    /// <summary>
    /// The user settings: the last session's ProgramOptions as JSON.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ProgramOptions
        {
            get { return (string)this["ProgramOptions"]; }
            set { this["ProgramOptions"] = value; }
        }
    }
}
