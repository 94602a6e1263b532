/*
 * Runs ffprobe on the first video stream, reads its JSON output into a MediaInfo record and
 * derives how far the picture must be turned clockwise. ProbeAsync launches the tool and hands
 * standard output to Parse, which can also be called directly with saved JSON. A failure at either
 * stage surfaces as ConversionException, which carries a user-facing message and a detail string.
 * AutoRotation is recomputed on each read from the two rotation sources that Parse fills in.
 */
using System.Globalization;
using System.Text.Json;

namespace VkConverter.Core;

/// <summary>ffprobe で読んだ映像の情報</summary>
public sealed record MediaInfo(
    int Width,
    int Height,
    double? DisplayRotation,
    string? RotateTag,
    double? DurationSeconds)
{
    /// <summary>自動回転したときに映像を何度右回転させるか（0/90/180/270）</summary>
    public int AutoRotation
    {
        get
        {
            // A non-blank rotate tag decides alone, so an unrecognised value such as "45" yields 0
            // without consulting DisplayRotation.
            if (!string.IsNullOrWhiteSpace(RotateTag))
            {
                return RotateTag.Trim() switch
                {
                    "90" => 90,
                    "270" => 270,
                    "180" => 180,
                    _ => 0,
                };
            }

            if (DisplayRotation is not { } rotation)
            {
                return 0;
            }

            // Side-data rotation is rounded and mapped in the opposite sense: 89.6 rounds to 90
            // and gives 270, while -90 gives 90, and any other angle gives 0.
            var deg = (int)Math.Round(rotation);
            return deg switch
            {
                90 or -270 => 270,
                270 or -90 => 90,
                180 or -180 => 180,
                _ => 0,
            };
        }
    }

    /// <summary>ffprobe -show_streams をかける</summary>
    /// <exception cref="ConversionException">読めなかった、映像がないとき</exception>
    public static async Task<MediaInfo> ProbeAsync(
        FfmpegTools tools, string inputPath, CancellationToken ct = default)
    {
        // Only error-level messages are logged, and the entries requested are exactly the fields
        // Parse reads.
        var result = await ProcessRunner.RunAsync(
            tools.Ffprobe,
            [
                "-v", "error",
                "-select_streams", "v:0",
                "-show_entries", "stream=width,height,duration:stream_side_data=rotation:stream_tags=rotate:format=duration",
                "-of", "json",
                inputPath,
            ],
            ct).ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
            throw new ConversionException("動画として読めませんでした。", result.StdErr);
        }

        return Parse(result.StdOutText);
    }

    public static MediaInfo Parse(string ffprobeJson)
    {
        using var doc = JsonDocument.Parse(ffprobeJson);
        var root = doc.RootElement;

        // A missing or empty streams array is reported as a file without video, but a stream
        // lacking width or height makes GetProperty throw instead.
        if (!root.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0)
        {
            throw new ConversionException("映像が入っていないファイルです。", "");
        }

        var stream = streams[0];
        var width = stream.GetProperty("width").GetInt32();
        var height = stream.GetProperty("height").GetInt32();

        double? displayRotation = null;
        if (stream.TryGetProperty("side_data_list", out var sideData))
        {
            foreach (var entry in sideData.EnumerateArray())
            {
                // The first side-data entry that holds a readable rotation wins, and later entries
                // are ignored.
                if (entry.TryGetProperty("rotation", out var rotation) && TryNumber(rotation, out var r))
                {
                    displayRotation = r;
                    break;
                }
            }
        }

        string? rotateTag = null;
        if (stream.TryGetProperty("tags", out var tags) && tags.TryGetProperty("rotate", out var tag))
        {
            // ToString keeps the raw text whether the tag arrives as a JSON string or as a number.
            rotateTag = tag.ToString();
        }

        double? duration = null;

        // 映像ストリームに秒数がなければ、ファイル全体の秒数を使う
        if (stream.TryGetProperty("duration", out var streamDuration)
            && TryNumber(streamDuration, out var seconds)
            && seconds > 0)
        {
            duration = seconds;
        }
        else if (root.TryGetProperty("format", out var format)
                 && format.TryGetProperty("duration", out var formatDuration)
                 && TryNumber(formatDuration, out var formatSeconds)
                 && formatSeconds > 0)
        {
            duration = formatSeconds;
        }

        return new MediaInfo(width, height, displayRotation, rotateTag, duration);
    }

    private static bool TryNumber(JsonElement element, out double value)
    {
        if (element.ValueKind == JsonValueKind.Number)
        {
            return element.TryGetDouble(out value);
        }

        // Strings are parsed with the invariant culture, so a value such as "12.500000" reads as
        // 12.5 whatever the machine's locale, and any non-numeric text returns false.
        return double.TryParse(element.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}

public sealed class ConversionException : Exception
{
    public ConversionException(string message, string detail) : base(message)
    {
        Detail = detail;
    }

    public string Detail { get; }
}
