using System.Text.RegularExpressions;
using Belbetec.Installer.Service;

namespace Belbetec.Installer;

/// <summary>
/// welches Belbetec-Projekt ein Installer ist —
/// aus <b>dem Namen der Datei</b>.
/// </summary>
public static partial class Preselection
{
    /// <summary>das Belbetec-Projekt aus <paramref name="path"/>s Dateinamen, oder <c>null</c>.</summary>
    public static string? FromFileName(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Keeps only the last path segment and accepts both separators, so Windows and Unix style
        // paths give the same file name.
        var name = path[(path.LastIndexOfAny(['/', '\\']) + 1)..];
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^".exe".Length];

        // The pattern is lowercase only, so the name is lowered first and mixed-case downloads
        // still match.
        var m = Pattern().Match(name.ToLowerInvariant());
        if (!m.Success) return null;
        var project = m.Groups["p"].Value;
        // A captured name that starts like "v1" is a version tag rather than a project, and
        // anything the update service does not know is rejected too.
        return !VersionStart().IsMatch(project) && UpdateService.IsValidProject(project) ? project : null;
    }

    /// <summary>
    /// Wo ein Installer "was auswählen" können soll: in dieser Reihenfolge — der eigene Dateiname
    /// vor dem, was andere mitgegeben haben, vor gar nichts.
    /// </summary>
    public static string? Resolve(string? path, string? handedOver)
        => FromFileName(path) is { } project         ? project :
           handedOver is not null && UpdateService.IsValidProject(handedOver) ? handedOver :
           null;

    // "belbetec-installer-werkstatt-windows.exe" / "belbetec-installer-werkstatt-windows (2).exe"
    [GeneratedRegex(@"^belbetec-installer[-_ ](?<p>[a-z0-9][a-z0-9-]*?)(-(windows|linux|macos)(-[a-z0-9]+)?)?( ?\(\d+\))?$")]
    private static partial Regex Pattern();

    /// <summary>
    /// Matches only at the start, so a project such as "dev1" is not mistaken for a version.
    /// </summary>
    [GeneratedRegex(@"^v\d")] // "v1-1" → eine Versionsnummer, kein Projekt
    private static partial Regex VersionStart();
}
