using System.Diagnostics;
using System.Text.Json;
using Belbetec.Installer.Install;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;
using Belbetec.Installer.Service;
using Belbetec.Installer.Setup;

namespace Belbetec.Installer.App;

/// <summary>
/// Die Teile eines Laufs, einmal gebaut: Protokoll, System, Update-Dienst, Signaturprüfung, Katalog,
/// Installieren, Entfernen, Einrichtung und Selbst-Update. Die Kommandozeile und das Fenster laufen
/// beide darüber.
/// </summary>
internal sealed class Session : IDisposable
{
    public Log Log { get; }
    public PlatformInfo Platform { get; }
    public UpdateService Service { get; }
    public CatalogService Catalog { get; }
    public InstallService Installer { get; }
    public UninstallService Uninstaller { get; }
    public LocalSetup Setup { get; }
    public SelfUpdate SelfUpdate { get; }

    private readonly Elevation elevation;

    public Session(bool includeSelf = false, bool silent = false, string? source = null)
    {
        Log = new Log(Log.DefaultDirectory());
        Platform = PlatformInfo.Current;
        Service = new UpdateService(UpdateService.ResolveBase(source));
        var signature = ManifestSignature.FromSettings();
        elevation = new Elevation(silent);
        var store = new InstalledStore(InstalledStore.DefaultRoot(Platform), signature);
        Catalog = new CatalogService(Service, Platform, signature, Log);
        Installer = new InstallService(Service, Platform, Log, elevation, store);
        Uninstaller = new UninstallService(Platform, Log, elevation, store);
        Setup = new LocalSetup(Platform, Log);
        SelfUpdate = new SelfUpdate(Service, Platform, signature, Log);
    }

    /// <summary>Renews an installed setup that is older than this copy.</summary>
    public async Task RefreshSetupAsync(CancellationToken ct)
    {
        if (Setup.NeedsRefresh) await SetupGuardedAsync(ct);
    }

    /// <summary>Sets up once when not set up yet.</summary>
    public async Task SetupIfMissingAsync(CancellationToken ct)
    {
        if (!Setup.IsSetUp) await SetupGuardedAsync(ct);
    }

    // The setup is a side matter: a failure is a warning and never fails the run around it.
    private async Task SetupGuardedAsync(CancellationToken ct)
    {
        try
        {
            await Setup.SetupAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning("Einrichten des belbetec Installers: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs this same program with administrator rights as <c>installiere</c> or <c>deinstalliere</c>
    /// and returns its exit code; a refused prompt is 1223. The values go over in a file, never on the
    /// command line (they may hold a secret).
    /// </summary>
    public async Task<int> RunElevatedCopyAsync(string project, string version,
        IReadOnlyDictionary<string, string>? values, CancellationToken ct, bool uninstall = false)
    {
        var self = Environment.ProcessPath ?? throw new InstallerException("eigener Pfad unbekannt");
        List<string> args = uninstall ? ["deinstalliere", project] : ["installiere", project, "--version", version];
        args.AddRange(["--still", "--intern-erhoeht", "--quelle", Service.BaseUri.ToString()]);
        string? valuesFile = null;
        if (values is { Count: > 0 })
        {
            valuesFile = Path.Combine(Path.GetTempPath(), "belbetec-installer-werte-" + Guid.NewGuid().ToString("N") + ".json");
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            await using (var stream = new FileStream(valuesFile, options))
                await JsonSerializer.SerializeAsync(stream, new Dictionary<string, string>(values), JsonContext.Default.DictionaryStringString, ct);
            args.AddRange(["--intern-werte", valuesFile]);
        }
        Log.Info("Starte den belbetec Installer mit Adminrechten …");
        try
        {
            if (OperatingSystem.IsWindows())
            {
                try { return await elevation.RunWindowsAsync(self, args, systemScope: true, ct, hideWindow: false); }
                catch (InstallerException ex) when (ex.ExitCode == 1223) { return 1223; }
            }
            if (OperatingSystem.IsMacOS())
            {
                // do shell script fails on a non-zero exit, so the exit code comes back as the last output line.
                var command = string.Join(' ', new[] { self }.Concat(args).Select(ShellQuote)) + " >/dev/null 2>&1; echo $?";
                var script = "do shell script \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"")
                    + "\" with administrator privileges";
                var result = await ProcessRunner.RunAsync("/usr/bin/osascript", ["-e", script], ct, timeout: TimeSpan.FromHours(2));
                // -128: the user cancelled the password prompt
                if (result.ExitCode != 0)
                    return result.Error.Contains("(-128)") ? 1223
                        : throw new InstallerException("osascript: " + Elevation.Tail(result.Combined));
                return int.Parse(result.Output.Trim().Split('\n')[^1]);
            }
            var pkexec = ProcessRunner.Which("pkexec")
                ?? throw new InstallerException("pkexec fehlt – bitte den Befehl als root ausführen", 1);
            using var child = Process.Start(new ProcessStartInfo(pkexec, [self, .. args]))!;
            await child.WaitForExitAsync(ct);
            // 126: the user dismissed the authentication dialog
            return child.ExitCode == 126 ? 1223 : child.ExitCode;
        }
        finally
        {
            // The elevated copy deletes the file once read; this covers a refused prompt.
            if (valuesFile is not null) File.Delete(valuesFile);
        }
    }

    private static string ShellQuote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>The values an unelevated copy handed over; the file is deleted once read.</summary>
    public static Dictionary<string, string> ReadValuesFile(string path)
    {
        try
        {
            return JsonSerializer.Deserialize(File.ReadAllBytes(path), JsonContext.Default.DictionaryStringString)
                ?? throw new InstallerException("--intern-werte: Datei leer", 2);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new InstallerException("--intern-werte: " + ex.Message, 2);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Starts the newer installer with <paramref name="args"/>; without <paramref name="info"/> it asks
    /// for one and fetches it first. Null when there is none. With <paramref name="waitForExit"/> this
    /// process waits for the child, so that its exit code can be passed on.
    /// </summary>
    public async Task<Process?> StartNewerAsync(IReadOnlyList<string> args, bool waitForExit, CancellationToken ct,
        SelfUpdateInfo? info = null, IReadOnlyDictionary<string, string>? environment = null)
    {
        if (info is null)
        {
            info = await SelfUpdate.CheckAsync(ct);
            if (info is null) return null;
            Log.Info(await SelfUpdate.DownloadAsync(info, null, ct));
        }
        var start = new ProcessStartInfo(info.Path, args) { UseShellExecute = false };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            start.Environment[name] = value;
        Log.Info($"Starte den belbetec Installer {info.Version}: {info.Path}");
        var process = Process.Start(start) ?? throw new InstallerException("Start fehlgeschlagen: " + info.Path);
        if (waitForExit) await process.WaitForExitAsync(ct);
        return process;
    }

    public void Dispose()
    {
        Service.Dispose();
        Log.Dispose();
    }
}
