/*
 * Keeps config.txt as a list of raw lines plus the newline style it arrived with, so a round trip
 * preserves comments, order and unknown keys. Text comes from Load, from the embedded template, or
 * from LoadDefault, which prefers a user-saved copy. Parse strips a leading BOM. Get and Set both
 * find their line through FindLine. Save writes the lines back out as UTF-8 without a BOM.
 */
namespace VkConverter.Core;

/// <summary>
/// 本体設定ファイル config.txt を "キー=値" のまま読み書きする。
/// 自分の辞書を作らず、本体が理解する行を、読んだ通りに書く。
/// </summary>
public sealed class DeviceConfig
{
    public const string FileName = "config.txt";

    private readonly List<string> _lines;
    private readonly string _newline;

    private DeviceConfig(string text)
    {
        // If any CRLF appears, every line is written back with CRLF. A file with mixed endings
        // therefore comes out uniform.
        _newline = text.Contains("\r\n") ? "\r\n" : "\n";
        _lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // For example, "a=1\nb=2\n" becomes ["a=1", "b=2"], and ToString adds the final newline
        // back. Empty text ends up as an empty list, which writes out as a single newline.
        if (_lines.Count > 0 && _lines[^1].Length == 0)
        {
            _lines.RemoveAt(_lines.Count - 1); // 末尾の空行１つは区切りの印であって、本文ではない
        }
    }

    public static DeviceConfig Parse(string text) => new(text.TrimStart('\uFEFF'));

    public static DeviceConfig FromTemplate()
    {
        // If the resource is missing, the stream is null and the StreamReader constructor throws.
        using var stream = typeof(DeviceConfig).Assembly
            .GetManifestResourceStream("config.template.txt")!;
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return Parse(reader.ReadToEnd());
    }

    public static string UserDefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VK01Converter", "default-config.txt");

    /// <summary>ふだんの出発点。利用者が保存した雛形があれば優先する。</summary>
    public static DeviceConfig LoadDefault(string? userDefaultPath = null)
    {
        userDefaultPath ??= UserDefaultPath;
        // Only I/O and permission errors fall back to the template. Any other exception propagates
        // to the caller.
        try
        {
            if (System.IO.File.Exists(userDefaultPath))
            {
                return Load(userDefaultPath);
            }
        }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
        {
        }
        return FromTemplate();
    }

    public static DeviceConfig Load(string path)
        => Parse(System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8));

    public void Save(string path)
    {
        var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            System.IO.Directory.CreateDirectory(directory);
        }
        // 本体はBOMを読まない（BOM付きだと画面に何も出なくなる）ので、BOMは付けない
        System.IO.File.WriteAllText(path, ToString(),
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
    }

    public override string ToString() => string.Join(_newline, _lines) + _newline;

    /// <summary>値を、取り出した直後と同じ文字列で返す。なければ null。</summary>
    public string? Get(string key)
    {
        var index = FindLine(key);
        if (index < 0)
        {
            return null;
        }
        var line = _lines[index];
        // FindLine only returns lines that contain '=', so start is at least 1. The value is
        // everything after the first '=', trimmed, so "fps = 24 " gives "24".
        var start = line.IndexOf('=') + 1;
        return line[start..].Trim();
    }

    public int GetInt(string key, int fallback)
        => int.TryParse(Get(key), out var value) ? value : fallback;

    /// <summary>値を書き換える。なければ末尾に足す。残りの行・改行には触れない。</summary>
    public void Set(string key, string value)
    {
        var index = FindLine(key);
        if (index >= 0)
        {
            // The whole line is rewritten as key=value, so the original spacing and key casing are
            // replaced.
            _lines[index] = $"{key}={value}";
        }
        else
        {
            _lines.Add($"{key}={value}");
        }
    }

    public void Set(string key, int value) => Set(key, value.ToString());

    /// <summary>
    /// Booleans are stored as 1 and 0.
    /// </summary>
    public void Set(string key, bool value) => Set(key, value ? "1" : "0");

    /// <summary>"キー=値" の形だけを探す。コメントや空行は対象にしない。</summary>
    private int FindLine(string key)
    {
        for (var index = 0; index < _lines.Count; index++)
        {
            // Lines that start with '#' after leading spaces are skipped. Keys match
            // case-insensitively after trimming. Requiring equals > 0 excludes lines that begin
            // with '='. The first match wins, so a duplicate key is only ever read or updated at
            // its first occurrence.
            var trimmed = _lines[index].TrimStart();
            if (trimmed.StartsWith('#'))
            {
                continue;
            }
            var equals = trimmed.IndexOf('=');
            if (equals > 0 && trimmed[..equals].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }
}
