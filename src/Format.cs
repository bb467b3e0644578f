using System.Reflection;

namespace GalviTo;

public static class Format
{
    /// <summary>This client's own version, read from the assembly metadata.</summary>
    public static string AppVersion { get; } = ReadAppVersion();

    private static string ReadAppVersion()
    {
        var v = typeof(Format).Assembly.GetName().Version;
        return v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>Displayed as three 3-digit groups.</summary>
    public static string PointId(uint id) =>
        $"{id / 1_000_000:000} {(id / 1_000) % 1_000:000} {id % 1_000:000}";

    /// <summary>True when version <paramref name="version"/> is at least <paramref name="minimum"/>
    /// (dotted numbers, compared numerically and part by part).</summary>
    public static bool VersionAtLeast(string version, string minimum)
    {
        var a = ParseVersion(version);
        var b = ParseVersion(minimum);
        // An unparsable version on either side gives false, so a malformed version never counts as
        // new enough.
        if (a is null || b is null) return false;
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            // A missing part counts as zero, so "1.2" is at least "1.2.0".
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            // The first differing part decides, numerically: "1.10" beats "1.9".
            if (x != y) return x > y;
        }
        return true;
    }

    internal static int[]? ParseVersion(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // An empty part ("1..2", "1.") or a negative part fails, so the whole text is rejected.
        var parts = text.Trim().Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out numbers[i]) || numbers[i] < 0) return null;
        return numbers;
    }

    /// <summary>Parses a 9-digit point ID, tolerating the displayed spaces.</summary>
    public static bool TryParsePointId(string text, out uint id)
    {
        // Every non-digit is dropped, so "123-456-789" parses too. The range check rejects a
        // leading zero: "012 345 678" gives 12345678.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        if (!uint.TryParse(digits, out id)) return false;
        return id is >= 100_000_000 and <= 999_999_999;
    }

    public static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { WriteIndented = false };

    /// <summary>
    /// Shown in this machine's local time zone.
    /// </summary>
    public static string Time(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
}
