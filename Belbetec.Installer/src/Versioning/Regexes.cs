using System.Text.RegularExpressions;

namespace Belbetec.Installer.Versioning;

/// <summary>Source-generated, culture-agnostic expressions.</summary>
public static partial class Regexes
{
    /// <summary>Product stem for side-by-side installers: <c>belbetec-installer-clerk</c>.</summary>
    [GeneratedRegex(@"^belbetec-installer[-_ ](?<p>[a-z0-9][a-z0-9-]*?)(-(windows|linux|macos)(-[a-z0-9]+)?)?( ?\(\d+\))?$")]
    public static partial Regex Product();

    /// <summary>Dotted version, with an optional suffix, embedded in a name.</summary>
    [GeneratedRegex(@"\d+(\.\d+)+([-~][0-9A-Za-z.]+)?")]
    public static partial Regex EmbeddedVersion();

    /// <summary>A release directory name, version at its start.</summary>
    [GeneratedRegex(@"^v\d")]
    private static partial Regex ReleaseVersion();

    /// <summary>A product identifier: lowercase letters, digits and hyphens, at most 48 characters.</summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,47}$")]
    public static partial Regex ProductId();

    /// <summary>A release label of one to 64 URL-safe characters.</summary>
    [GeneratedRegex(@"^[0-9A-Za-z.+~_-]{1,64}$")]
    public static partial Regex VersionLabel();
}
