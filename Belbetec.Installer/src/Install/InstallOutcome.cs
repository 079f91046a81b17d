using Belbetec.Installer.Model;

namespace Belbetec.Installer.Install;

/// <param name="RebootRequired">Der Paketinstaller verlangt nach einem Neustart – das Programm muss ihn anbieten, statt so zu tun, als sei man fertig.</param>
/// <param name="Warning">Warnung zu einem sonst gelungenen Ablauf; null, wenn der Ablauf sauber war.</param>
public sealed record InstallOutcome(InstallStatus Status, string? Version, bool RebootRequired = false, string? Warning = null);
