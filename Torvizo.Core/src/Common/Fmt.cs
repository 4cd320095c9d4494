using System.Globalization;

namespace Torvizo.Core.Common;

public static class Fmt
{
    private static readonly CultureInfo It = CultureInfo.GetCultureInfo("it-IT");
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

    /// <summary>1536 → "1,5 KB".</summary>
    public static string Bytes(long bytes)
    {
        double v = bytes;
        var u = 0;
        // Stops at PB, so larger values stay in PB.
        while (Math.Abs(v) >= 1024 && u < Units.Length - 1) { v /= 1024; u++; }
        // Below 1024 the value is printed as whole bytes. Italian culture gives a decimal comma:
        // 1536 → "1,5 KB".
        return u == 0 ? $"{bytes} B" : v.ToString(v >= 100 ? "0" : v >= 10 ? "0.#" : "0.##", It) + " " + Units[u];
    }

    /// <summary>"2 h 05 min", "3 min 07 s", "12 s".</summary>
    public static string Duration(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Total hours can exceed 24, for example "26 h 05 min".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes:00} min";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} min {t.Seconds:00} s";
        return $"{t.Seconds} s";
    }

    public static string SafeFileName(string name)
    {
        var chars = (name ?? "").Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray();
        var s = new string(chars).Trim().TrimEnd('.', ' ');
        return s.Length == 0 ? "Backup" : s;
    }
}
