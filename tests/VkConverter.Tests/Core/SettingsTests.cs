/*
 * Covers settings validation, choice of the portrait output size, parsing and formatting of time
 * text, byte-size estimates, and saving and loading settings as JSON.
 */
using VkConverter.Core;

namespace VkConverter.Tests.Core;

public class SettingsTests
{
    /// <summary>
    /// Each row pairs settings with the message Validate should return, null meaning valid. The
    /// limits the messages state are fps 1 to 60, quality 2 to 10, rotation 0, 90, 180 or 270, and
    /// size 16 to 1024. CustomWidth 8 only fails under the Custom preset, and the duration "0:00"
    /// parses but is rejected for not being above zero.
    /// </summary>
    public static TheoryData<ConvertSettings, string?> Cases => new()
    {
        { new ConvertSettings(), null },
        { new ConvertSettings { Fps = 0 }, "fps は 1〜60 で指定してください。" },
        { new ConvertSettings { Quality = 11 }, "画質は 2〜10 で指定してください。" },
        { new ConvertSettings { ExtraRotation = 45 }, "回転は 0 / 90 / 180 / 270 のいずれかです。" },
        { new ConvertSettings { CustomWidth = 8 }, null },
        { new ConvertSettings { Preset = PresetKind.Custom, CustomWidth = 8 }, "大きさは 幅・高さとも 16〜1024 で指定してください。" },
        { new ConvertSettings { Start = "1:2:3:4" }, "開始位置は「10」や「00:01:30」の形で入力してください。" },
        { new ConvertSettings { Duration = "abc" }, "長さは「30」や「00:01:30」の形で入力してください。" },
        { new ConvertSettings { Duration = "0:00" }, "長さは 0 より大きくしてください。" },
    };

    [Theory]
    [MemberData(nameof(Cases))]
    public void Validate_ReportsTheFirstBrokenValue(ConvertSettings settings, string? error)
    {
        Assert.Equal(error, settings.Validate());
    }

    [Fact]
    public void PortraitSize_IsThePlayersSizeOrTheCustomOneShortSideFirst()
    {
        // With the default preset the size stays 128x160 whatever CustomWidth holds; a custom
        // 200x100 comes back as (100, 200), short side first.
        Assert.Equal((128, 160), new ConvertSettings { CustomWidth = 300 }.PortraitSize());
        Assert.Equal((100, 200),
            new ConvertSettings { Preset = PresetKind.Custom, CustomWidth = 200, CustomHeight = 100 }.PortraitSize());
    }

    /// <summary>
    /// Accepted forms are plain seconds, m:ss, and h:mm:ss with a fraction, with outer spaces
    /// trimmed; four fields, a negative value or empty text are rejected.
    /// </summary>
    [Theory]
    [InlineData("90", 90.0)]
    [InlineData("1:30", 90.0)]
    [InlineData("1:00:00.5", 3600.5)]
    [InlineData(" 3600 ", 3600.0)]
    [InlineData("1:2:3:4", null)]
    [InlineData("-5", null)]
    [InlineData("", null)]
    public void TimeSpec_TryParseSeconds(string text, double? seconds)
    {
        Assert.Equal(seconds is not null, TimeSpec.TryParseSeconds(text, out var parsed));
        // On failure the out value must still be 0.
        Assert.Equal(seconds ?? 0, parsed);
    }

    [Fact]
    public void TimeSpec_NormalizeAndFormat()
    {
        // Full-width digits, colon, period and the ideographic space are turned into ASCII and
        // trimmed.
        Assert.Equal("1:30.5", TimeSpec.Normalize("　１：３０．５ "));
        // Fractions are truncated (65.9 gives 1:05), negatives clamp to 0:00, and hours do not
        // wrap at 24 (90000 seconds is 25:00:00).
        Assert.Equal("1:05", TimeSpec.Format(65.9));
        Assert.Equal("0:00", TimeSpec.Format(-3));
        Assert.Equal("25:00:00", TimeSpec.Format(90000));
    }

    [Fact]
    public void SizeEstimator_FormatBytes()
    {
        // Steps are 1024: 1536 gives 1.5 KB, while 65536 gives 64 KB with no fraction.
        Assert.Equal(["512 B", "1.5 KB", "64 KB", "12.3 MB", "1.2 GB"],
            new long[] { 512, 1536, 65536, 12_897_485, 1_288_490_189 }.Select(SizeEstimator.FormatBytes));
    }

    [Fact]
    public void SizeEstimator_BytesPerMinuteGrowsWithSizeAndFpsAndShrinksWithQualityAndSoft()
    {
        var standard = SizeEstimator.BytesPerMinute(128, 160, 24, 5, false);

        Assert.True(SizeEstimator.BytesPerMinute(256, 320, 24, 5, false) > standard);
        // Doubling fps doubles the estimate within 1%, so it is linear in frame rate.
        Assert.Equal(standard * 2, SizeEstimator.BytesPerMinute(128, 160, 48, 5, false), standard / 100.0);
        Assert.True(SizeEstimator.BytesPerMinute(128, 160, 24, 10, false) < standard);
        Assert.True(SizeEstimator.BytesPerMinute(128, 160, 24, 5, true) < standard);
    }

    [Fact]
    public void AppSettingsStore_SavesAndLoads()
    {
        // The nested folder does not exist yet, so Save has to create it.
        var path = Path.Combine(TestMedia.NewFolder(), "nested", "settings.json");
        var settings = new ConvertSettings
        {
            Preset = PresetKind.Custom, CustomWidth = 240, Orientation = OrientationMode.Auto,
            Fit = FitMode.Fit, Fps = 12, Quality = 7, Soft = true, OutputDirectory = "/tmp/out",
        };

        AppSettingsStore.Save(settings, path);

        Assert.Equal(settings, AppSettingsStore.Load(path));
    }

    [Fact]
    public void AppSettingsStore_FallsBackAndNeverThrows()
    {
        var folder = TestMedia.NewFolder();
        var broken = Path.Combine(folder, "broken.json");
        File.WriteAllText(broken, "{ not json");
        // This path puts a file under an existing regular file, so it cannot be written; Save must
        // return quietly and leave nothing behind.
        var blocked = Path.Combine(broken, "settings.json");

        // A missing file and malformed JSON both load as default settings.
        Assert.Equal(new ConvertSettings(), AppSettingsStore.Load(Path.Combine(folder, "missing.json")));
        Assert.Equal(new ConvertSettings(), AppSettingsStore.Load(broken));
        AppSettingsStore.Save(new ConvertSettings(), blocked);
        Assert.False(File.Exists(blocked));
    }
}
