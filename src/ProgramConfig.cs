/*
 * Defines the settings read by LoadFromFile through Json.FileRead: argument templates for each
 * ffmpeg call, per-call timeouts, metric and plot parameters, a temp folder and video file
 * patterns. The {{name}} tokens in templates are not filled in here. Every section starts as a
 * default instance, and LoadFromFile restores a default for any section that comes back null.
 * Later code can therefore read nested settings without null checks.
 */
using System.Collections.Generic;

namespace FFMetrics
{
  public class BadFramesConfig
  {
    public string Template { get; set; } = "-hide_banner -nostdin -accurate_seek -r {{framerate}} -i {{src}} -ss {{offset}} -frames:v 1 -f image2 -vf settb=AVTB,setpts=PTS-STARTPTS,{{scale}} -pix_fmt rgb24 -sws_flags accurate_rnd+full_chroma_int+bitexact {{dest}}";
    public int Count { get; set; } = 5;
    public int Timeout { get; set; } = 60000;
  }

  public class MediaInfoConfig
  {
    /// <summary>
    /// Runs the idet filter over at most 60 frames of the first two seconds and sends output to a
    /// null muxer.
    /// </summary>
    public string Template { get; set; } = "-hide_banner -nostdin -t 00:00:02 -i {{src}} -frames:v 60 -filter:v idet -f null -";
    public int Timeout { get; set; } = 60000;
  }

  public class MetricConfig
  {
    public string Template { get; set; } = "-hide_banner -nostdin -r {{main-framerate}} -i {{main-src}} -r {{ref-framerate}} -i {{ref-src}} -frames:v {{duration}} -lavfi {{lavfi}} -f null -";
  }


  public class ModelCheckConfig
  {
    /// <summary>
    /// Tests a filter on a generated one-second 320x240 black clip fed as both inputs, so no media
    /// file is needed.
    /// </summary>
    public string Template { get; set; } = "-hide_banner -nostdin -f lavfi -i color=c=black:s=320x240:d=1 -lavfi [0:v][0:v]{{filter}} -f null -";
    public int Timeout { get; set; } = 5000;
  }

  public class ThumbnailConfig
  {
    public string Template { get; set; } = "-hide_banner -nostdin -r {{framerate}} -ss {{offset}} -i {{src}} -frames:v 1 -f image2 -vf settb=AVTB,setpts=PTS-STARTPTS,{{scale}} -pix_fmt rgb24 -sws_flags accurate_rnd+full_chroma_int+bitexact {{dest}}";
    public int Timeout { get; set; } = 30000;
  }

  public class VersionInfoConfig
  {
    public string Template { get; set; } = "-nostdin -filters";
    public int Timeout { get; set; } = 30000;
  }


  public class ProgramConfig
  {
    public string TempDir { get; set; }
    public string VideoFilesList { get; set; }

    public BadFramesConfig BadFrames { get; set; } = new BadFramesConfig();
    public MediaInfoConfig MediaInfo { get; set; } = new MediaInfoConfig();
    public MetricConfig Metric { get; set; } = new MetricConfig();
    public Dictionary<string, MetricParams> Metrics { get; set; } = new Dictionary<string, MetricParams>();
    public ModelCheckConfig ModelCheck { get; set; } = new ModelCheckConfig();
    public PlotParams Plots { get; set; } = new PlotParams();
    public ThumbnailConfig Thumbnail { get; set; } = new ThumbnailConfig();
    public VersionInfoConfig VersionInfo { get; set; } = new VersionInfoConfig();

    public ProgramConfig()
    {
      // Semicolon-separated wildcard patterns.
      VideoFilesList = "*.264;*.avi;*.avs;*.h264;*.hevc;*.m2ts;*.m4v;*.mkv;*.mov;*.mp4;*.mpeg;*.mpg;*.mts;*.mxf;*.ts;*.webm";
    }

    public static ProgramConfig LoadFromFile(string fs)
    {
      // A JSON null for a section replaces the initializer default, and the checks below undo
      // that. Values inside a section are used as read.
      ProgramConfig item = Json.FileRead<ProgramConfig>(fs);

      if (item.BadFrames == null) { item.BadFrames = new BadFramesConfig(); }
      if (item.MediaInfo == null) { item.MediaInfo = new MediaInfoConfig(); }
      if (item.Metric == null) { item.Metric = new MetricConfig(); }
      if (item.Metrics == null) { item.Metrics = new Dictionary<string, MetricParams>(); }
      if (item.ModelCheck == null) { item.ModelCheck = new ModelCheckConfig(); }
      if (item.Plots == null) { item.Plots = new PlotParams(); }
      if (item.Thumbnail == null) { item.Thumbnail = new ThumbnailConfig(); }
      if (item.VersionInfo == null) { item.VersionInfo = new VersionInfoConfig(); }

      return item;
    }
  }
}
