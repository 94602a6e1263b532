/*
 * Checks ConversionPlan.Create without running ffmpeg, by feeding hand-made MediaInfo. It covers
 * the turn and the orientation choice, the output size, file name and folder, the expected length,
 * and MakeUnique's numbering. Plan defaults to a 1920×1080, 60 s source under the temp folder.
 */
using VkConverter.Core;

namespace VkConverter.Tests.Core;

public class ConversionPlanTests
{
    private static readonly string Input = Path.Combine(Path.GetTempPath(), "videos", "trip.mov");

    /// <summary>
    /// The rotate tag is passed as text, and seconds may be null for an unknown length.
    /// </summary>
    private static ConversionPlan Plan(ConvertSettings settings, int width = 1920, int height = 1080,
        string? rotateTag = null, double? seconds = 60)
        => ConversionPlan.Create(Input, new MediaInfo(width, height, null, rotateTag, seconds), settings);

    [Fact]
    public void Create_DefaultsGiveThePlayersLandscapeFileBesideTheInput()
    {
        var plan = Plan(new ConvertSettings());

        Assert.Equal((1920, 1080, 0), (plan.SourceWidth, plan.SourceHeight, plan.TotalRotation));
        Assert.Equal((160, 128, true), (plan.OutputWidth, plan.OutputHeight, plan.Landscape));
        Assert.Equal(Path.Combine(Path.GetTempPath(), "videos", "trip_24fps.mjpeg"), plan.OutputPath);
        Assert.Equal(Input, plan.InputPath);
        Assert.Equal(60, plan.ExpectedSeconds);
    }

    /// <summary>
    /// Each row gives orientation, source size, rotate tag and extra turn, then the expected total
    /// and landscape. Tag 90 plus an extra 270 wraps to 0, so 1920×1080 stays landscape. A square
    /// frame on Auto comes out portrait.
    /// </summary>
    [Theory]
    [InlineData(OrientationMode.Auto, 1920, 1080, null, 0, 0, true)]
    [InlineData(OrientationMode.Auto, 1920, 1080, "90", 0, 90, false)]
    [InlineData(OrientationMode.Auto, 1920, 1080, "90", 270, 0, true)]
    [InlineData(OrientationMode.Auto, 1080, 1080, null, 0, 0, false)]
    [InlineData(OrientationMode.Portrait, 1920, 1080, null, 180, 180, false)]
    [InlineData(OrientationMode.Landscape, 1080, 1920, null, 90, 90, true)]
    public void Create_TurnsAndOrients(OrientationMode orientation, int width, int height, string? tag,
        int extra, int total, bool landscape)
    {
        var plan = Plan(new ConvertSettings { Orientation = orientation, ExtraRotation = extra }, width, height, tag);

        Assert.Equal((total, landscape), (plan.TotalRotation, plan.Landscape));
        Assert.Equal(landscape ? (160, 128) : (128, 160), (plan.OutputWidth, plan.OutputHeight));
    }

    [Fact]
    public void Create_CustomSizeFpsAndFolderNameTheOutput()
    {
        var folder = Path.Combine(Path.GetTempPath(), "out");
        var settings = new ConvertSettings
        {
            Preset = PresetKind.Custom, CustomWidth = 320, CustomHeight = 240, Fps = 15,
            Orientation = OrientationMode.Portrait, OutputDirectory = folder,
        };

        var plan = Plan(settings);

        // Portrait puts the custom short side first, giving 240×320, and the name carries fps 15.
        Assert.Equal((240, 320), (plan.OutputWidth, plan.OutputHeight));
        Assert.Equal(Path.Combine(folder, "trip_15fps.mjpeg"), plan.OutputPath);
    }

    /// <summary>
    /// Each row gives start, duration, video length and expected seconds. "0:50" with 30 on 60 s
    /// leaves 10. A start of 90 clamps to 0. An unknown length with no duration gives null.
    /// </summary>
    [Theory]
    [InlineData("", "", 60.0, 60.0)]
    [InlineData("10", "", 60.0, 50.0)]
    [InlineData("0:50", "30", 60.0, 10.0)]
    [InlineData("10", "30", 60.0, 30.0)]
    [InlineData("90", "", 60.0, 0.0)]
    [InlineData("10", "30", null, 30.0)]
    [InlineData("10", "", null, null)]
    public void Create_ExpectedSecondsIsWhatWillBeWritten(string start, string duration, double? length, double? expected)
    {
        var plan = Plan(new ConvertSettings { Start = start, Duration = duration }, seconds: length);

        Assert.Equal(expected, plan.ExpectedSeconds);
    }

    [Fact]
    public void MakeUnique_NumbersFromTwo()
    {
        // A free path comes back unchanged. A taken one skips the taken _2 and gets _3.
        var taken = new HashSet<string> { "/v/a_24fps.mjpeg", "/v/a_24fps_2.mjpeg" };

        Assert.Equal("/v/b_24fps.mjpeg", ConversionPlan.MakeUnique("/v/b_24fps.mjpeg", taken.Contains));
        Assert.Equal("/v/a_24fps_3.mjpeg", ConversionPlan.MakeUnique("/v/a_24fps.mjpeg", taken.Contains));
    }
}
