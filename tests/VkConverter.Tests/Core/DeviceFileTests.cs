/*
 * Checks DeviceConfig's text handling: the template's keys and defaults, parsing that keeps
 * comments and blank lines, line endings and BOM, and preferring the user's own default. It also
 * checks MjpegAnalyzer's frame counting on hand-built byte streams. Frame builds fake frames that
 * hold only the JPEG start and end markers.
 */
using System.Text;
using VkConverter.Core;

namespace VkConverter.Tests.Core;

public class DeviceFileTests
{
    [Fact]
    public void Template_HoldsEveryKeyAtItsDefault()
    {
        var config = DeviceConfig.FromTemplate();

        // Each key=value pair is split and compared as text with the template's value.
        var expected = "fps=24 brightness=2 loop=one shuffle=0 sleep=0 battery=1 stats=0 flip=0 invert=0 swap_rb=0 offset_x=2 offset_y=1 edge_test=0";
        foreach (var pair in expected.Split(' '))
        {
            var (key, value) = (pair.Split('=')[0], pair.Split('=')[1]);
            Assert.Equal(value, config.Get(key));
        }
        Assert.DoesNotContain('\r', config.ToString());
        // Every non-empty template line must be a comment or a key=value pair.
        Assert.All(config.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries),
            line => Assert.True(line.StartsWith('#') || line.Contains('=')));
    }

    [Fact]
    public void ReadEditSave_KeepsEveryOtherLine()
    {
        var path = Path.Combine(TestMedia.NewFolder(), "card", DeviceConfig.FileName);
        // Keys match regardless of case and surrounding spaces, and the fps in the comment is not
        // read, so fps is 12.
        var config = DeviceConfig.Parse("# comment fps=1\n  FPS = 12 \n\nloop=all\n");

        Assert.Equal("12", config.Get("fps"));
        // A key that isn't present returns the fallback given.
        Assert.Equal(30, config.GetInt("brightness", 30));
        config.Set("fps", 30);
        config.Set("shuffle", true);
        config.Save(path);

        // Set rewrites the fps line in place and keeps the comment and the blank line. A new key
        // is appended at the end, with true written as 1.
        Assert.Equal("# comment fps=1\nfps=30\n\nloop=all\nshuffle=1\n", File.ReadAllText(path));
        Assert.Equal("30", DeviceConfig.Load(path).Get("fps"));
    }

    [Fact]
    public void CrlfAndBom_AreReadAndTheFileIsSavedWithCrlfAndNoBom()
    {
        var path = Path.Combine(TestMedia.NewFolder(), DeviceConfig.FileName);
        // Written with a BOM and CRLF. After a save, the bytes keep CRLF and have no BOM.
        File.WriteAllText(path, "fps=12\r\nloop=all\r\n", new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        var config = DeviceConfig.Load(path);
        config.Set("loop", "one");
        config.Save(path);

        Assert.Equal("12", config.Get("fps"));
        Assert.Equal("fps=12\r\nloop=one\r\n"u8.ToArray(), File.ReadAllBytes(path));
    }

    [Fact]
    public void LoadDefault_PrefersTheUsersOwnDefault()
    {
        var own = Path.Combine(TestMedia.NewFolder(), "default-config.txt");

        // Without the own file, fps comes from the template's 24. Once the file exists, its 10
        // wins.
        Assert.Equal("24", DeviceConfig.LoadDefault(own).Get("fps"));
        File.WriteAllText(own, "fps=10\n");
        Assert.Equal("10", DeviceConfig.LoadDefault(own).Get("fps"));
    }

    private static byte[] Frame(int size)
    {
        // FF D8 opens a JPEG image and FF D9 closes it, with zeros between.
        var frame = new byte[size];
        (frame[0], frame[1], frame[^2], frame[^1]) = (0xFF, 0xD8, 0xFF, 0xD9);
        return frame;
    }

    [Fact]
    public void MjpegAnalyzer_CountsFramesAndFindsTheOversizeOne()
    {
        // The big frame crosses the analyzer's 64KB reads, and the gap holds a stray FF.
        var bytes = new byte[] { 0xFF, 0x00 }.Concat(Frame(500)).Concat(Frame(MjpegStats.FrameLimitBytes + 10))
            .Concat(Frame(1500)).ToArray();

        var stats = MjpegAnalyzer.Analyze(new MemoryStream(bytes));

        // Expects the file length, three frames, the big frame as the largest and one oversize
        // frame. The leading FF 00 does not count as a frame.
        Assert.Equal(new MjpegStats(bytes.Length, 3, MjpegStats.FrameLimitBytes + 10, 1), stats);
        Assert.True(stats.HasOversizeFrames);
        Assert.False(stats.TooSmall);
    }

    [Fact]
    public void MjpegAnalyzer_ASmallFileOrAnOpenFrameIsNoFrame()
    {
        // A 600-byte frame is followed by a start marker with no end, so only one frame counts and
        // the file is judged too small.
        var stats = MjpegAnalyzer.Analyze(new MemoryStream(Frame(600).Concat(new byte[] { 0xFF, 0xD8, 1, 2 }).ToArray()));

        Assert.Equal((1, 600, 0), (stats.Frames, stats.MaxFrameBytes, stats.OversizeFrames));
        Assert.True(stats.TooSmall);
    }
}
