/*
 * Holds program-wide helpers: the temporary folder, set by the static constructor and again by
 * SetTempDir; the assembly version; and a registry lookup of the installed .NET Framework 4.5+
 * release.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace FFMetrics
{
    public static class Global
    {
        /// <summary>
        /// Folder for temporary files, with a trailing separator. It holds a FFMetrics folder for
        /// the VMAF logs.
        /// </summary>
        public static string TempDir { get; private set; }

        static Global()
        {
            SetTempDir(Path.GetTempPath());
        }

        public static void SetTempDir(string dir)
        {
            // GetFullPath makes a relative dir absolute, and the trailing separator lets callers
            // append names directly.
            dir = Helpers.NormalizeDirSpec(Path.GetFullPath(dir));
            // Created before TempDir is assigned, so if the folder cannot be created this throws
            // and the previous TempDir stays.
            Directory.CreateDirectory(dir + "FFMetrics");
            TempDir = dir;
        }
    }

    public static class ProgramInfo
    {
        public static string Version { get { return typeof(ProgramInfo).Assembly.GetName().Version.ToString(); } }
    }

    public static class DotNetUtils
    {
        /// <summary>
        /// The installed .NET Framework 4.5+ as 450 ... 480 from the registry Release value, or
        /// null (not Windows, no key, older release).
        /// </summary>
        public static int? Get45PlusVersion()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return null;
            }
            try
            {
                // OpenSubKey gives null for a missing key, which the ?. below turns into no match
                // and a null result.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    if (key?.GetValue("Release") is int release)
                    {
                        // Pairs of the lowest Release value and its version, highest first, so the
                        // first pair the release reaches wins: 461310 is at least 461308 but below
                        // 461808, giving 471.
                        int[,] versions = { { 528040, 480 }, { 461808, 472 }, { 461308, 471 }, { 460798, 470 }, { 394802, 462 }, { 394254, 461 }, { 393295, 460 }, { 379893, 452 }, { 378675, 451 }, { 378389, 450 } };
                        for (int i = 0; i < versions.GetLength(0); i++)
                        {
                            if (release >= versions[i, 0])
                            {
                                return versions[i, 1];
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A registry failure is only logged, and the method then returns null.
                Log.Write(LogLevel.DEBUG, "DotNetUtils.Get45PlusVersion: " + e.Message);
            }
            return null;
        }
    }
}
