/*
 * Runs real ffmpeg conversions and previews on small generated clips. It checks the written MJPEG
 * through MjpegAnalyzer and decoded images: frame counts, progress, cuts, the turn, crop versus
 * fit, cleanup after cancel, and failure on a non-video input. PlanAsync probes a clip and builds
 * its plan.
 */
using VkConverter.Core;
using static VkConverter.Tests.TestMedia;

namespace VkConverter.Tests.Core;

public class ConverterTests
{
    private static async Task<ConversionPlan> PlanAsync(string clip, ConvertSettings settings)
        => ConversionPlan.Create(clip, await MediaInfo.ProbeAsync(Tools, clip), settings);

    [Fact]
    public async Task ConvertAsync_WritesEveryFrameAndReportsProgress()
    {
        var clip = await MakeClipAsync(NewFolder());
        // The default clip is 2 s at 24 fps, so 48 frames are expected.
        var plan = await PlanAsync(clip, new ConvertSettings());
        var progress = new Recorder();

        var result = await Converter.ConvertAsync(Tools, plan, progress, CancellationToken.None);

        Assert.Equal(plan.OutputPath, result.OutputPath);
        Assert.Equal(new FileInfo(result.OutputPath).Length, result.Stats.FileBytes);
        Assert.Equal(48, result.Stats.Frames);
        Assert.InRange(result.Stats.MaxFrameBytes, 1, MjpegStats.FrameLimitBytes - 1);
        Assert.NotEmpty(progress.Values);
        // Progress must never go down and must end close to 1.
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.InRange(progress.Values[^1], 0.9, 1);
        // The per-minute estimate is rough, but within a factor of two of a real conversion.
        var estimate = SizeEstimator.BytesPerMinute(160, 128, 24, 5, false);
        // The file covers 2 s, so times 30 gives bytes per minute. That must be within a factor of
        // two of the estimate for 160×128, 24 fps and quality 5.
        Assert.InRange(result.Stats.FileBytes * 30, estimate / 2, estimate * 2);
    }

    [Fact]
    public async Task ConvertAsync_CutsAtStartAndDurationAtTheSettingsFps()
    {
        var clip = await MakeClipAsync(NewFolder());
        // Starting at 0.5 s for 1 s at 10 fps must give exactly 10 frames.
        var plan = await PlanAsync(clip, new ConvertSettings { Fps = 10, Start = "0.5", Duration = "1" });

        var result = await Converter.ConvertAsync(Tools, plan, new Recorder(), CancellationToken.None);

        Assert.EndsWith("clip_10fps.mjpeg", result.OutputPath);
        Assert.Equal(10, result.Stats.Frames);
    }

    [Fact]
    public async Task RenderPreviewAsync_GivesOneFrameOfTheOutputSize()
    {
        var clip = await MakeClipAsync(NewFolder());
        var plan = await PlanAsync(clip, new ConvertSettings { Orientation = OrientationMode.Portrait });

        var jpeg = await Converter.RenderPreviewAsync(Tools, plan, 1.0, CancellationToken.None);

        // One JPEG frame comes back, and portrait output makes it 128×160.
        Assert.Equal(1, MjpegAnalyzer.Analyze(new MemoryStream(jpeg)).Frames);
        var image = await DecodeAsync(jpeg);
        Assert.Equal((128, 160), (image.Width, image.Height));
        // Position 30 s lies past the 2 s clip, so no frame comes out and it throws.
        await Assert.ThrowsAsync<ConversionException>(
            () => Converter.RenderPreviewAsync(Tools, plan, 30, CancellationToken.None));
    }

