/*
 * Runs an external program and gathers its exit code, raw stdout bytes and UTF-8 stderr text into
 * one ProcessResult. Stdout is handled in one of two modes. Without a callback it is copied as raw
 * bytes. With a callback it is decoded line by line and handed over, which leaves StdOut empty.
 * Cancellation kills the whole process tree before rethrowing.
 */
using System.Diagnostics;
using System.Text;

namespace VkConverter.Core;

/// <summary>終了コード・標準出力/標準エラー（UTF-8で復元）を1回の実行にまとめた結果。</summary>
public sealed record ProcessResult(int ExitCode, byte[] StdOut, string StdErr)
{
    public string StdOutText => Encoding.UTF8.GetString(StdOut);
}

public static class ProcessRunner
{
    /// <summary>
    /// パイプが詰まって止まらないよう、標準入力はすぐに閉じ、
    /// 標準出力と標準エラーを並行して読む。
    /// </summary>
    public static async Task<ProcessResult> RunAsync(
        string exe,
        IEnumerable<string> args,
        CancellationToken ct = default,
        Action<string>? onStdOutLine = null)
    {
        var startInfo = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Decoding is set only for line mode. Raw mode copies the base stream's bytes untouched.
        if (onStdOutLine != null)
        {
            startInfo.StandardOutputEncoding = Encoding.UTF8;
        }
        foreach (var argument in args)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        // Closing stdin at once means a program that reads input sees end-of-input instead of
        // waiting forever.
        process.StandardInput.Close();

        var stdout = new MemoryStream();
        // In line mode nothing is written to this MemoryStream, so the result's StdOut is an empty
        // array.
        var outTask = onStdOutLine is null
            ? process.StandardOutput.BaseStream.CopyToAsync(stdout)
            : Task.Run(async () =>
            {
                string? line;
                while ((line = await process.StandardOutput.ReadLineAsync()) != null)
                {
                    onStdOutLine(line);
                }
            });
        var errTask = process.StandardError.ReadToEndAsync();

        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Kill throws InvalidOperationException if the process has already exited, and that is
            // ignored. The uncancelled wait ensures the process is gone before the cancellation is
            // rethrown.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }

        // This wait ensures all remaining stdout is copied or delivered to the callback before the
        // result is built.
        await outTask;
        return new ProcessResult(process.ExitCode, stdout.ToArray(), await errTask);
    }
}
