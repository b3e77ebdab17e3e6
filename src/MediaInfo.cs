using System;
using System.Collections.Generic;

namespace FFMetrics
{
    /// <summary>
    /// Container info of one file, filled by FF.MediaInfoGet. Status and Message are set when
    /// the probe failed.
    /// </summary>
    public class MediaInfo
    {
        public List<VideoStream> VideoStreams { get; } = new List<VideoStream>();
        public List<AudioStream> AudioStreams { get; } = new List<AudioStream>();
        public List<SubtitleStream> SubtitleStreams { get; } = new List<SubtitleStream>();
        public VideoStream Video0 { get { return VideoStreams.Count > 0 ? VideoStreams[0] : null; } }
        public TimeSpan Duration { get; set; }
        public double Start { get; set; }
        /// <summary>
        /// Container bitrate in kb/s; null when ffmpeg prints "N/A".
        /// </summary>
        public UInt BitRate { get; set; }
        public int Status { get; set; }
        public string Message { get; set; }
        public bool IsFilled { get; set; }
    }
}