    [Fact]
    public async Task RenderPreviewAsync_TurnsTheVideoAsItsOwnRotationSays()
    {
        var folder = NewFolder();
        var plain = await MakeClipAsync(folder, HalvesSource);
        var rotated = Path.Combine(folder, "rotated.mp4");
        // Copies the streams unchanged and only adds rotate=90 metadata.
        await FfmpegAsync("-i", plain, "-c", "copy", "-metadata:s:v:0", "rotate=90", rotated);
        // What ffmpeg shows when it turns the video by itself is what a player shows.
        var shown = await DecodeAsync((await ProcessRunner.RunAsync(Tools.Ffmpeg,
            ["-v", "error", "-i", rotated, "-frames:v", "1", "-f", "mjpeg", "pipe:1"])).StdOut);
        var plan = await PlanAsync(rotated, new ConvertSettings { Orientation = OrientationMode.Auto });

        var image = await DecodeAsync(await Converter.RenderPreviewAsync(Tools, plan, 0, CancellationToken.None));

        Assert.Equal((128, 160), (image.Width, image.Height));
        // The preview's top and bottom must match the reference's in redness, and they must differ
        // from each other. Together these show the turn went the same way.
        Assert.Equal(Red(shown, 120, 10) > 128, Red(image, 64, 10) > 128);
        Assert.Equal(Red(shown, 120, 310) > 128, Red(image, 64, 150) > 128);
        Assert.NotEqual(Red(image, 64, 10) > 128, Red(image, 64, 150) > 128);
    }

    [Fact]
    public async Task CropFillsTheFrameAndFitPadsWithBlack()
    {
        // A 4:1 red frame: crop fills all of 160×128, while fit leaves 44 black rows at top and
        // bottom. Row 2 lies in that bar, and row 64 is the centre.
        var clip = await MakeClipAsync(NewFolder(), "color=c=red:s=480x120:r=24:d=1");
        var crop = await PlanAsync(clip, new ConvertSettings { Fit = FitMode.Crop });
        // A copy of the plan that differs only in Fit.
        var fit = crop with { Settings = crop.Settings with { Fit = FitMode.Fit } };

        var cropped = await DecodeAsync(await Converter.RenderPreviewAsync(Tools, crop, 0, CancellationToken.None));
        var padded = await DecodeAsync(await Converter.RenderPreviewAsync(Tools, fit, 0, CancellationToken.None));

        Assert.True(Red(cropped, 80, 2) > 200);
        Assert.True(Red(padded, 80, 2) < 30);
        Assert.True(Red(padded, 80, 64) > 200);
    }

    [Fact]
    public async Task ConvertAsync_CancelRemovesThePartialFile()
    {
        // A 10 s 1280×720 clip keeps ffmpeg busy long enough for progress to arrive before it
        // ends.
        var clip = await MakeClipAsync(NewFolder(), "testsrc2=size=1280x720:rate=30:duration=10");
        var plan = await PlanAsync(clip, new ConvertSettings());
        using var cts = new CancellationTokenSource();
        // Cancels on the first report and records whether the output existed then. That shows the
        // file was created and later removed.
        var progress = new CancelOnReport(cts, plan.OutputPath);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Converter.ConvertAsync(Tools, plan, progress, cts.Token));

        Assert.True(progress.FileWasThere);
        Assert.False(File.Exists(plan.OutputPath));
    }

    [Fact]
    public async Task AFileThatIsNoVideo_GivesConversionException()
    {
        var folder = NewFolder();
        var text = Path.Combine(folder, "notes.mp4");
        await File.WriteAllTextAsync(text, "not a video");
        var settings = new ConvertSettings { OutputDirectory = Path.Combine(folder, "out") };
        // The plan comes from made-up MediaInfo because probing this text file fails.
        var plan = ConversionPlan.Create(text, new MediaInfo(320, 240, null, null, 2), settings);

        var probe = await Assert.ThrowsAsync<ConversionException>(() => MediaInfo.ProbeAsync(Tools, text));
        var convert = await Assert.ThrowsAsync<ConversionException>(
            () => Converter.ConvertAsync(Tools, plan, new Recorder(), CancellationToken.None));

        Assert.NotEmpty(probe.Detail);
        Assert.NotEmpty(convert.Detail);
        // The failed run must leave no output file.
        Assert.False(File.Exists(plan.OutputPath));
    }

    private sealed class CancelOnReport(CancellationTokenSource cts, string output) : IProgress<double>
    {
        public bool FileWasThere { get; private set; }

        public void Report(double value)
        {
            // With |=, the flag stays true once the file has been seen.
            FileWasThere |= File.Exists(output);
            cts.Cancel();
        }
    }
}
