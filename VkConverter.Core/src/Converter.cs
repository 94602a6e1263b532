/*
 * Runs the ffmpeg executable for a ConversionPlan. ConvertAsync and RenderPreviewAsync build their
 * arguments from the same InputArgs and EncodeArgs, so a preview frame gets the same seek, filter
 * chain and JPEG quality as the file. Conversion writes to the plan's output path and turns
 * ffmpeg's -progress lines into a fraction from 0 to 1. The preview takes a single frame from
 * standard output. A finished file is measured by MjpegAnalyzer, and on cancel or a nonzero exit
 * the output file is deleted.
 */
using System.Globalization;

namespace VkConverter.Core;

public sealed record ConversionResult(string OutputPath, MjpegStats Stats);

/// <summary>ffmpeg で MJPEG を書き出す。プレビューも同じ加工で 1 枚だけ作る。</summary>
public static class Converter
{
    public static async Task<ConversionResult> ConvertAsync(
        FfmpegTools tools, ConversionPlan plan, IProgress<double> progress, CancellationToken ct)
    {
        var output = Path.GetFullPath(plan.OutputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);

        var args = InputArgs(plan, null);
        // Placed after -i, -t limits how much is written, counted from the seek point.
        if (TimeSpec.TryParseSeconds(plan.Settings.Duration, out var duration))
        {
            args.AddRange(["-t", Seconds(duration)]);
        }
        args.AddRange(EncodeArgs(plan));
        // -progress pipe:1 sends key=value lines to standard output, and the callback hands each
        // line to ReportProgress. -y overwrites an existing file with the same name.
        args.AddRange(["-progress", "pipe:1", "-nostats", "-y", output]);

        ProcessResult result;
        try
        {
            result = await ProcessRunner.RunAsync(tools.Ffmpeg, args, ct,
                line => ReportProgress(line, plan.ExpectedSeconds, progress)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Removes the partial file before the cancel goes on to the caller.
            File.Delete(output);
            throw;
        }

        if (result.ExitCode != 0)
        {
            File.Delete(output);
            throw new ConversionException("変換できませんでした。", result.StdErr);
        }
        return new ConversionResult(output, MjpegAnalyzer.Analyze(output));
    }

    /// <summary>positionSeconds の 1 枚を、変換と同じ加工・画質の JPEG で返す。</summary>
    public static async Task<byte[]> RenderPreviewAsync(
        FfmpegTools tools, ConversionPlan plan, double positionSeconds, CancellationToken ct)
    {
        var args = InputArgs(plan, positionSeconds);
        args.AddRange(EncodeArgs(plan));
        args.AddRange(["-frames:v", "1", "pipe:1"]);

        var result = await ProcessRunner.RunAsync(tools.Ffmpeg, args, ct).ConfigureAwait(false);
        // Empty output also counts as failure. The tests expect a position past the end of a 2 s
        // clip to throw.
        if (result.ExitCode != 0 || result.StdOut.Length == 0)
        {
            throw new ConversionException("この位置の映像を取り出せませんでした。", result.StdErr);
        }
        return result.StdOut;
    }

    private static List<string> InputArgs(ConversionPlan plan, double? position)
    {
        // TotalRotation already includes the video's own rotation, so ffmpeg must not turn it too.
        var args = new List<string> { "-hide_banner", "-v", "error", "-noautorotate" };
        // A preview position replaces the Start setting. With -ss before -i, ffmpeg seeks in the
        // input.
        if (position is { } at)
        {
            args.AddRange(["-ss", Seconds(at)]);
        }
        else if (TimeSpec.TryParseSeconds(plan.Settings.Start, out var start))
        {
            args.AddRange(["-ss", Seconds(start)]);
        }
        args.AddRange(["-i", plan.InputPath]);
        return args;
    }

    /// <summary>
    /// -an drops audio. Quality goes to -q:v, where a higher number in ffmpeg's scale gives
    /// smaller, coarser JPEGs.
    /// </summary>
    private static IEnumerable<string> EncodeArgs(ConversionPlan plan) =>
    [
        "-an", "-vf", Filter(plan),
        "-c:v", "mjpeg", "-q:v", plan.Settings.Quality.ToString(CultureInfo.InvariantCulture),
        "-f", "mjpeg",
    ];

    private static string Filter(ConversionPlan plan)
    {
        var settings = plan.Settings;
        var (w, h) = (plan.OutputWidth, plan.OutputHeight);
        // The order is fps, then the turn, then scale. Scale therefore sees the turned frame, and
        // w×h is already in output orientation.
        var filters = new List<string> { $"fps={settings.Fps}" };
        // Other angles add no filter. A half turn is done as two flips.
        filters.AddRange(plan.TotalRotation switch
        {
            90 => ["transpose=clock"],
            180 => ["hflip", "vflip"],
            270 => ["transpose=cclock"],
            _ => [],
        });
        var flags = settings.Soft ? "area" : "lanczos";
        if (settings.Fit == FitMode.Crop)
        {
            // Crop scales until both sides cover w×h, keeping the aspect, then cuts out the
            // centre. A 480×120 source for 160×128 scales to 512×128 and is cropped to 160 wide.
            filters.Add($"scale={w}:{h}:force_original_aspect_ratio=increase:flags={flags}");
            filters.Add($"crop={w}:{h}");
        }
        else
        {
            // Fit scales until both sides fit, then pads with black in the centre. The same
            // 480×120 becomes 160×40, with 44 black rows above and below.
            filters.Add($"scale={w}:{h}:force_original_aspect_ratio=decrease:flags={flags}");
            filters.Add($"pad={w}:{h}:(ow-iw)/2:(oh-ih)/2:black");
        }
        // Marks the pixels as square after the scaling.
        filters.Add("setsar=1");
        if (settings.Soft)
        {
            filters.Add("eq=contrast=0.9:saturation=0.85");
        }
        return string.Join(",", filters);
    }

    /// <summary>-progress の out_time=00:00:01.500000 を、書き出す長さに対する割合にする。</summary>
    private static void ReportProgress(string line, double? expectedSeconds, IProgress<double> progress)
    {
        // Nothing is reported when the expected length is unknown or 0. For example, out_time of
        // 1.5 s against 2 s expected reports 0.75, and any overshoot is held at 1.
        if (expectedSeconds is > 0 && line.StartsWith("out_time=", StringComparison.Ordinal)
            && TimeSpec.TryParseSeconds(line["out_time=".Length..], out var done))
        {
            progress.Report(Math.Clamp(done / expectedSeconds.Value, 0, 1));
        }
    }

    /// <summary>
    /// Gives at most three decimals with a dot: 1.5 becomes "1.5", and 2 becomes "2".
    /// </summary>
    private static string Seconds(double seconds) => seconds.ToString("0.###", CultureInfo.InvariantCulture);
}
