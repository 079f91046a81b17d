using Belbetec.Installer.Model;

namespace Belbetec.Installer.Install;

/// <summary>Einordnung einer installierten Version gegenüber der im Kanal veröffentlichten.</summary>
public static class Channel
{
    /// <summary>Einordnung einer installierten Version gegenüber der jeweils veröffentlichten.</summary>
    public static VersionStand Classify(InstalledState state, string latest)
        => !state.Installed
            ? VersionStand.NotInstalled
            : state.Version is null
                ? VersionStand.Unknown
                : Versions.Compare(state.Version, latest) switch
                {
                    < 0 => VersionStand.Outdated,
                    0 => VersionStand.Current,
                    _ => VersionStand.Ahead,
                };

    /// <summary>Ob die Installation neuer ist als das, was der Kanal anbietet.</summary>
    public static bool IsAhead(InstalledState state, string latest, bool selfUpdating)
        // Ein Produkt, das sich selbst aktualisiert, darf der veröffentlichten Version voraus sein; als
        // neuer zählt dann nur eine eigene Kopie.
        => Classify(state, latest) == VersionStand.Ahead && (!selfUpdating || state.OutsideInstaller);

    /// <summary>
    /// Message for an installed version that is newer than the published one, for example "2.1
    /// installiert, neuer als die veröffentlichte Version 2.0".
    /// </summary>
    public static string AheadText(string installed, string latest)
        => $"{installed} installiert, neuer als die veröffentlichte Version {latest}";
}
