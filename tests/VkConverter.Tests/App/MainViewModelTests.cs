/*
 * Drives MainViewModel end to end with the real ffmpeg tools and generated clips, under Avalonia's
 * headless test app so dispatcher-bound work can run. The tests cover adding and converting,
 * validation, redoing at lower quality, preview rendering, a missing ffmpeg and round trips of the
 * settings. Background probing is awaited by polling.
 */
using Avalonia.Headless.XUnit;
using VkConverter.Core;
using VkConverter.ViewModels;
using static VkConverter.Tests.TestMedia;

namespace VkConverter.Tests.App;

public class MainViewModelTests
{
    /// <summary>
    /// Polls every 50 ms for at most 400 tries, about 20 seconds. The final assert then fails if
    /// the condition never came true.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 400 && !done(); i++)
        {
            await Task.Delay(50);
        }
        Assert.True(done());
    }

    private static async Task<(MainViewModel Vm, FileItem Item, string Folder)> ReadyAsync(
        ConvertSettings? settings = null, string source = TestSource)
    {
        var folder = NewFolder();
        var clip = await MakeClipAsync(folder, source);
        var vm = new MainViewModel(settings ?? new ConvertSettings(), Tools, Path.Combine(folder, "settings.json"));
        // The clip is given twice along with a path that doesn't exist, yet Assert.Single expects
        // just one item.
        vm.AddFiles([clip, clip, Path.Combine(folder, "missing.mp4")]);
        var item = Assert.Single(vm.Items);
        // Items begin in Probing, so the helper waits for Ready before returning.
        await UntilAsync(() => item.State == ItemState.Ready);
        return (vm, item, folder);
    }

    [AvaloniaFact]
    public async Task AddAndConvert_EndsDoneWithTheFileAndItsStats()
    {
        var (vm, item, folder) = await ReadyAsync();
        vm.OutputDirectory = Path.Combine(folder, "out");

        Assert.Equal(vm.Items[0], vm.SelectedItem);
        // Expects the 320×240, two-second source to be shown as becoming 160×128 landscape.
        Assert.StartsWith("320×240・0:02 → 160×128（横）", item.InfoText);
        Assert.True(vm.CanConvert);
        var raised = new List<string?>();
        // Collects raised property names, to show that IsPending is announced when the state
        // changes.
        item.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        await vm.ConvertPendingAsync();

        Assert.Equal(ItemState.Done, item.State);
        Assert.Contains(nameof(FileItem.IsPending), raised);
        // The name is the clip's name plus the default 24 fps, inside the chosen folder.
        Assert.Equal(Path.Combine(folder, "out", "clip_24fps.mjpeg"), item.OutputPath);
        Assert.True(File.Exists(item.OutputPath));
        // Two seconds at 24 fps is 48 frames.
        Assert.Equal(48, item.Stats!.Frames);
        Assert.Contains("48 フレーム", item.Message);
        Assert.Equal("完了: 1 本", vm.StatusText);
        Assert.Equal(Path.Combine(folder, "out"), vm.FolderToOpen);
        // Once the only item is done, nothing is pending, so converting is off.
        Assert.False(vm.CanConvert);
        Assert.Equal([item.OutputPath], vm.FinishedOutputs);

        vm.ClearFinished();
        Assert.True(vm.IsEmpty);
    }

    [AvaloniaFact]
    public async Task AnInvalidSetting_ShowsAnErrorAndBlocksConverting()
    {
        var (vm, item, _) = await ReadyAsync();

        // Fps 0 sets the error text, blocks converting and blanks the size estimate.
        vm.Fps = 0;
        Assert.Equal("fps は 1〜60 で指定してください。", vm.ValidationError);
        Assert.False(vm.CanConvert);
        Assert.Equal("", vm.EstimateText);
        vm.Fps = 24;
        // A Start with four colon parts is invalid, and ConvertPendingAsync leaves the item Ready.
        vm.Start = "1:2:3:4";
        Assert.True(vm.HasValidationError);
        Assert.False(vm.CanConvert);
        await vm.ConvertPendingAsync();
        Assert.Equal(ItemState.Ready, item.State);

        vm.Start = "";
        Assert.True(vm.CanConvert);
        Assert.StartsWith("大きさの目安: 1 分あたり 約", vm.EstimateText);
    }

    [AvaloniaFact]
    public async Task AnOversizeFrame_WarnsAndRedoOneQualityLowerMakesASmallerFile()
    {
        // Noisy video at 1024×768 and quality 2 pushes frames over the limit. A 0.2 s duration
        // keeps the run short.
        var settings = new ConvertSettings
        {
            Preset = PresetKind.Custom, CustomWidth = 1024, CustomHeight = 768, Quality = 2, Duration = "0.2",
        };
        var (vm, item, _) = await ReadyAsync(settings, "testsrc2=size=640x480:rate=24:duration=1,noise=alls=60:allf=t");

        await vm.ConvertPendingAsync();
        Assert.Equal(ItemState.Warning, item.State);
        Assert.True(item.Stats!.HasOversizeFrames);
        Assert.Equal("画質 3 で作り直す", item.LowerQualityLabel);
        var before = item.Stats.FileBytes;

        // The redo moves to quality 3 and must give a smaller file, with Stats matching the bytes
        // on disk.
        await vm.RedoWithLowerQualityAsync(item);

        Assert.Equal(3, item.QualityOverride);
        Assert.Contains("画質 3", item.InfoText);
        Assert.True(item.Stats.FileBytes < before);
        Assert.Equal(item.Stats.FileBytes, new FileInfo(item.OutputPath!).Length);
    }

    [AvaloniaFact]
    public async Task Preview_RendersTheSelectedVideoAtTheOutputSize()
    {
        var (vm, _, _) = await ReadyAsync();

        await vm.RenderPreviewAsync();
        await UntilAsync(() => vm.HasPreview);

        // The image has the output size, and the view shows it at twice that size.
        Assert.Equal(new Avalonia.PixelSize(160, 128), vm.PreviewImage!.PixelSize);
        Assert.Equal((320, 256), (vm.PreviewWidth, vm.PreviewHeight));
        Assert.StartsWith("160×128（2 倍で表示）・0:00 の位置", vm.PreviewText);
    }

    [AvaloniaFact]
    public async Task FfmpegMissing_ShowsTheBannerUntilItIsFoundAgain()
    {
        var folder = NewFolder();
        var clip = await MakeClipAsync(folder);
        // With no tools passed, the banner shows and the added item fails. After RelocateFfmpeg,
        // probing must reach Ready.
        var vm = new MainViewModel(new ConvertSettings(), null, Path.Combine(folder, "settings.json"));

        vm.AddFiles([clip]);
        Assert.True(vm.FfmpegMissing);
        Assert.Equal(ItemState.Error, vm.Items[0].State);
        vm.RelocateFfmpeg();

        Assert.False(vm.FfmpegMissing);
        await UntilAsync(() => vm.Items[0].State == ItemState.Ready);
        Assert.True(vm.CanConvert);
    }

    [AvaloniaFact]
    public void Settings_SavedByOneViewModelAreLoadedByTheNext()
    {
        var path = Path.Combine(NewFolder(), "settings.json");
        // Sets every setting in the initializer and saves. A new view model reading that file must
        // report equal CurrentSettings.
        var first = new MainViewModel(AppSettingsStore.Load(path), Tools, path)
        {
            PresetIndex = 1, CustomWidth = 240, CustomHeight = 320, OrientationIndex = 1, FitIndex = 1,
            RotationIndex = 3, Fps = 12, Quality = 8, Soft = true, OutputDirectory = "/tmp/vk-out",
        };
        first.SaveSettings();

        var next = new MainViewModel(AppSettingsStore.Load(path), Tools, path);

        Assert.Equal(first.CurrentSettings, next.CurrentSettings);
        Assert.True(next.IsCustomSize);
        // After saving with an invalid fps, the file must still hold the last valid 12.
        first.Fps = 0;
        first.SaveSettings();
        Assert.Equal(12, AppSettingsStore.Load(path).Fps);
    }
}
