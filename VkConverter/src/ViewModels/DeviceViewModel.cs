/*
 * Backs the screen that copies converted videos to a microSD card and edits the card's config.txt.
 * Picking a drive or typing a folder sets TargetPath, which clears the copy status and reloads the
 * config from that folder. CopyAsync copies the checked files there after a free-space check. The
 * config editor keeps one DeviceConfig in _config and shows it as typed fields and as raw text,
 * and the _syncing flag stops each view's update from echoing back into the other. A separate
 * default file can be saved, loaded and deleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VkConverter.Core;

namespace VkConverter.ViewModels;

/// <summary>
/// 「microSD に入れる」画面。
///
/// VK-01 は SD カード直下の config.txt を読む。
/// つまり「本体に設定を送る」のではなく、config.txt を書き出せば済む。
/// </summary>
public sealed class DeviceViewModel : ObservableObject
{
    private RemovableDrive? _selectedDrive;
    private string _targetPath;
    private bool _busy;
    private string _copyStatus;

    /// <summary>
    /// Set in the constructor before RefreshDrives and LoadConfig run, because both can end up
    /// reading it.
    /// </summary>
    private readonly string _defaultConfigPath;

    /// <summary>
    /// Each finished output becomes a checked CopyFile that reads its size at once, so an output
    /// path that no longer exists makes this constructor throw.
    /// </summary>
    public DeviceViewModel(IEnumerable<string> finishedOutputs,
        string? defaultConfigPath = null)
    {
        Drives = new ObservableCollection<RemovableDrive>();
        Files = new ObservableCollection<CopyFile>();
        _targetPath = "";
        _copyStatus = "";
        _config = DeviceConfig.FromTemplate();
        _configStatus = "";
        _configText = "";
        _fps = 24;
        _brightness = 2;
        _sleep = 0;
        _offsetX = 2;
        _offsetY = 1;

        _defaultConfigPath = defaultConfigPath ?? DeviceConfig.UserDefaultPath;

        foreach (var output in finishedOutputs)
            Files.Add(new CopyFile(output));

        // 開いたときに、いま挿してあるドライブを数える。
        RefreshDrives();
        // With exactly one drive, RefreshDrives has already selected it and loaded its config
        // through TargetPath; this call still matters when there is no target, so the default
        // config is shown.
        LoadConfig();
    }

    // ------------------------------------------------------------------
    // コピー
    // ------------------------------------------------------------------

    public ObservableCollection<RemovableDrive> Drives { get; }
    public ObservableCollection<CopyFile> Files { get; }

    /// <summary>ドライブ一覧から選んだとき、行き先の欄を埋める。編集もできるのでテキストは別に持つ。</summary>
    public RemovableDrive? SelectedDrive
    {
        get => _selectedDrive;
        set
        {
            if (Set(ref _selectedDrive, value) && value is not null)
                TargetPath = value.RootPath;
        }
    }

    /// <summary>コピー先のパス。一覧にないカードも、フォルダを直接指定して使える。</summary>
    public string TargetPath
    {
        get => _targetPath;
        set
        {
            // Null is stored as "" so TargetPath.Length is safe everywhere. An unchanged value
            // does nothing; a new one reloads the config, so config edits not yet saved are lost
            // when the target changes.
            if (!Set(ref _targetPath, value ?? ""))
                return;
            Raise(nameof(HasTarget));
            Raise(nameof(TargetNote));
            Raise(nameof(HasTargetNote));
            CopyStatus = "";
            LoadConfig();
        }
    }

    /// <summary>
    /// Checks the disk on every read and is never raised when a card is pulled out, so bindings
    /// only see a change on the next raise.
    /// </summary>
    public bool HasTarget => TargetPath.Length > 0 && Directory.Exists(TargetPath);

    /// <summary>コピー先について注意すべきこと。コピーは止めずに知らせるだけ。</summary>
    public string TargetNote
    {
        get
        {
            // With no target, the hint to insert a card shows only when no drive was found at all.
            if (TargetPath.Length == 0)
                return Drives.Count == 0
                    ? "取り外せるドライブが見つかりません。microSD を挿すか、本体を USB ドライブモードでつないで「更新」を押してください。フォルダを直接選ぶこともできます。"
                    : "";
            if (!Directory.Exists(TargetPath))
                return "このフォルダは見つかりません。";
            // The format warning needs the selected drive's root to equal the target exactly:
            // target E:\ on an exFAT card shows it, E:\videos on the same card does not, and an
            // empty Format shows nothing.
            if (SelectedDrive is { IsFat32: false } d
                && d.Format is { Length: > 0 }
                && d.RootPath == TargetPath)
                return $"このドライブは {d.Format} です。本体が読めるのは FAT32 の microSD です。";
            return "";
        }
    }

    public bool HasTargetNote => TargetNote.Length > 0;

    /// <summary>カードを挿し直したときなど、ドライブの一覧を取り直す。</summary>
    public void RefreshDrives()
    {
        // Every drive object is replaced by Clear, so only the root path can identify the same
        // card afterwards.
        var previous = SelectedDrive?.RootPath;
        Drives.Clear();
        foreach (var drive in RemovableDrives.List())
            Drives.Add(drive);

        // 一度外して入れ直したカードは別のオブジェクトになっている。
        // RootPath で同じカードかどうかを見る。
        _selectedDrive = null;
        // The field is cleared and raised directly, not through SelectedDrive, so TargetPath stays
        // as it is.
        Raise(nameof(SelectedDrive));
        // If the same root comes back, it is reselected. If it is gone and the target was exactly
        // that root, the target is cleared. If there is no target and exactly one drive, that
        // drive is picked. A target in a subfolder of a removed card is kept.
        var again = Drives.FirstOrDefault(d => d.RootPath == previous);
        if (again is not null)
        {
            // The same card is selected again without going through the setter, so a target
            // edited to a folder on it is kept.
            _selectedDrive = again;
            Raise(nameof(SelectedDrive));
        }
        else if (previous is not null && TargetPath == previous)
            TargetPath = "";
        else if (TargetPath.Length == 0 && Drives.Count == 1)
            SelectedDrive = Drives[0];

        // Raised here because the drive count and selection feed TargetNote even when TargetPath
        // did not change.
        Raise(nameof(TargetNote));
        Raise(nameof(HasTargetNote));
    }

    public bool HasFiles => Files.Count > 0;
    public bool NoFiles => Files.Count == 0;

    public bool Busy
    {
        get => _busy;
        private set
        {
            if (Set(ref _busy, value))
                Raise(nameof(Idle));
        }
    }

    public bool Idle => !Busy;

    public string CopyStatus
    {
        get => _copyStatus;
        private set => Set(ref _copyStatus, value);
    }

    /// <summary>チェックのついた動画を、選んだ行き先にコピーする。</summary>
    public async Task CopyAsync()
    {
        // The checked list is taken before any await, so ticking boxes during the copy does not
        // change this run.
        var files = Files.Where(f => f.Checked).ToList();
        if (!HasTarget)
        {
            CopyStatus = "コピー先を選んでください。";
            return;
        }
        if (files.Count == 0)
        {
            CopyStatus = "コピーする動画にチェックを入れてください。";
            return;
        }

        Busy = true;
        try
        {
            var target = TargetPath;
            var total = files.Sum(f => f.Bytes);
            try
            {
                var free = new DriveInfo(target).AvailableFreeSpace;
                // A reported free space of 0 does not stop the copy. For example, 3 GB checked and
                // 2 GB free stops here, with both sizes shown.
                if (free > 0 && total > free)
                {
                    CopyStatus = $"空きが足りません（必要 {SizeEstimator.FormatBytes(total)}・空き {SizeEstimator.FormatBytes(free)}）。";
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // 空き容量が分からない場合は止めない。書けなければ下で分かる。
            }

            for (var i = 0; i < files.Count; i++)
            {
                var f = files[i];
                CopyStatus = $"コピー中 {i + 1} / {files.Count}: {f.Name}";
                var destination = Path.Combine(target, f.Name);
                // 同じ場所を選んだら何もしない。自分自身を消さないため。
                if (!string.Equals(Path.GetFullPath(destination), Path.GetFullPath(f.Path),
                        StringComparison.OrdinalIgnoreCase))
                {
                    // Files already at the destination, compared by full path ignoring case, are
                    // not copied but still count in the final total.
                    try
                    {
                        // File.Copy runs on the thread pool so the UI thread stays free; with
                        // overwrite on, a file of the same name is replaced.
                        await Task.Run(() => File.Copy(f.Path, destination, overwrite: true));
                    }
                    catch
                    {
                        // 途中で失敗すると本体が再生できないファイルが残る。消しておく。
                        try { File.Delete(destination); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                        // Because overwrite is on, the deleted destination may have been an older
                        // file of that name. Files copied earlier in the loop stay. IO and access
                        // errors reach the status below; other exceptions leave CopyAsync after
                        // Busy is reset.
                        throw;
                    }
                }
            }

            CopyStatus = $"{files.Count} 本をコピーしました。取り出す前に「安全な取り外し」をしてください。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CopyStatus = "コピーに失敗しました: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    // ------------------------------------------------------------------
    // 再生の設定（config.txt）
    // ------------------------------------------------------------------

    private DeviceConfig _config;
    /// <summary>
    /// True while one view is written from the other; Push and the ConfigText setter then skip
    /// their work, so field and text updates never feed each other in a loop.
    /// </summary>
    private bool _syncing;

    private string _configStatus;

    public string ConfigStatus
    {
        get => _configStatus;
        private set => Set(ref _configStatus, value);
    }

    private bool _textMode;

    /// <summary>項目を並べたふだんの表示と、config.txt のままの表示を切り替える。</summary>
    public bool TextMode
    {
        get => _textMode;
        set
        {
            if (Set(ref _textMode, value))
                Raise(nameof(FormMode));
        }
    }

    /// <summary>
    /// The inverse of TextMode with its own setter, so either mode can be bound two-way; TextMode's
    /// setter raises FormMode.
    /// </summary>
    public bool FormMode
    {
        get => !_textMode;
        set => TextMode = !value;
    }

    private string _configText;

    /// <summary>config.txt の中身そのまま。編集すると項目の表示にも反映する。</summary>
    public string ConfigText
    {
        get => _configText;
        set
        {
            // Typed text is parsed into a fresh DeviceConfig and the fields are refilled; with
            // _syncing set, the text came from _config and is only stored.
            if (!Set(ref _configText, value ?? "") || _syncing)
                return;
            _config = DeviceConfig.Parse(_configText);
            ApplyConfigToFields();
        }
    }

    private decimal? _fps;
    private decimal? _brightness;
    private decimal? _sleep;
    private decimal? _offsetX;
    private decimal? _offsetY;
    private int _loopIndex;
    private bool _shuffle;
    private bool _battery;
    private bool _stats;
    private bool _flip;
    private bool _invert;
    private bool _swapRb;
    private bool _edgeTest;

    public decimal? Fps
    {
        get => _fps;
        // Each field pushes only its own key, and only when its value changed; the number is what
        // gets written when the field is cleared.
        set { if (Set(ref _fps, value)) Push("fps", value, 24); }
    }

    public decimal? Brightness
    {
        get => _brightness;
        set { if (Set(ref _brightness, value)) Push("brightness", value, 2); }
    }

    /// <summary>0 は 1 本を繰り返す（one）、1 は全部を繰り返す（all）。</summary>
    public int LoopIndex
    {
        get => _loopIndex;
        // Any index other than 1 writes one; reading back maps only a case-insensitive all to 1.
        set { if (Set(ref _loopIndex, value)) Push("loop", value == 1 ? "all" : "one"); }
    }

    public bool Shuffle
    {
        get => _shuffle;
        set { if (Set(ref _shuffle, value)) Push("shuffle", value); }
    }

    public decimal? Sleep
    {
        get => _sleep;
        set { if (Set(ref _sleep, value)) Push("sleep", value, 0); }
    }

    public bool Battery
    {
        get => _battery;
        set { if (Set(ref _battery, value)) Push("battery", value); }
    }

    public bool Stats
    {
        get => _stats;
        set { if (Set(ref _stats, value)) Push("stats", value); }
    }

    public bool Flip
    {
        get => _flip;
        set { if (Set(ref _flip, value)) Push("flip", value); }
    }

    public bool Invert
    {
        get => _invert;
        set { if (Set(ref _invert, value)) Push("invert", value); }
    }

    public bool SwapRb
    {
        get => _swapRb;
        set { if (Set(ref _swapRb, value)) Push("swap_rb", value); }
    }

    public decimal? OffsetX
    {
        get => _offsetX;
        set { if (Set(ref _offsetX, value)) Push("offset_x", value, 2); }
    }

    public decimal? OffsetY
    {
        get => _offsetY;
        set { if (Set(ref _offsetY, value)) Push("offset_y", value, 1); }
    }

    public bool EdgeTest
    {
        get => _edgeTest;
        set { if (Set(ref _edgeTest, value)) Push("edge_test", value); }
    }

    // 変えたキーだけを設定に書き込み、テキスト表示を作り直す。

    private void Push(string key, string value)
    {
        // Skipped while ApplyConfigToFields fills the fields, so reading a config never writes it
        // back or rebuilds its text.
        if (_syncing)
            return;
        _config.Set(key, value);
        _syncing = true;
        // _syncing is on so the ConfigText setter stores the rebuilt text without parsing it
        // again.
        try { ConfigText = _config.ToString(); }
        finally { _syncing = false; }
    }

    private void Push(string key, bool value) => Push(key, value ? "1" : "0");

    /// <summary>
    /// Null uses the fallback and fractions are cut toward zero: a null brightness writes 2, and an
    /// fps of 24.9 writes 24.
    /// </summary>
    private void Push(string key, decimal? value, int fallback)
        => Push(key, ((int)(value ?? fallback)).ToString());

    private string ConfigPath => Path.Combine(TargetPath, DeviceConfig.FileName);

    /// <summary>自分で決めた既定値が保存されているか。</summary>
    public bool HasUserDefault => File.Exists(_defaultConfigPath);

    /// <summary>
    /// Replaces _config, stores its text without parsing, then fills the fields without pushing
    /// anything back.
    /// </summary>
    private void Show(DeviceConfig config)
    {
        _config = config;
        _syncing = true;
        try { ConfigText = config.ToString(); }
        finally { _syncing = false; }
        ApplyConfigToFields();
    }

    /// <summary>microSD の config.txt を読む。無ければ既定値にする。</summary>
    public void LoadConfig()
    {
        try
        {
            // A config.txt on the card wins. Without one, or after a read error, the status says
            // why and the default from _defaultConfigPath is shown instead.
            if (HasTarget && File.Exists(ConfigPath))
            {
                Show(DeviceConfig.Load(ConfigPath));
                ConfigStatus = "microSD の config.txt を読み込みました。";
                return;
            }

            ConfigStatus = HasTarget
                ? "config.txt がまだ無いので、既定値を表示しています。保存すると作られます。"
                : "既定値を表示しています。コピー先を選ぶと、そこの config.txt を読み込みます。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ConfigStatus = "config.txt を読めませんでした: " + ex.Message;
        }

        // Also reached after a read error, so the editor is not left showing the previous card's
        // config.
        Show(DeviceConfig.LoadDefault(_defaultConfigPath));
    }

    /// <summary>既定値（自分で決めたもの。無ければ最初の状態）を読み込む。</summary>
    public void ResetConfig()
    {
        Show(DeviceConfig.LoadDefault(_defaultConfigPath));
        ConfigStatus = (HasUserDefault ? "自分で決めた既定値" : "最初の既定値") + "を読み込みました（まだ microSD には保存していません）。";
    }

    /// <summary>今の内容を既定値として保存する。</summary>
    public void SaveAsDefault()
    {
        try
        {
            _config.Save(_defaultConfigPath);
            // HasUserDefault checks the file on each read and has no setter, so it is raised after
            // the file is written or deleted.
            Raise(nameof(HasUserDefault));
            ConfigStatus = "今の内容を既定値にしました。config.txt が無い microSD や「既定値を読み込む」で使います。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ConfigStatus = "既定値を保存できませんでした: " + ex.Message;
        }
    }

    /// <summary>自分で決めた既定値を取り消して、最初の状態に戻す。</summary>
    public void RestoreFactoryDefault()
    {
        try
        {
            if (File.Exists(_defaultConfigPath))
                File.Delete(_defaultConfigPath);
            Raise(nameof(HasUserDefault));
            ConfigStatus = "既定値を最初の状態に戻しました（今の編集内容は変えていません）。";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ConfigStatus = "既定値を戻せませんでした: " + ex.Message;
        }
    }

    /// <summary>
    /// Copies every key from _config into the fields with _syncing on, so no setter pushes back.
    /// Fps is held to 1 to 60, brightness to 0 to 4 and sleep to at least 0, while offsets are not
    /// limited; fps=90 shows 60. Flags are on for any nonzero value, and battery alone has a
    /// fallback of 1.
    /// </summary>
    private void ApplyConfigToFields()
    {
        var c = _config;
        _syncing = true;
        try
        {
            Fps = Math.Clamp(c.GetInt("fps", 24), 1, 60);
            Brightness = Math.Clamp(c.GetInt("brightness", 2), 0, 4);
            LoopIndex = string.Equals(c.Get("loop"), "all", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            Shuffle = c.GetInt("shuffle", 0) != 0;
            Sleep = Math.Max(0, c.GetInt("sleep", 0));
            Battery = c.GetInt("battery", 1) != 0;
            Stats = c.GetInt("stats", 0) != 0;
            Flip = c.GetInt("flip", 0) != 0;
            Invert = c.GetInt("invert", 0) != 0;
            SwapRb = c.GetInt("swap_rb", 0) != 0;
            OffsetX = c.GetInt("offset_x", 2);
            OffsetY = c.GetInt("offset_y", 1);
            EdgeTest = c.GetInt("edge_test", 0) != 0;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>microSD の config.txt を書く。</summary>
    public void SaveConfig()
    {
        if (!HasTarget)
        {
            ConfigStatus = "保存先（microSD）を選んでください。";
            return;
        }
        try
        {
            // _config holds both field and text edits, because each kind of edit updates it.
            _config.Save(ConfigPath);
            ConfigStatus = $"保存しました: {ConfigPath}（本体の電源を入れ直すと反映されます）";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ConfigStatus = "保存に失敗しました: " + ex.Message;
        }
    }
}
