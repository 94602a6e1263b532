/*
 * Holds the conversion options as an immutable record whose defaults already form a complete VK01
 * setup. PortraitSize turns the preset or custom size into a (short side, long side) pair.
 * Validate checks the values in a fixed order and returns the Japanese message for the first
 * failure, or null when every check passes.
 */
namespace VkConverter.Core;

/// <summary>
/// 変換の設定値。すべてに既定値があるので、何も指定しない状態が
/// そのまま VK01配布物の仕様（128×160・24fps・横置き・135度）になる。
/// </summary>
public sealed record ConvertSettings
{
    /// <summary>
    /// These bounds are used only by Validate. MinSize and MaxSize apply only when Preset is
    /// Custom.
    /// </summary>
    public const int MinFps = 1;
    public const int MaxFps = 60;
    public const int MinQuality = 2;
    public const int MaxQuality = 10;
    public const int MinSize = 16;
    public const int MaxSize = 1024;

    public PresetKind Preset { get; init; } = PresetKind.Vk01;
    public int CustomWidth { get; init; } = 128;
    public int CustomHeight { get; init; } = 160;
    public OrientationMode Orientation { get; init; } = OrientationMode.Landscape;
    public FitMode Fit { get; init; } = FitMode.Crop;
    public int ExtraRotation { get; init; } = 0;
    public int Fps { get; init; } = 24;
    public int Quality { get; init; } = 5;
    public bool Soft { get; init; } = false;
    public string Start { get; init; } = "";
    public string Duration { get; init; } = "";
    public string OutputDirectory { get; init; } = "";

    /// <summary>VK WIDTH/HEIGHT 相当（短辺・長辺）。回転前の表示サイズ。</summary>
    public (int W, int H) PortraitSize()
    {
        // Vk01 ignores CustomWidth and CustomHeight entirely.
        var (w, h) = Preset == PresetKind.Vk01
            ? (128, 160)
            : (CustomWidth, CustomHeight);
        // The pair is ordered short then long whatever order the inputs have. For example, Custom
        // 200×100 gives (100, 200), and Vk01 gives (128, 160).
        return (System.Math.Min(w, h), System.Math.Max(w, h));
    }

    /// <summary>値が壊れていたら、分かりやすい日本語を返す。正しければ null。</summary>
    public string? Validate()
    {
        // Only the first failing check is reported, so a value with several problems shows one
        // message at a time.
        if (Fps is < MinFps or > MaxFps)
        {
            return $"fps は {MinFps}〜{MaxFps} で指定してください。";
        }
        if (Quality is < MinQuality or > MaxQuality)
        {
            return $"画質は {MinQuality}〜{MaxQuality} で指定してください。";
        }
        // Only right angles pass, so 45 or -90 is rejected.
        if (ExtraRotation is not (0 or 90 or 180 or 270))
        {
            return "回転は 0 / 90 / 180 / 270 のいずれかです。";
        }
        if (Preset == PresetKind.Custom
            && (CustomWidth is < MinSize or > MaxSize || CustomHeight is < MinSize or > MaxSize))
        {
            return $"大きさは 幅・高さとも {MinSize}〜{MaxSize} で指定してください。";
        }
        if (!TimeSpec.IsValidOrEmpty(Start))
        {
            return "開始位置は「10」や「00:01:30」の形で入力してください。";
        }
        if (!TimeSpec.IsValidOrEmpty(Duration))
        {
            return "長さは「30」や「00:01:30」の形で入力してください。";
        }
        // This runs after the format check, so malformed text gets the format message first. Only
        // a parsed length of zero or less reaches this message.
        if (TimeSpec.TryParseSeconds(Duration, out var length) && length <= 0)
        {
            return "長さは 0 より大きくしてください。";
        }
        return null;
    }
}
