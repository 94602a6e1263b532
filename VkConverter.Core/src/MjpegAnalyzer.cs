/*
 * Scans a written MJPEG file byte by byte, counting each JPEG delimited by FF D8 and FF D9 markers
 * and measuring its size. The totals are returned as MjpegStats, which derives the average frame
 * size and checks the counts against the 64KB frame limit and the near-empty file threshold.
 */
namespace VkConverter.Core;

/// <summary>MJPEG の中身を、書いたファイルから確かめる</summary>
public sealed record MjpegStats(
    long FileBytes,
    int Frames,
    int MaxFrameBytes,
    int OversizeFrames)
{
    /// <summary>映像 1 枚の上限（VK の目安 64KB）</summary>
    public const int FrameLimitBytes = 64 * 1024;

    /// <summary>これ以下なら空に近い失敗ファイル</summary>
    public const int MinFileBytes = 1024;

    /// <summary>
    /// Divides the whole file size, including bytes between frames, by the frame count: 3,000,000
    /// bytes over 60 frames gives 50,000, and zero frames gives 0.
    /// </summary>
    public int AverageFrameBytes => Frames == 0 ? 0 : (int)(FileBytes / Frames);

    public bool HasOversizeFrames => OversizeFrames > 0;

    public bool TooSmall => FileBytes <= MinFileBytes;
}

/// <summary>
/// MJPEG は映像 1 枚ごとに JPEG（FF D8 ... FF D9）が並んでいる。
/// ffmpeg の出力ログが嘘をついても、ファイルを開けばここでわかる。
/// </summary>
public static class MjpegAnalyzer
{
    public static MjpegStats Analyze(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);

        return Analyze(stream);
    }

    public static MjpegStats Analyze(Stream stream)
    {
        var buffer = new byte[64 * 1024];
        long total = 0;

        // prevWasFf carries over between reads, so a marker split across two buffers is still
        // detected.
        bool prevWasFf = false;
        long frameStart = -1; // 映像 1 枚の始まり

        int frames = 0;
        int maxBytes = 0;
        int oversize = 0;

        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < read; i++)
            {
                byte b = buffer[i];

                if (prevWasFf)
                {
                    if (frameStart < 0 && b == 0xD8)
                    {
                        frameStart = total - 1;
                    }
                    else if (frameStart >= 0 && b == 0xD9)
                    {
                        // total is the offset of the current D9, so the size runs from the FF of
                        // FF D8 through this byte: markers at offsets 0–1 and 98–99 give 99 + 1 -
                        // 0 = 100 bytes. A frame of exactly 64KB counts as oversize, and a last
                        // frame with no end marker is not counted.
                        int size = (int)Math.Min(int.MaxValue, total + 1 - frameStart);
                        frames++;

                        if (size > maxBytes)
                        {
                            maxBytes = size;
                        }

                        if (size >= MjpegStats.FrameLimitBytes)
                        {
                            oversize++;
                        }

                        frameStart = -1;
                    }
                }

                prevWasFf = b == 0xFF;
                total++;
            }
        }

        return new MjpegStats(total, frames, maxBytes, oversize);
    }
}
