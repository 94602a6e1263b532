/*
 * Backs the main window: it holds the list of input videos, the conversion settings bound to the
 * form, a debounced preview of the selected video, and a batch conversion that handles one file at
 * a time. Every settings setter goes through SettingsChanged, which revalidates, refreshes the
 * size estimate and each file's description, and restarts the preview timer. Files are probed as
 * they are added, and a file gets a ConversionPlan only once it has probe info and the settings
 * are valid. Conversion and preview rendering run on the thread pool, and each has its own
 * CancellationTokenSource so that a newer request can stop an older one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VkConverter.Core;

namespace VkConverter.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Null while ffmpeg has not been found; RelocateFfmpeg replaces it, and CanConvert, probing,
    /// conversion and preview all check it first.
    /// </summary>
    private FfmpegTools? _tools;
    /// <summary>
    /// Exists only while a batch runs, because ConvertAsync creates and disposes it, so Cancel does
    /// nothing between batches.
    /// </summary>
    private CancellationTokenSource? _convertCts;
    /// <summary>
    /// Belongs to the newest preview render; starting another render cancels it so a stale frame is
    /// dropped.
    /// </summary>
    private CancellationTokenSource? _previewCts;
    private readonly DispatcherTimer _previewTimer;
    /// <summary>
    /// Passed through to AppSettingsStore.Save; the parameterless constructor supplies null.
    /// </summary>
    private readonly string? _settingsPath;

    /// <summary>
    /// Loads stored settings and searches for ffmpeg with no explicit paths, leaving the settings
    /// path null.
    /// </summary>
    public MainViewModel()
        : this(AppSettingsStore.Load(null), FfmpegTools.Locate(null), null)
    {
    }

    public ObservableCollection<FileItem> Items { get; } = new();

    private string _start = "";
    private string _duration = "";
    private string _outputDirectory = "";
    private string _validationError = "";
    private string _estimateText = "";
    private string _statusText = "";
    private double _previewWidth = 256;
    private double _previewHeight = 320;
    private string _previewText = "動画を選ぶと、変換後の見え方をここに表示します。";
    /// <summary>
    /// Fraction of the clip length at which the preview frame is taken; 0.3 means 30 percent in.
    /// </summary>
    private double _previewPosition = 0.3;

    /// <summary>
    /// Copies each setting into the bound fields; enum values become combo box indexes and
    /// ExtraRotation becomes a quarter-turn count, so 270 degrees gives RotationIndex 3.
    /// </summary>
    public MainViewModel(ConvertSettings settings, FfmpegTools? tools, string? settingsPath = null)
    {
        _tools = tools;
        _settingsPath = settingsPath;

        _presetIndex = (int)settings.Preset;
        _customWidth = settings.CustomWidth;
        _customHeight = settings.CustomHeight;
        _orientationIndex = (int)settings.Orientation;
        _fitIndex = (int)settings.Fit;
        _rotationIndex = settings.ExtraRotation / 90;
        _fps = settings.Fps;
        _quality = settings.Quality;
        _soft = settings.Soft;
        _outputDirectory = settings.OutputDirectory;

        // 再生位置の変更を細かく受け止めないよう、少し待ってから描く。
        _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The tick stops the timer first so that one burst of changes yields a single render.
        _previewTimer.Tick += async (_, _) =>
        {
            _previewTimer.Stop();
            await RenderPreviewAsync();
        };

        // Adding or removing files changes the empty-state flags, so the summary is recomputed
        // with them.
        Items.CollectionChanged += (_, _) =>
        {
            Raise(nameof(HasItems));
            Raise(nameof(IsEmpty));
            UpdateSummary();
        };

        // Runs once so the validation message and estimate match the loaded settings before any
        // edit.
        UpdateSummary();
    }

    // MARK: ffmpeg

    public bool FfmpegMissing => _tools is null;
    public string FfmpegMissingText =>
        "ffmpeg が見つかりません。このアプリと同じフォルダに ffmpeg と ffprobe を置くか、" +
        "ffmpeg をインストールしてから「もう一度探す」を押してください。";

    /// <summary>起動後に ffmpeg を置いた場合に探し直す（アプリを終了しなくてよくする）。</summary>
    public void RelocateFfmpeg()
    {
        _tools = FfmpegTools.Locate(null);
        Raise(nameof(FfmpegMissing));
        Raise(nameof(CanConvert));

        // 直っていたら、見つからずにいたファイルの情報も取る。
        if (_tools is null)
        {
            return;
        }

        // Only files without probe info are probed again; the list is snapshotted and each probe
        // runs without being awaited.
        foreach (var item in Items.Where(i => i.Info is null).ToList())
        {
            _ = ProbeAsync(item);
        }
    }

    // MARK: 変換設定

    private int _presetIndex;
    public int PresetIndex
    {
        get => _presetIndex;
        set
        {
            // Switching to or from the custom preset toggles the width and height inputs through
            // IsCustomSize.
            if (Set(ref _presetIndex, value))
            {
                Raise(nameof(IsCustomSize));
                SettingsChanged();
            }
        }
    }

    public bool IsCustomSize => PresetIndex == (int)PresetKind.Custom;

    private decimal? _customWidth;
    public decimal? CustomWidth { get => _customWidth; set { if (Set(ref _customWidth, value)) SettingsChanged(); } }

    private decimal? _customHeight;
    public decimal? CustomHeight { get => _customHeight; set { if (Set(ref _customHeight, value)) SettingsChanged(); } }

    private int _orientationIndex;
    public int OrientationIndex { get => _orientationIndex; set { if (Set(ref _orientationIndex, value)) SettingsChanged(); } }

    private int _fitIndex;
    public int FitIndex { get => _fitIndex; set { if (Set(ref _fitIndex, value)) SettingsChanged(); } }

    private int _rotationIndex;
    public int RotationIndex { get => _rotationIndex; set { if (Set(ref _rotationIndex, value)) SettingsChanged(); } }

    private decimal? _fps;
    public decimal? Fps { get => _fps; set { if (Set(ref _fps, value)) SettingsChanged(); } }

    private double _quality;
    public double Quality
    {
        get => _quality;
        set
        {
            // The slider value is rounded before comparison, so drags within one step raise
            // nothing; Math.Round uses banker's rounding, so 4.5 becomes 4.
            if (Set(ref _quality, Math.Round(value)))
            {
                Raise(nameof(QualityLabel));
                SettingsChanged();
            }
        }
    }

    /// <summary>
    /// Values 3 and below are marked high quality, 8 and above low quality, 5 standard, and 4, 6
    /// and 7 show only the number.
    /// </summary>
    public string QualityLabel => (int)Quality switch
    {
        <= 3 => $"{(int)Quality}（高画質・大きい）",
        >= 8 => $"{(int)Quality}（低画質・小さい）",
        5 => "5（標準）",
        var q => q.ToString()
    };

    private bool _soft;
    public bool Soft { get => _soft; set { if (Set(ref _soft, value)) SettingsChanged(); } }

    // Avalonia の TextBox は null を入れられないので、空文字に丸める。
    public string Start { get => _start; set { if (Set(ref _start, value ?? "")) SettingsChanged(); } }
    public string Duration { get => _duration; set { if (Set(ref _duration, value ?? "")) SettingsChanged(); } }

    public string OutputDirectory
    {
        get => _outputDirectory;
        set
        {
            if (Set(ref _outputDirectory, value ?? ""))
            {
                SettingsChanged();
            }
        }
    }

    /// <summary>
    /// Builds a fresh settings record from the form each time it is read; indexes are clamped to
    /// their enum ranges, empty numeric boxes become 0, rotation index 2 becomes 180 degrees, and
    /// the time texts are normalized.
    /// </summary>
    public ConvertSettings CurrentSettings => new()
    {
        Preset = (PresetKind)Math.Clamp(PresetIndex, 0, 1),
        CustomWidth = (int)(CustomWidth ?? 0),
        CustomHeight = (int)(CustomHeight ?? 0),
        Orientation = (OrientationMode)Math.Clamp(OrientationIndex, 0, 2),
        Fit = (FitMode)Math.Clamp(FitIndex, 0, 1),
        ExtraRotation = Math.Clamp(RotationIndex, 0, 3) * 90,
        Fps = (int)(Fps ?? 0),
        Quality = (int)Quality,
        Soft = Soft,
        Start = TimeSpec.Normalize(Start),
        Duration = TimeSpec.Normalize(Duration),
        OutputDirectory = OutputDirectory.Trim()
    };

    // MARK: 検証と目安

    public string ValidationError
    {
        get => _validationError;
        // Changing the error flips HasValidationError and with it CanConvert.
        private set
        {
            if (Set(ref _validationError, value))
            {
                Raise(nameof(HasValidationError));
                Raise(nameof(CanConvert));
            }
        }
    }

    public bool HasValidationError => ValidationError.Length > 0;
    public string EstimateText { get => _estimateText; private set => Set(ref _estimateText, value); }

    /// <summary>
    /// Called by every settings setter after a real change.
    /// </summary>
    private void SettingsChanged()
    {
        UpdateSummary();
        // Files that are converting or already finished keep the text that describes what was
        // actually produced.
        foreach (var item in Items.Where(i => i.State is not (ItemState.Converting or ItemState.Done or ItemState.Warning)))
        {
            UpdateInfoText(item);
        }
        SchedulePreview();
    }

    private void UpdateSummary()
    {
        var settings = CurrentSettings;
        // Validate returns null when the settings are usable, so an empty string means no error.
        ValidationError = settings.Validate() ?? "";

        if (HasValidationError)
        {
            EstimateText = "";
            return;
        }

        // The estimate uses the portrait output size for one minute of video, so it does not
        // depend on any file.
        var (width, height) = settings.PortraitSize();
        var bpm = SizeEstimator.BytesPerMinute(width, height, settings.Fps, settings.Quality, settings.Soft);
        EstimateText = $"大きさの目安: 1 分あたり 約 {SizeEstimator.FormatBytes(bpm)}（映像の中身で変わります）";
    }

    // MARK: 設定の保存

    public void SaveSettings()
    {
        var settings = CurrentSettings;
        // Invalid settings are not written, so the stored file keeps the last usable values.
        if (settings.Validate() is null)
        {
            AppSettingsStore.Save(settings, _settingsPath);
        }
    }

    // MARK: 投入物

    public bool HasItems => Items.Count > 0;

    public bool IsEmpty => Items.Count == 0;

    private FileItem? _selectedItem;
    public FileItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (Set(ref _selectedItem, value))
            {
                // A new selection starts the preview at 30 percent; both this setter and the
                // explicit call only restart the debounce timer.
                PreviewPosition = 0.3;
                SchedulePreview();
            }
        }
    }

    // MARK: 投入

    public void AddFiles(IEnumerable<string> paths)
    {
        FileItem? first = null;
        foreach (var path in paths)
        {
            // Missing files and paths already listed, compared as strings ignoring case, are
            // skipped, so dropping the same file twice adds it once.
            if (!File.Exists(path) || Items.Any(item => string.Equals(item.Path, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var item = new FileItem(path);
            Items.Add(item);
            if (first is null)
            {
                first = item;
            }
            // Probing starts right away and is not awaited; its result arrives later through the
            // file's state.
            _ = ProbeAsync(item);
        }

        // Only the first newly added file is selected, and only when nothing is selected yet.
        if (first is not null && SelectedItem is null)
        {
            SelectedItem = first;
        }
        Raise(nameof(CanConvert));
    }

    public void Remove(FileItem item)
    {
        // A file being converted cannot be removed; the batch loop separately skips files no
        // longer in Items.
        if (item.IsConverting)
        {
            return;
        }
        Items.Remove(item);
        Raise(nameof(CanConvert));
    }

    public void ClearFinished()
    {
        // Keeps the file being converted and, while a batch is running, the files still pending,
        // so the running batch still finds them in Items.
        foreach (var item in Items.Where(i => !i.IsConverting && !(IsConverting && i.IsPending)).ToList())
        {
            Items.Remove(item);
        }
        Raise(nameof(CanConvert));
    }

    // MARK: ファイル情報

    private async Task ProbeAsync(FileItem item)
    {
        // Without ffmpeg the file is marked as failed at once; this path returns before CanConvert
        // is raised.
        if (_tools is null)
        {
            item.State = ItemState.Error;
            item.Message = "ffmpeg が見つからないため読み込めません。";
            return;
        }

        try
        {
            item.State = ItemState.Probing;
            item.Message = "";
            item.Info = await MediaInfo.ProbeAsync(_tools, item.Path);
            item.State = ItemState.Ready;
            UpdateInfoText(item);
            if (item == SelectedItem)
            {
                // The preview is redrawn only when this file is the one on screen.
                SchedulePreview();
            }
        }
        catch (Exception ex)
        {
            item.State = ItemState.Error;
            // Messages from ConversionException are shown as they are; any other error gets a
            // generic could-not-read prefix.
            item.Message = ex is ConversionException ? ex.Message : $"読み込めませんでした: {ex.Message}";
        }
        Raise(nameof(CanConvert));
    }

    /// <summary>１つの入力から作る変換の設定。</summary>
    private ConversionPlan? PlanFor(FileItem item)
    {
        // Returns null until the file has probe info and the settings validate, which keeps
        // conversion and preview from using it.
        if (item.Info is not { } planInfo)
        {
            return null;
        }
        var settings = CurrentSettings;
        if (settings.Validate() is not null)
        {
            return null;
        }
        // A per-file quality from a lower-quality redo replaces the shared quality for this file
        // only.
        if (item.QualityOverride is { } quality)
        {
            settings = settings with { Quality = quality };
        }

        var plan = ConversionPlan.Create(item.Path, planInfo, settings);
        // The predicate passed to MakeUnique treats a path as taken when another listed file uses
        // it as input or output.
        return plan with { OutputPath = ConversionPlan.MakeUnique(plan.OutputPath, path => IsTakenByOther(item, path)) };
    }

    private bool IsTakenByOther(FileItem item, string path)
    {
        // Paths are compared as full paths ignoring case, so relative and differently cased forms
        // of one file match.
        var full = Path.GetFullPath(path);
        bool Same(string? other) => other is not null && string.Equals(Path.GetFullPath(other), full, StringComparison.OrdinalIgnoreCase);
        return Items.Any(other => other != item && (Same(other.OutputPath) || Same(other.Path)));
    }

    private void UpdateInfoText(FileItem item)
    {
        if (item.Info is not { } info)
        {
            return;
        }

        // Without a plan, such as while the settings are invalid, only the source size is shown.
        if (PlanFor(item) is not { } plan)
        {
            item.InfoText = $"{info.Width}×{info.Height}";
            return;
        }

        // With a plan, a 1920×1080 source turned 90 degrees into a 240×320 portrait output reads
        // "1920×1080・duration → 90° 回転 → 240×320（縦）", followed by the quality when a redo override
        // is set.
        var parts = new List<string> { $"{plan.SourceWidth}×{plan.SourceHeight}" };
        if (info.DurationSeconds is { } d)
        {
            parts.Add(TimeSpec.Format(d));
        }
        var from = string.Join("・", parts);

        if (plan.TotalRotation != 0)
        {
            from += $" → {plan.TotalRotation}° 回転";
        }
        from += $" → {plan.OutputWidth}×{plan.OutputHeight}（{(plan.Landscape ? "横" : "縦")}）";
        if (item.QualityOverride is { } q)
        {
            from += $"・画質 {q}";
        }

        item.InfoText = from;
    }

    // MARK: 変換

    private bool _isConverting;
    public bool IsConverting
    {
        get => _isConverting;
        private set
        {
            // Starting or ending a batch flips CanConvert and IsIdle together.
            if (Set(ref _isConverting, value))
            {
                Raise(nameof(CanConvert));
                Raise(nameof(IsIdle));
            }
        }
    }

    public bool IsIdle => !IsConverting;

    /// <summary>
    /// True only when idle, ffmpeg is found, the settings are valid and at least one file is
    /// pending.
    /// </summary>
    public bool CanConvert => !IsConverting && _tools is not null && !HasValidationError && Items.Any(item => item.IsPending);

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    private string? _lastOutputDirectory;

    public string? FolderToOpen
    {
        // Prefers the selected file's output folder, then the folder of the last output written,
        // then the configured output folder; null when all of these are empty.
        get
        {
            var output = SelectedItem?.OutputPath;
            if (output is not null)
            {
                return Path.GetDirectoryName(output);
            }
            if (_lastOutputDirectory is not null)
            {
                return _lastOutputDirectory;
            }
            var directory = OutputDirectory.Trim();
            return directory.Length > 0 ? directory : null;
        }
    }

    /// <summary>
    /// Lists only outputs that still exist on disk.
    /// </summary>
    public List<string> FinishedOutputs =>
        Items.Where(item => item.OutputPath is not null && File.Exists(item.OutputPath))
            .Select(item => item.OutputPath!)
            .ToList();

    /// <summary>
    /// The pending list is copied before converting, so files added during the batch wait for the
    /// next run.
    /// </summary>
    public Task ConvertPendingAsync() => ConvertAsync(Items.Where(item => item.IsPending).ToList());

    /// <summary>その１本だけ、今ある設定でもう一度作る。</summary>
    public Task RedoAsync(FileItem item)
    {
        item.QualityOverride = null; // 前の「画質を下げてやり直す」の指定は持ち越さない
        return ConvertAsync(new List<FileItem> { item });
    }

    /// <summary>もう一度作る。画質を１段下げる（数字を大きくする）。</summary>
    public Task RedoWithLowerQualityAsync(FileItem item)
    {
        // Starts from the file's previous override or the shared quality; at 5 the override
        // becomes 6, and it never passes MaxQuality.
        var current = item.QualityOverride ?? CurrentSettings.Quality;
        item.QualityOverride = Math.Min(ConvertSettings.MaxQuality, current + 1);
        return ConvertAsync(new List<FileItem> { item });
    }

    public void Cancel()
    {
        // The null check makes this do nothing when no batch is running; the loop notices the
        // request between files and the converter sees it through the token.
        _convertCts?.Cancel();
    }

    private async Task ConvertAsync(List<FileItem> targets)
    {
        // Returns without doing anything while a batch is already running, so overlapping calls
        // cannot start a second loop.
        if (IsConverting || _tools is null || targets.Count == 0 || HasValidationError)
        {
            return;
        }

        // The settings in use are stored before the batch starts.
        SaveSettings();

        IsConverting = true;
        _convertCts = new CancellationTokenSource();
        var ct = _convertCts.Token;

        var done = 0;
        var failed = 0;
        var warned = 0;

        // Every target is reset first, clearing earlier messages and the redo button label; files
        // not reached after a cancel stay in this state.
        foreach (var item in targets)
        {
            item.State = ItemState.Ready;
            item.Message = "";
            item.LowerQualityLabel = "";
        }

        try
        {
            for (var index = 0; index < targets.Count; index++)
            {
                var item = targets[index];
                if (ct.IsCancellationRequested)
                {
                    break;
                }
                // Files removed from the list after the batch started, or that have no plan, are
                // skipped without being counted.
                if (!Items.Contains(item) || PlanFor(item) is not { } plan)
                {
                    continue;
                }

                UpdateInfoText(item);
                StatusText = $"変換中 {index + 1} / {targets.Count}: {item.Name}";
                item.State = ItemState.Converting;
                item.Progress = 0;
                // Without an expected length the progress bar is shown as indeterminate.
                item.Indeterminate = plan.ExpectedSeconds is null;

                try
                {
                    // Progress is created here on the UI thread, so reports from the worker are
                    // posted back to it; each reported value is multiplied by 100 for the bar.
                    var progress = new Progress<double>(p => item.Progress = p * 100);
                    // The Task.Run token is None, so cancellation reaches the converter only
                    // through ct and surfaces as OperationCanceledException below.
                    var result = await Task.Run(() => Converter.ConvertAsync(
                        _tools!, plan, progress, ct), CancellationToken.None);
                    item.OutputPath = result.OutputPath;
                    item.Stats = result.Stats;
                    _lastOutputDirectory = Path.GetDirectoryName(result.OutputPath);

                    // Describe sets Done or Warning from the output statistics, and the counters
                    // follow that state.
                    Describe(item, plan, result.Stats);
                    if (item.State == ItemState.Warning)
                    {
                        warned += 1;
                    }
                    else
                    {
                        done += 1;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Canceled files are not counted as done, warned or failed.
                    item.State = ItemState.Canceled;
                    item.Message = "取り消しました。";
                }
                catch (Exception ex)
                {
                    failed += 1;
                    item.State = ItemState.Error;
                    // For a ConversionException with detail text, the last three non-empty lines
                    // of the detail are appended to the message.
                    item.Message = ex switch
                    {
                        ConversionException ce when ce.Detail is { Length: > 0 } detail =>
                            $"{ex.Message}\n{LastLines(detail, 3)}",
                        _ => ex.Message
                    };
                }
                item.Indeterminate = false;
            }

            // For example 3 done, 1 warned and 0 failed gives "完了: 3 本・要確認 1 本".
            StatusText = ct.IsCancellationRequested
                ? "取り消しました。"
                : $"完了: {done} 本" +
                  (warned > 0 ? $"・要確認 {warned} 本" : "") +
                  (failed > 0 ? $"・失敗 {failed} 本" : "");
        }
        finally
        {
            // Clearing the source here lets the next ConvertAsync create its own.
            _convertCts.Dispose();
            _convertCts = null;
            IsConverting = false;
            // The folder may now be the last output's folder, so the bound value is refreshed.
            Raise(nameof(FolderToOpen));
        }
    }

    /// <summary>
    /// Picks the final state from the output statistics: oversize frames first, then a too-small
    /// file, otherwise Done.
    /// </summary>
    private static void Describe(FileItem item, ConversionPlan plan, MjpegStats stats)
    {
        var file = $"{Path.GetFileName(plan.OutputPath)}　{SizeEstimator.FormatBytes(stats.FileBytes)}・" +
                   $"{stats.Frames} フレーム・最大 {SizeEstimator.FormatBytes(stats.MaxFrameBytes)}/フレーム";
        item.LowerQualityLabel = "";

        if (stats.HasOversizeFrames)
        {
            item.State = ItemState.Warning;
            var quality = plan.Settings.Quality;
            item.Message = file +
                           $"\n64KB を超えるフレームが {stats.OversizeFrames} 枚あります。本体はこのフレームを表示できません。" +
                           (quality < ConvertSettings.MaxQuality
                               ? "画質を 1 段下げて作り直してください。"
                               : "fps はそのままで、やわらかめを ON にするか、出力の大きさを小さくしてください。");
            // The redo button label is offered only while quality can still go up by one; at
            // MaxQuality the message suggests other settings instead.
            if (quality < ConvertSettings.MaxQuality)
            {
                item.LowerQualityLabel = $"画質 {quality + 1} で作り直す";
            }
        }
        else if (stats.TooSmall)
        {
            item.State = ItemState.Warning;
            item.Message = file + "\nファイルが 1KB 以下のため、本体はこの動画を無視します。長さを延ばしてください。";
        }
        else
        {
            item.State = ItemState.Done;
            item.Message = file;
        }
    }

    /// <summary>
    /// Splits on newlines, drops blank lines, trims each and keeps the last count lines; five lines
    /// with count 3 give lines three to five.
    /// </summary>
    private static string LastLines(string text, int count) =>
        string.Join("\n", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(count));

    // MARK: プレビュー

    private Bitmap? _previewImage;
    public Bitmap? PreviewImage
    {
        get => _previewImage;
        private set
        {
            var old = _previewImage;
            if (Set(ref _previewImage, value))
            {
                // The view has moved to the new image, so the replaced one's native memory is freed.
                old?.Dispose();
                Raise(nameof(HasPreview));
            }
        }
    }
    public bool HasPreview => PreviewImage is not null;

    public double PreviewWidth { get => _previewWidth; private set => Set(ref _previewWidth, value); }
    public double PreviewHeight { get => _previewHeight; private set => Set(ref _previewHeight, value); }

    public string PreviewText { get => _previewText; private set => Set(ref _previewText, value); }

    public double PreviewPosition { get => _previewPosition; set { if (Set(ref _previewPosition, value)) SchedulePreview(); } }

    /// <summary>
    /// Restarting the timer pushes the render 250 ms past the latest change.
    /// </summary>
    private void SchedulePreview()
    {
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    public async Task RenderPreviewAsync()
    {
        // Any earlier render is cancelled before its result can arrive.
        _previewCts?.Cancel();

        var item = SelectedItem;
        // With no selection, no ffmpeg or no plan the preview is cleared; the hint text appears
        // only when nothing is selected.
        if (item is null || _tools is null || PlanFor(item) is not { } plan)
        {
            PreviewImage = null;
            PreviewText = item is null ? "動画を選ぶと、変換後の見え方をここに表示します。" : "";
            return;
        }

        // The local copy lets this call check its own token even after a newer render replaces the
        // field.
        var cts = _previewCts = new CancellationTokenSource();

        try
        {
            TimeSpec.TryParseSeconds(plan.Settings.Start, out var offset);
            // The frame time is the trimmed start plus a share of the expected length, capped at
            // 98 percent; with start 10 s, 60 s expected and position 0.3 it is 28 s, and without
            // an expected length it stays at the start.
            var position = offset + (plan.ExpectedSeconds ?? 0) * Math.Clamp(PreviewPosition, 0, 0.98);

            var jpeg = await Task.Run(() => Converter.RenderPreviewAsync(_tools, plan, position, cts.Token),
                CancellationToken.None);
            // A render that finished after being superseded is discarded.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            var bitmap = new Bitmap(new MemoryStream(jpeg));
            // zoom enlarges small outputs by the whole factor that fits a 320 box and fit shrinks
            // large ones; 128×160 gives zoom 2 and fit 1 for 256×320, while 480×640 gives zoom 1
            // and fit 0.5 for 240×320.
            var zoom = Math.Max(1, Math.Min(320 / plan.OutputWidth, 320 / plan.OutputHeight));
            var fit = Math.Min(1.0, Math.Min(320.0 / plan.OutputWidth, 320.0 / plan.OutputHeight));
            PreviewWidth = Math.Round(plan.OutputWidth * zoom * fit);
            PreviewHeight = Math.Round(plan.OutputHeight * zoom * fit);
            PreviewImage = bitmap;
            // The caption says scaled down when fit is below 1, otherwise it gives the zoom
            // factor.
            var how = fit < 1 ? "縮小して表示" : $"{zoom} 倍で表示";
            PreviewText = $"{plan.OutputWidth}×{plan.OutputHeight}（{how}）・" +
                          $"{TimeSpec.Format(position)} の位置・このフレーム {SizeEstimator.FormatBytes(jpeg.LongLength)}";
        }
        catch (OperationCanceledException)
        {
            // 再生位置を変えた・別のファイルを選んだ。
        }
        catch (Exception ex)
        {
            // An error from a superseded render is ignored so it does not overwrite the newer
            // preview.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            PreviewImage = null;
            PreviewText = ex.Message;
        }
    }
}
