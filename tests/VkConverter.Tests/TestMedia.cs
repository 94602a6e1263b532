using VkConverter.Core;

namespace VkConverter.Tests;

/// <summary>Real ffmpeg from PATH, and the short clips the tests make with it.</summary>
internal static class TestMedia
{
    public static FfmpegTools Tools { get; } =
        FfmpegTools.Locate() ?? throw new InvalidOperationException("ffmpeg and ffprobe must be on PATH.");

    public const string TestSource = "testsrc2=size=320x240:rate=24:duration=2";

    /// <summary>Red on the left half, blue on the right.</summary>
    public const string HalvesSource =
        "color=c=red:s=320x240:r=24:d=1,drawbox=x=160:y=0:w=160:h=240:color=blue:t=fill";

    public static string NewFolder() => Directory.CreateTempSubdirectory("vkconverter-").FullName;

    public static async Task<string> MakeClipAsync(string folder, string source = TestSource, string name = "clip.mp4")
    {
        var path = Path.Combine(folder, name);
        await FfmpegAsync("-f", "lavfi", "-i", source, "-c:v", "mpeg4", "-q:v", "3", path);
        return path;
    }

    public static async Task FfmpegAsync(params string[] args)
    {
        var result = await ProcessRunner.RunAsync(Tools.Ffmpeg, ["-v", "error", "-y", .. args]);
        Assert.True(result.ExitCode == 0, result.StdErr);
    }

    /// <summary>Decodes a JPEG to RGB24 rows, with its size, through ffmpeg.</summary>
    public static async Task<(int Width, int Height, byte[] Rgb)> DecodeAsync(byte[] jpeg)
    {
        var path = Path.Combine(NewFolder(), "frame.jpg");
        await File.WriteAllBytesAsync(path, jpeg);
        var info = await MediaInfo.ProbeAsync(Tools, path);
        var result = await ProcessRunner.RunAsync(Tools.Ffmpeg,
            ["-v", "error", "-i", path, "-f", "rawvideo", "-pix_fmt", "rgb24", "pipe:1"]);
        return (info.Width, info.Height, result.StdOut);
    }

    public static byte Red((int Width, int Height, byte[] Rgb) image, int x, int y)
        => image.Rgb[(y * image.Width + x) * 3];

    /// <summary>Keeps every report in order, on the reporting thread.</summary>
    public sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value)
        {
            lock (Values)
            {
                Values.Add(value);
            }
        }
    }
}
