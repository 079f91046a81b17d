namespace Belbetec.Installer.App.Gui;

using Avalonia.Media.Imaging;
using Belbetec.Installer.Install;
using Belbetec.Installer.Service;

/// <summary>
/// Ein Programm im Katalog: das neueste Paket, der Installationszustand am Rechner
/// und das Bild darüber, falls das Programm eines mitbringt. Alles, was angezeigt
/// wird, steht hier flach für die XAML-Bindings.
/// </summary>
public sealed class ProductItem
{
    public ProductItem(ProductOffer latest, InstalledState state)
    {
        Latest = latest;
        State = state;
    }

    /// <summary>
    /// Eintrag und Paket des neuesten Programms.
    /// </summary>
    public ProductOffer Latest { get; }

    public InstalledState State { get; set; }

    public string Name => Latest.Name;
    public Bitmap? Icon { get; set; }
    public bool HasIcon => Icon is not null;

    /// <summary>
    /// Buchstabe im Bildfeld, wenn das Programm keines mitbringt: die Anfangsbuchstaben
    /// der ersten beiden Wortbestandteile des Projektnamens.
    /// </summary>
    public string Initial => InitialOf(Latest.Project);

    /// <summary>
    /// Splits on '-', '_' and '.' and drops empty parts, so "my-cool_app" gives "MC" and "--tool"
    /// gives "T". Only the first two parts count, and an empty project name gives an empty string.
    /// </summary>
    public static string InitialOf(string project) =>
        string.Concat(project.Split(new[] { '-', '_', '.' }, StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));

    /// <summary>
    /// Die eine Zeile unter dem Namen.
    /// </summary>
    public string Summary
    {
        get
        {
            // The checks run in this order, so a package that can't be installed here reads as
            // unavailable even when a copy is installed.
            if (!Latest.Installable) return "nicht verfügbar für dieses System";
            if (!State.Installed) return $"neueste Version {Latest.Version}";
            // A copy found outside the installer without a readable version can't be compared, so
            // no update is offered.
            if (State.OutsideInstaller && State.Version is null) return "vorhanden als eigene Kopie";
            // A self-updating program managed by the installer never shows an update line, even
            // when its version is older than the catalog's.
            if (!State.OutsideInstaller && (Latest.Package?.SelfUpdating ?? false))
                return $"{State.Version ?? "installiert"}, aktualisiert sich selbst";
            // An older version outside the installer is offered an update only if detection lists
            // in-path update entries; otherwise it stays marked as its own copy.
            if (State.Version is { } current && Versions.Compare(current, Latest.Version) < 0)
                return !State.OutsideInstaller || Latest.Package?.Detection?.InPathUpdate is { Count: > 0 }
                    ? $"{current} installiert, Update auf {Latest.Version}"
                    : $"{current} installiert, eigene Kopie";
            // Reached when the installed version is unknown or not older than the latest.
            if (State.Version is { } installed && Channel.IsAhead(State, Latest.Version,
                    Latest.Package?.SelfUpdating ?? false))
                return Channel.AheadText(installed, Latest.Version);
            return $"{State.Version ?? "installiert"}, aktuell";
        }
    }
}
