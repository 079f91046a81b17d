namespace Belbetec.Installer;

/// <summary>Built-in defaults the installer falls back to.</summary>
public static class Defaults
{
    /// <summary>Public keys accepted for signed release manifests.</summary>
    public static readonly IReadOnlyList<string> ManifestKeys =
    [
        "dT2H9rFBqAxXdBeRknFftyYWr0hUmia29CJYFCTeWVE=",
        "Wa5UwlCBr8kaZyxmym9PpCZf3ChyKO/c3Ag6DHpRFX0=",
    ];
}
