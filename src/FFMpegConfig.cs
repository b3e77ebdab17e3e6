/*
 * Holds per-operation timeout values, and Set merges another Timeouts into this one by overwriting
 * only the values that the other one supplies.
 */
namespace FFMetrics
{
    public class Timeouts
    {
        public int Default { get; set; }

        public int? Info { get; set; }

        public int? MediaInfo { get; set; }

        public int? Thumbnail { get; set; } = null;

        public int? BadFrame { get; set; } = null;

        public int? ModelCheck {get;set;} = null;

        public void Set(Timeouts timeout)
        {
            // Default is copied only when it is above 500, so an unset zero or a small value keeps
            // the current default; for example, 300 is ignored and 1000 replaces it.
            if(timeout.Default > 500)
                Default = timeout.Default;
            // Null optional timeouts leave the existing values unchanged.
            if(timeout.Info != null)
                Info = timeout.Info;
            if(timeout.MediaInfo != null)
                MediaInfo = timeout.MediaInfo;
            if (timeout.Thumbnail != null)
                Thumbnail = timeout.Thumbnail;
            if (timeout.BadFrame != null)
                BadFrame = timeout.BadFrame;
            if (timeout.ModelCheck != null)
                ModelCheck = timeout.ModelCheck;
        }

    }

    public class FFMpegConfig
    {
        public Timeouts Timeouts { get; set; }

    }

 }
