/*
 * Keeps ConvertSettings between runs as JSON, by default in settings.json beside the user's
 * default device config. Load gives fresh defaults on IO, access or JSON errors. Save drops IO and
 * access errors, so a failed write never reaches the caller.
 */
using System.Text.Json;

namespace VkConverter.Core;

/// <summary>変換の設定を、次に起動したときのために JSON で残す。</summary>
public static class AppSettingsStore
{
    private static string DefaultPath => Path.Combine(
        Path.GetDirectoryName(DeviceConfig.UserDefaultPath)!, "settings.json");

    /// <summary>無い・読めない・壊れているときは既定値。</summary>
    public static ConvertSettings Load(string? path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // defaults.
            return JsonSerializer.Deserialize<ConvertSettings>(File.ReadAllText(path ?? DefaultPath))
                   ?? new ConvertSettings();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ConvertSettings();
        }
    }

    /// <summary>保存できなくても、閉じる・変換するのは止めない。</summary>
    public static void Save(ConvertSettings settings, string? path)
    {
        path ??= DefaultPath;
        try
        {
            // GetFullPath first, so a bare file name still yields a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
