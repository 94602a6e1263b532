/*
 * Lists mounted volumes that look like removable media, such as a phone's microSD card, as
 * RemovableDrive records holding label, file system and free space. On Windows it asks DriveInfo
 * for drives that are removable and ready. On other systems it lists folders under the usual
 * automount locations and includes every mounted folder found there, without a removable check.
 * Drives that cannot be read are skipped, and DisplayName builds the text shown for each entry.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace VkConverter.Core;

public sealed record RemovableDrive(
    string RootPath,
    string Label,
    string Format,
    long FreeBytes)
{
    /// <summary>
    /// Besides any format containing FAT32, the exact names msdos and vfat also match, so volumes
    /// reported under those names count without any check of the FAT variant.
    /// </summary>
    public bool IsFat32 =>
        Format.Contains("FAT32", StringComparison.OrdinalIgnoreCase)
        || Format.Equals("msdos", StringComparison.OrdinalIgnoreCase)
        || Format.Equals("vfat", StringComparison.OrdinalIgnoreCase);

    public string DisplayName
    {
        get
        {
            // With a label, the root path follows in full-width brackets; with no label, the path
            // stands alone. The format part is dropped when empty, and the free-space part when
            // zero.
            var head = string.IsNullOrEmpty(Label) ? RootPath : $"{Label}（{RootPath}）";
            var parts = new List<string>();

            if (Format.Length > 0)
            {
                parts.Add(Format);
            }

            if (FreeBytes > 0)
            {
                parts.Add("空き " + SizeEstimator.FormatBytes(FreeBytes));
            }

            return parts.Count == 0 ? head : $"{head}  {string.Join("・", parts)}";
        }
    }

    public override string ToString() => DisplayName;
}

/// <summary>
/// スマホの microSD は pc に「リムーバブルディスク」として見える。
/// </summary>
public static class RemovableDrives
{
    [SuppressMessage("Interoperability", "CA1416", Justification = "Windows ではドライブの列挙に DriveInfo を使う")]
    public static List<RemovableDrive> List()
    {
        var result = new List<RemovableDrive>();

        if (OperatingSystem.IsWindows())
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // Reading IsReady or the volume properties can throw for a drive that
                    // disappears or is locked, and the catches below skip such a drive silently.
                    if (drive.DriveType != DriveType.Removable || !drive.IsReady)
                    {
                        continue;
                    }

                    result.Add(new RemovableDrive(
                        drive.RootDirectory.FullName,
                        drive.VolumeLabel,
                        drive.DriveFormat,
                        drive.AvailableFreeSpace));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return result;
        }

        // Linux と mac は自動でマウントされた先を探す
        // /media の中のユーザー名のフォルダ（別に見る場所）は除く
        var user = Environment.UserName;
        // /media is searched as well, but its per-user folder is skipped below because
        // /media/{user} is already scanned as its own root.
        var roots = OperatingSystem.IsMacOS()
            ? new[] { "/Volumes" }
            : new[] { $"/media/{user}", $"/run/media/{user}", "/media" };

        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (var path in Directory.GetDirectories(root))
            {
                try
                {
                    var info = new DirectoryInfo(path);

                    // Links and dot-named folders are skipped, so only real, visible mount folders
                    // are listed.
                    if (info.LinkTarget != null)
                    {
                        continue;
                    }

                    if (info.Name.StartsWith('.'))
                    {
                        continue;
                    }

                    if (!OperatingSystem.IsMacOS() && root == "/media" && info.Name == user)
                    {
                        continue;
                    }

                    var format = "";
                    long free = 0;

                    // Format and free space are read on a best-effort basis. On failure they stay
                    // empty and 0, so IsFat32 is false and DisplayName leaves them out.
                    try
                    {
                        var drive = new DriveInfo(path);
                        format = drive.DriveFormat;
                        free = drive.AvailableFreeSpace;
                    }
                    catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
                    {
                    }

                    result.Add(new RemovableDrive(path, info.Name, format, free));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        return result;
    }
}
