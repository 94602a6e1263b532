using System.Globalization;

namespace VkConverter.Core;

/// <summary>ファイルの大きさの表示と、変換後の大きさの目安。</summary>
public static class SizeEstimator
{
    /// <summary>1024 を単位にした表示（512 B / 1.5 KB / 64 KB / 12.3 MB / 1.2 GB）。</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }
        var kb = bytes / 1024.0;
        if (kb < 1024)
        {
            return Format(kb, kb < 10 ? "0.0" : "0", "KB");
        }
        var mb = kb / 1024;
        return mb < 1024 ? Format(mb, "0.0", "MB") : Format(mb / 1024, "0.0", "GB");
    }

    private static string Format(double value, string pattern, string unit)
        => value.ToString(pattern, CultureInfo.InvariantCulture) + " " + unit;

    /// <summary>1 分あたりの MJPEG の大きさの目安（映像の中身で大きく変わる）。</summary>
    public static long BytesPerMinute(int width, int height, int fps, int quality, bool soft)
    {
        // Measured with ffmpeg 5.1 on lavfi testsrc2 scaled to 160×128 at 24 fps: a frame took
        // about 0.38 / √q bytes per pixel for q 2 to 10, and about 11% less with the soft filter.
        var bytesPerFrame = width * height * 0.38 / Math.Sqrt(quality);
        if (soft)
        {
            bytesPerFrame *= 0.89;
        }
        return (long)(bytesPerFrame * fps * 60);
    }
}
