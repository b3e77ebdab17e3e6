using System.IO;
using Newtonsoft.Json;

namespace FFMetrics
{
    public static class Json
    {
        /// <summary>
        /// The file's object, or default when it is missing or does not parse.
        /// </summary>
        public static T FileRead<T>(string fs)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(fs));
            }
            catch (System.Exception e)
            {
                Log.Write(LogLevel.DEBUG, "Json.FileRead: " + fs, e.Message);
                return default(T);
            }
        }

        public static bool IsValid<T>(string fs)
        {
            return FileRead<T>(fs) != null;
        }

        public static void FileWrite(string fs, object obj)
        {
            File.WriteAllText(fs, JsonConvert.SerializeObject(obj, Formatting.Indented));
        }
    }
}
