/*
 * Finds the ffmpeg and ffprobe executables and returns them together, or null if either is
 * missing. Each tool is searched separately through the PATH entries, then the app directory and
 * its ffmpeg and ffmpeg/bin subfolders, then fixed Unix folders. Because the searches are
 * independent, the two tools may come from different directories.
 */
namespace VkConverter.Core;

/// <summary>
/// ffmpeg / ffprobe の実行ファイルの場所。変換と取り出しで同じものを使う。
/// リリースでは本体と同じフォルダの ffmpeg/ に同梱する。
/// </summary>
public sealed record FfmpegTools(string Ffmpeg, string Ffprobe)
{
    /// <summary>見つかれば場所を、なければ null。</summary>
    public static FfmpegTools? Locate(string? appDirectory = null)
    {
        appDirectory ??= AppContext.BaseDirectory;
        var ffmpeg = Find("ffmpeg", appDirectory);
        var ffprobe = Find("ffprobe", appDirectory);
        return ffmpeg is null || ffprobe is null ? null : new FfmpegTools(ffmpeg, ffprobe);
    }

    private static string? Find(string name, string appDirectory)
    {
        // Only Windows needs the .exe suffix for File.Exists to match.
        var fileName = OperatingSystem.IsWindows() ? name + ".exe" : name;
        var candidates = new List<string>();
        candidates.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        candidates.Add(appDirectory);
        candidates.Add(Path.Combine(appDirectory, "ffmpeg"));
        candidates.Add(Path.Combine(appDirectory, "ffmpeg", "bin"));
        if (!OperatingSystem.IsWindows())
        {
            candidates.Add("/opt/homebrew/bin");
            candidates.Add("/usr/local/bin");
            candidates.Add("/usr/bin");
        }
        foreach (var directory in candidates)
        {
            try
            {
                // PATH entries may carry surrounding quotes, which are removed before combining.
                // The first existing file is returned as a full path.
                var path = Path.Combine(directory.Trim('"'), fileName);
                if (File.Exists(path))
                {
                    return Path.GetFullPath(path);
                }
            }
            catch (ArgumentException)
            {
                // 変な文字が入った候補は読み飛ばす
            }
        }
        return null;
    }
}
