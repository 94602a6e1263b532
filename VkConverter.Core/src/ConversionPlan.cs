/*
 * Works out how one probed input is written: the total clockwise turn, whether the frame is
 * landscape, the output size and file name, and how many seconds will come out. Create does this
 * from MediaInfo and the settings and asks ExpectedLength for the seconds. MakeUnique renumbers a
 * path against a test for taken names that the caller supplies.
 */
namespace VkConverter.Core;

/// <summary>1 本の入力を、どの向き・大きさ・名前で書き出すか。</summary>
public sealed record ConversionPlan(
    string InputPath,
    string OutputPath,
    int SourceWidth,
    int SourceHeight,
    int TotalRotation,
    int OutputWidth,
    int OutputHeight,
    bool Landscape,
    ConvertSettings Settings,
    double? ExpectedSeconds)
{
    public static ConversionPlan Create(string inputPath, MediaInfo info, ConvertSettings settings)
    {
        // Both turns are clockwise, so they simply add up.
        var rotation = (info.AutoRotation + settings.ExtraRotation) % 360;
        // After a quarter turn, the shown width is the source height. For example, 1920×1080
        // tagged 90 shows 1080 wide and 1920 tall, so Auto picks portrait. A square frame on Auto
        // is portrait, since shown > other is false.
        var turned = rotation is 90 or 270;
        var (shown, other) = turned ? (info.Height, info.Width) : (info.Width, info.Height);
        var landscape = settings.Orientation switch
        {
            OrientationMode.Landscape => true,
            OrientationMode.Portrait => false,
            _ => shown > other,
        };
        // The short side comes first, so landscape swaps the pair. The tests expect defaults of
        // 160×128 landscape and 128×160 portrait.
        var (shortSide, longSide) = settings.PortraitSize();
        var (width, height) = landscape ? (longSide, shortSide) : (shortSide, longSide);

        var directory = string.IsNullOrWhiteSpace(settings.OutputDirectory)
            ? Path.GetDirectoryName(Path.GetFullPath(inputPath))!
            : settings.OutputDirectory.Trim();
        // 本体はファイル名の _24fps から再生速度を決める
        var output = Path.Combine(directory,
            $"{Path.GetFileNameWithoutExtension(inputPath)}_{settings.Fps}fps.mjpeg");

        return new ConversionPlan(inputPath, output, info.Width, info.Height, rotation,
            width, height, landscape, settings, ExpectedLength(info.DurationSeconds, settings));
    }

    /// <summary>書き出す秒数。動画の長さも「長さ」の指定もなければ null。</summary>
    private static double? ExpectedLength(double? total, ConvertSettings settings)
    {
        TimeSpec.TryParseSeconds(settings.Start, out var start);
        double? length = TimeSpec.TryParseSeconds(settings.Duration, out var duration) ? duration : null;
        if (total is not { } seconds)
        {
            return length;
        }
        // Worked through: for a 60 s video, start 10 and length 30 give rest 50 and then 30. Start
        // 90 clamps rest to 0. With no length set, the whole rest is returned.
        var rest = Math.Max(0, seconds - start);
        return length is { } cut ? Math.Min(rest, cut) : rest;
    }

    /// <summary>使われていれば name_2、name_3… と番号を付ける。</summary>
    public static string MakeUnique(string path, Func<string, bool> isTaken)
    {
        if (!isTaken(path))
        {
            return path;
        }
        var directory = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // Numbering starts at 2, and the loop ends only when isTaken says no. With a and a_2
        // taken, the result is a_3.
        for (var number = 2; ; number++)
        {
            var candidate = Path.Combine(directory, $"{name}_{number}{extension}");
            if (!isTaken(candidate))
            {
                return candidate;
            }
        }
    }
}
