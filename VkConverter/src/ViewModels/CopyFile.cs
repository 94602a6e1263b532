/*
 * Represents one converted video in the copy list, reading its name and size once when created and
 * starting checked.
 */
using System.IO;
using VkConverter.Core;

namespace VkConverter.ViewModels;

/// <summary>microSD にコピーする変換済み動画 1 本。</summary>
public sealed class CopyFile : ObservableObject
{
    private bool _checked;

    public CopyFile(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
        // FileInfo.Length throws when the file does not exist, so a missing path fails the
        // constructor; the size is never read again.
        Bytes = new FileInfo(path).Length;
        _checked = true;
    }

    public string Path { get; }
    public string Name { get; }
    public long Bytes { get; }

    /// <summary>一覧表示用（名前とサイズ）。</summary>
    public string Label => $"{Name}（{SizeEstimator.FormatBytes(Bytes)}）";

    /// <summary>持って行くかどうか。</summary>
    public bool Checked
    {
        get => _checked;
        set => Set(ref _checked, value);
    }
}
