/*
 * Reads and writes JSON files with Newtonsoft.Json; IsValid turns any read or parse failure into
 * false after a debug log entry.
 */
using System.IO;
using Newtonsoft.Json;

namespace FFMetrics
{
    public static class Json
    {
        /// <summary>
        /// The file's object; a file that is missing or does not parse throws.
        /// </summary>
        public static T FileRead<T>(string fs)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(fs));
        }

        public static bool IsValid<T>(string fs)
        {
            try
            {
                // A file holding the JSON literal null deserializes to null and counts as invalid.
                return FileRead<T>(fs) != null;
            }
            catch (System.Exception e)
            {
                Log.Write(LogLevel.DEBUG, "Json.IsValid: " + fs, e.Message);
                return false;
            }
        }

        public static void FileWrite(string fs, object obj)
        {
            File.WriteAllText(fs, JsonConvert.SerializeObject(obj, Formatting.Indented));
        }
    }
}
