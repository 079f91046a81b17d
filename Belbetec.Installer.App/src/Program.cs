using Avalonia;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Setup;

namespace Belbetec.Installer.App;

/// <summary>
/// Einstieg: ohne Argumente (oder mit <c>--intern-oberflaeche</c>, so startet ein Wechsel die neue
/// Version) das Fenster, sonst die Kommandozeile.
/// </summary>
internal static class Program
{
    private const string InstanceName = "belbetec-installer";
    private const int ATTACH_PARENT_PROCESS = -1;

    /// <summary>Holt das offene Fenster nach vorn; das Fenster setzt es, solange es offen ist.</summary>
    public static Action? ShowWindow;

    [STAThread]
    public static int Main(string[] args)
    {
        if (args is not ([] or ["--intern-oberflaeche"]))
        {
            // A WinExe has no console of its own: output goes to the console the command was typed in, if there is one.
            if (OperatingSystem.IsWindows()) Native.AttachConsole(ATTACH_PARENT_PROCESS);
            return Cli.Run(args);
        }

        SingleInstance? guard = null;
        if (OperatingSystem.IsWindows())
        {
            // A copy started by a switch waits until the old copy has closed and let go of its guard.
            bool switched = Environment.GetEnvironmentVariable("BELBETEC_INSTALLER_GEWECHSELT") is not null;
            guard = switched
                ? SingleInstance.TryAcquire(InstanceName, LocalSetup.StateDirectory, () => ShowWindow?.Invoke(), TimeSpan.FromSeconds(30))
                : SingleInstance.TryAcquire(InstanceName, LocalSetup.StateDirectory, () => ShowWindow?.Invoke());
            // A second start brings the first copy's window to the front and ends.
            if (guard is null && !switched && SingleInstance.SignalExisting(InstanceName, LocalSetup.StateDirectory))
                return 0;
        }
        using (guard)
            return AppBuilder.Configure<Gui.App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}
