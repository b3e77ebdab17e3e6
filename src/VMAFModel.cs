using System.IO;

namespace FFMetrics
{
    /// <summary>
    /// A built-in libvmaf model (fs null, name its version) or a model file (name null, taken from
    /// the file name, e.g. vmaf-models/vmaf_v0.6.1.json is vmaf_v0.6.1).
    /// </summary>
    public class VMAFModel
    {
        public string FS { get; private set; }
        public string Name { get; private set; }
        public bool IsBuiltIn { get { return FS == null; } }
        public bool IsChecked { get; set; }
        public bool IsDefault { get; set; }
        public int? MinHeight { get; set; }

        public VMAFModel(string fs, string name)
        {
            FS = fs;
            Name = name ?? Path.GetFileNameWithoutExtension(fs);
        }
    }

    public class VMAFPool
    {
        public string Value { get; private set; }
        public string Name { get; private set; }

        public VMAFPool(string value, string name)
        {
            Value = value;
            Name = name;
        }
    }

    public class VMAFSubsample
    {
        public int Value { get; private set; }
        public string Name { get; private set; }

        public VMAFSubsample(int value, string name)
        {
            Value = value;
            Name = name;
        }
    }
}
