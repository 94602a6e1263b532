/*
 * Exercises DeviceViewModel in throwaway folders. It covers copying ticked videos to a chosen card
 * folder, the status and note texts for bad targets, the two-way link between config fields and
 * the raw config text, and saving, loading and removing the user's own default config. Every test
 * builds its own folder through Open.
 */
using VkConverter.Core;
using VkConverter.ViewModels;

namespace VkConverter.Tests.App;

public class DeviceViewModelTests
{
    /// <summary>
    /// Writes each named file as 2048 zero bytes and makes an empty card folder. It also points the
    /// view model at user/default-config.txt, which is not created.
    /// </summary>
    private static (DeviceViewModel Vm, string Card, string Default) Open(params string[] files)
    {
        var folder = TestMedia.NewFolder();
        var card = Directory.CreateDirectory(Path.Combine(folder, "card")).FullName;
        var paths = files.Select(name => Path.Combine(folder, name)).ToList();
        paths.ForEach(path => File.WriteAllBytes(path, new byte[2048]));
        var own = Path.Combine(folder, "user", "default-config.txt");
        return (new DeviceViewModel(paths, own), card, own);
    }

    [Fact]
    public async Task Copy_PutsTheTickedVideosOnTheCard()
    {
        var (vm, card, _) = Open("a_24fps.mjpeg", "b_24fps.mjpeg");
        vm.Files[1].Checked = false;

        // Without a target, the first call only sets a prompt and copies nothing.
        await vm.CopyAsync();
        Assert.Equal("コピー先を選んでください。", vm.CopyStatus);
        vm.TargetPath = card;
        await vm.CopyAsync();

        Assert.True(File.Exists(Path.Combine(card, "a_24fps.mjpeg")));
        Assert.False(File.Exists(Path.Combine(card, "b_24fps.mjpeg")));
        Assert.StartsWith("1 本をコピーしました。", vm.CopyStatus);
        Assert.True(vm.Idle);
    }

    [Fact]
    public async Task Copy_NeedsAFolderThatExistsAndATickedVideo()
    {
        var (vm, card, _) = Open("a_24fps.mjpeg");

        // A folder that doesn't exist fills TargetNote at once; an existing folder clears it.
        vm.TargetPath = Path.Combine(card, "gone");
        Assert.Equal("このフォルダは見つかりません。", vm.TargetNote);
        vm.TargetPath = card;
        Assert.False(vm.HasTargetNote);
        vm.Files[0].Checked = false;
        await vm.CopyAsync();

        Assert.Equal("コピーする動画にチェックを入れてください。", vm.CopyStatus);
        Assert.Empty(Directory.GetFiles(card));
    }

    [Fact]
    public void EditingAFieldRewritesTheTextAndSaveWritesTheCard()
    {
        var (vm, card, _) = Open();
        vm.TargetPath = card;
        // A card without a config file shows the template text.
        Assert.Equal(DeviceConfig.FromTemplate().ToString(), vm.ConfigText);

        vm.Brightness = 4;
        vm.LoopIndex = 1;
        vm.EdgeTest = true;
        vm.SaveConfig();

        // LoopIndex 1 is saved as all and EdgeTest as 1, and the card file must match ConfigText
        // exactly.
        Assert.Contains("\nbrightness=4\n", vm.ConfigText);
        var saved = DeviceConfig.Load(Path.Combine(card, DeviceConfig.FileName));
        Assert.Equal(("4", "all", "1"), (saved.Get("brightness"), saved.Get("loop"), saved.Get("edge_test")));
        Assert.Equal(vm.ConfigText, File.ReadAllText(Path.Combine(card, DeviceConfig.FileName)));
    }

    [Fact]
    public void EditingTheTextMovesTheFields()
    {
        var (vm, card, _) = Open();
        // The card file uses CRLF, and the fields still pick up fps 12 and battery off.
        File.WriteAllText(Path.Combine(card, DeviceConfig.FileName), "fps=12\r\nbattery=0\r\n");
        vm.TargetPath = card;
        Assert.Equal((12m, false), (vm.Fps, vm.Battery));

        // Fields clamp what they read: fps 120 becomes 60 and sleep -5 becomes 0. Offset_x -3
        // stays, and battery, now absent, returns to on. The text keeps exactly what was typed.
        vm.ConfigText = "fps=120\nloop=all\nsleep=-5\noffset_x=-3\nswap_rb=1\n";

        Assert.Equal((60m, 1, 0m, -3m, true, true), (vm.Fps, vm.LoopIndex, vm.Sleep, vm.OffsetX, vm.SwapRb, vm.Battery));
        Assert.Equal("fps=120\nloop=all\nsleep=-5\noffset_x=-3\nswap_rb=1\n", vm.ConfigText);
    }

    [Fact]
    public void OwnDefault_IsSavedLoadedAndRestored()
    {
        var (vm, card, own) = Open();
        vm.Fps = 10;

        // After SaveAsDefault, ResetConfig loads the own default, giving 10 rather than 30. A card
        // without a config file also shows 10.
        vm.SaveAsDefault();
        Assert.True(vm.HasUserDefault);
        vm.Fps = 30;
        vm.ResetConfig();
        Assert.Equal(10m, vm.Fps);
        vm.TargetPath = card;
        Assert.Equal(10m, vm.Fps);

        // Deleting the own default leaves the current fields alone. Only the next ResetConfig
        // falls back to the template's 24.
        vm.RestoreFactoryDefault();
        Assert.False(vm.HasUserDefault);
        Assert.False(File.Exists(own));
        Assert.Equal(10m, vm.Fps);
        vm.ResetConfig();
        Assert.Equal(24m, vm.Fps);
    }
}
