using System.Reflection;
using System.Text.RegularExpressions;

namespace Belbetec.Installer;

/// <summary>
/// Versionen des Installers vergleichen und herausfinden, welche überhaupt läuft:
/// aus der InformationalVersion der Assembly, nicht aus der Datei-Version.
/// </summary>
public static partial class Versions
{
    /// <summary>diese Version des Installers, aus dem Build-Stempel.</summary>
    public static string Current { get; } = ReadCurrent();

    private static string ReadCurrent()
    {
        var v = typeof(Versions).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Without a stamp the version counts as "0.0.0", older than any real release.
        if (string.IsNullOrEmpty(v)) return "0.0.0";
        var plus = v.IndexOf('+');
        // "2.2.1+abc" becomes "2.2.1", so build metadata never affects comparison.
        return plus < 0 ? v : v[..plus]; // ohne Git-Stempel
    }

    /// <summary>&lt;0 wenn <paramref name="a"/> älter, 0 wenn gleich, &gt;0 wenn neuer. Versionen sind Git-Tags: "2.2.1" &gt; "2.2.1-3" &gt; "2.2.1-2".</summary>
    public static int Compare(string a, string b)
    {
        if (a == b) return 0;
        if (a is null) return -1;
        if (b is null) return 1;
        SplitPre(a, out var am, out var ap);
        SplitPre(b, out var bm, out var bp);
        var c = CompareParts(am, bm);
        if (c != 0) return c;
        // The main parts are equal here, so only the pre-release part decides; "2.2.1" beats
        // "2.2.1-3".
        return ap == null && bp == null ? 0
            : ap == null ? 1                  // ohne Vorabpart → die Version selbst, neuer als jede Vorabversion
            : bp == null ? -1
            : CompareParts(ap, bp);
    }

    private static void SplitPre(string v, out string main, out string? pre)
    {
        // Build metadata after '+' is dropped before the pre-release split.
        v = v.Split('+')[0];
        var i = v.IndexOfAny(['-', '~']);
        main = i < 0 ? v : v[..i];
        pre = i < 0 ? null : v[(i + 1)..];
    }

    private static int CompareParts(string a, string b)
    {
        var pa = a.Split('.', '_', '~');
        var pb = b.Split('.', '_', '~');
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            // Missing parts count as "0", so "2.2" equals "2.2.0".
            var x = i < pa.Length ? pa[i] : "0";
            var y = i < pb.Length ? pb[i] : "0";
            int c;
            // Numeric parts compare as numbers when both parse, otherwise ordinally, so mixed
            // parts fall back to character order.
            if (long.TryParse(x, out var xn) && long.TryParse(y, out var yn)) c = xn.CompareTo(yn); // "9" vor "10"
            else c = string.CompareOrdinal(x, y);                                                    // "2r" < "2rc1"
            if (c != 0) return Math.Sign(c);
        }
        return 0;
    }

    /// <summary>die erste Versionsnummer in <paramref name="text"/>, oder <c>null</c>.</summary>
    public static string? FindInText(string text)
    {
        var m = VersionInText().Match(text);
        return m.Success ? m.Value : null;
    }

    /// <summary>
    /// At least two dotted numbers are needed, so "2.2.1-3" matches but a lone "2" does not.
    /// </summary>
    [GeneratedRegex(@"\d+(\.\d+)+([-~][0-9A-Za-z.]+)?")]
    private static partial Regex VersionInText();
}
