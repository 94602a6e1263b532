/*
 * Checks that MediaInfo reads frame size, length and rotation, first by probing real clips made
 * with ffmpeg and then by parsing hand-written ffprobe-style JSON through Parse. The JSON cases
 * fix how the rotate tag and side-data rotation combine, and where the length is taken from.
 */
using VkConverter.Core;
using static VkConverter.Tests.TestMedia;

namespace VkConverter.Tests.Core;

public class MediaInfoTests
{
    [Fact]
    public async Task ProbeAsync_ReadsSizeLengthAndRotation()
    {
        var folder = NewFolder();
        var clip = await MakeClipAsync(folder);
        var rotated = Path.Combine(folder, "rotated.mp4");
        // Stream copy with a rotate=90 tag on the first video stream, so the two files differ only
        // in metadata.
        await FfmpegAsync("-i", clip, "-c", "copy", "-metadata:s:v:0", "rotate=90", rotated);

        var plain = await MediaInfo.ProbeAsync(Tools, clip);
        var turned = await MediaInfo.ProbeAsync(Tools, rotated);

        Assert.Equal((320, 240, 0), (plain.Width, plain.Height, plain.AutoRotation));
        Assert.Equal(2, plain.DurationSeconds!.Value, 1);
        Assert.NotNull(turned.DisplayRotation);
        // For the tagged copy only a nonzero turn is checked, not an exact angle.
        Assert.NotEqual(0, turned.AutoRotation);
    }

    /// <summary>
    /// Builds one 1920x1080 stream; the stream text is spliced into that stream object and the
    /// format text after the streams array, so each case can add its own keys.
    /// </summary>
    private static string Json(string stream, string format = "")
        => $$"""{"streams":[{"width":1920,"height":1080{{stream}}}]{{format}}}""";

    /// <summary>
    /// Side-data rotation maps to clockwise degrees: -90 gives 90, 90 gives 270, and the string
    /// "-180.0" gives 180. When a rotate tag is present it is used over side data, so the tag 270
    /// beats -90, and the tag 45 yields 0 rather than the 90 from side data.
    /// </summary>
    [Theory]
    [InlineData("", 0)]
    [InlineData(""","side_data_list":[{"rotation":-90}]""", 90)]
    [InlineData(""","side_data_list":[{"rotation":90}]""", 270)]
    [InlineData(""","side_data_list":[{"rotation":"-180.0"}]""", 180)]
    [InlineData(""","tags":{"rotate":"90"}""", 90)]
    [InlineData(""","tags":{"rotate":"270"},"side_data_list":[{"rotation":-90}]""", 270)]
    [InlineData(""","tags":{"rotate":"45"},"side_data_list":[{"rotation":-90}]""", 0)]
    public void Parse_RotateTagWinsOverSideData(string stream, int clockwise)
    {
        Assert.Equal(clockwise, MediaInfo.Parse(Json(stream)).AutoRotation);
    }

    [Fact]
    public void Parse_LengthFallsBackToTheFormatAndNoStreamIsAnError()
    {
        // A stream duration of zero falls back to the format duration of 12.5, no duration
        // anywhere gives null, and an empty streams array throws.
        Assert.Equal(12.5, MediaInfo.Parse(Json(""","duration":"0.000000" """, ""","format":{"duration":"12.500000"}""")).DurationSeconds);
        Assert.Null(MediaInfo.Parse(Json("")).DurationSeconds);
        Assert.Throws<ConversionException>(() => MediaInfo.Parse("""{"streams":[]}"""));
    }
}
