/*
 * Converts start and end times typed as seconds, minutes:seconds or hours:minutes:seconds into
 * seconds, and formats seconds back for display. Normalize must run before TryParseSeconds
 * whenever input may hold full-width characters, because the pattern accepts only ASCII digits.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace VkConverter.Core;

/// <summary>
/// 開始・終了時刻の書き方（秒 / 分:秒 / 時:分:秒、小数の秒も可）
///   90 / 1:30 / 1:30.250
/// </summary>
public static partial class TimeSpec
{
    // 90 / 1:30 / 1:30.250 / 3600 / 1:00:00.500
    [GeneratedRegex(@"^(?:(?:([0-9]+):)?([0-9]{1,2}):)?([0-9]+(?:\.[0-9]+)?)$")]
    private static partial Regex Pattern();

    /// <summary>全角数字や全角「：」「．」を半角にそろえる</summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        var chars = text.Trim().ToCharArray();

        for (int i = 0; i < chars.Length; i++)
        {
            // Full-width digits are mapped by their offset from U+FF10, so U+FF13 becomes '3'.
            chars[i] = chars[i] switch
            {
                >= '\uFF10' and <= '\uFF19' => (char)(chars[i] - '\uFF10' + '0'),
                '\uFF1A' => ':',
                '\uFF0E' => '.',
                _ => chars[i],
            };
        }

        return new string(chars);
    }

    /// <summary>読める書き方か（空欄は指定なしとして可）</summary>
    public static bool IsValidOrEmpty(string text) =>
        string.IsNullOrWhiteSpace(text) || TryParseSeconds(text, out _);

    /// <summary>書かれた時刻を秒数に直す</summary>
    public static bool TryParseSeconds(string text, out double seconds)
    {
        seconds = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Hours are allowed only together with minutes, minutes take one or two digits, and
        // seconds are not capped at 59. For example, "1:75" gives 135 and "1:00:00.500" gives
        // 3600.5, while "100:00" fails.
        var match = Pattern().Match(text.Trim());

        if (!match.Success)
        {
            return false;
        }

        double hours = match.Groups[1].Success ? double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        double minutes = match.Groups[2].Success ? double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
        double secs = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);

        seconds = hours * 3600 + minutes * 60 + secs;
        return true;
    }

    /// <summary>表示は 3:05 / 1:02:05 の書き方にそろえる</summary>
    public static string Format(double seconds)
    {
        // Negative input shows as 0:00, fractions of a second are cut off, and hours do not wrap
        // at a day: 185.9 gives 3:05 and 90000 gives 25:00:00.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));

        if (t.TotalHours >= 1)
        {
            return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
        }

        return $"{t.Minutes}:{t.Seconds:00}";
    }
}
