/*
 * Orders version strings by their digit runs, compared as numbers one position at a time.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace DORVOTRO.Software.Launcher.Services;

public static partial class VersionComparer
{
    public static int Compare(string left, string right)
    {
        // Non-digits only split the runs, and a run too long for a long counts as 0.
        var l = Numbers().Matches(left ?? "").Select(x => long.TryParse(x.Value, out var n) ? n : 0).ToArray();
        var r = Numbers().Matches(right ?? "").Select(x => long.TryParse(x.Value, out var n) ? n : 0).ToArray();

        var max = Math.Max(l.Length, r.Length);
        for (var i = 0; i < max; i++)
        {
            // A missing part counts as 0, so "1.10" vs "1.9" is positive because 10 > 9.
            var a = i < l.Length ? l[i] : 0;
            var b = i < r.Length ? r[i] : 0;
            var cmp = a.CompareTo(b);
            if (cmp != 0) return cmp;
        }

        // Reached only when all parts match, e.g. "1.0" vs "1".
        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex("\\d+")]
    private static partial Regex Numbers();
}
