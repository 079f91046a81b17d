/*
 * Uninstalls a program installed from an installer.json. It takes the package description from the
 * stored install record, or from the latest offer if there is no record. It checks through
 * detection that the program is present, runs the removal routine for the package type, then
 * detects again to report any leftovers. The stored record is deleted only when the program is
 * missing before removal or no longer detected after it. The Windows routines find the Uninstall
 * registry entry by display name to get a product code or an uninstaller command line.
 */
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.Install;

/// <summary>
///     Entfernt ein per installer.json installiertes Programm – die Umkehroperation von <see cref="InstallService" />.
/// </summary>
public sealed partial class UninstallService(
    PlatformInfo platform,
    Log log,
    Elevation elevation,
    InstalledStore store,
    ClaudePluginHandler? claudePlugin = null
)
{
    /// <summary>
    /// A handler passed to the constructor takes precedence; otherwise the handler registered under
    /// the name claude-plugin is looked up and cast to ClaudePluginHandler.
    /// </summary>
    private readonly ClaudePluginHandler claude = claudePlugin ?? (ClaudePluginHandler)Handlers.Find("claude-plugin");

    /// <summary>
    /// Returns NotInstalled, NeedsElevatedRestart or Removed, the last with a residue message when
    /// detection still finds the program. Throws when neither the record nor the offer supplies a
    /// package.
    /// </summary>
    public async Task<UninstallOutcome> UninstallAsync(string project, ProductOffer? latest, CancellationToken ct)
    {
        // Vorrang: der zur installierten Version passende Stand, nicht die neueste installer.json
        var record = store?.Load(project, log);
        // With no record, a null offer or an offer without a package ends in an InstallerException
        // whose second value is 3.
        var package = record?.Package ?? latest?.Package
            ?? throw new InstallerException(project + ": kein installierbares Paket für dieses System bekannt", 3);
        // The display name falls back from the manifest name to the offer name and finally to the
        // raw project identifier.
        var name = record?.Manifest.Name ?? latest?.Name ?? project;
        if (record == null)
            log.Warning(name + ": kein gemerkter Stand (vor Installer 1.0.5 installiert) – nehme die neueste installer.json");

        var before = await Detector.DetectAsync(package, platform, ct);
        // A record for a program that detection cannot find is removed here, so the store matches
        // the system again.
        if (!before.Installed)
        {
            log.Info(name + " ist nicht installiert");
            store?.Delete(project);
            return new UninstallOutcome(UninstallStatus.NotInstalled);
        }

        // Only these three file-based types stop here when unprivileged; system-scope msi and exe
        // removals go through elevation.RunWindowsAsync instead.
        if (package.IsSystemScope && (package.Type is "zip" or "binaer-gz" or "dienst") && !Elevation.IsPrivileged)
        {
            return new UninstallOutcome(UninstallStatus.NeedsElevatedRestart);
        }

        log.Info($"{name} {before.Version ?? ""} wird entfernt ({package.Type})");
        // Exceptions from the removal routine propagate, so the stored record is kept on failure.
        await RemoveAsync(package, ct);

        // Ohne erneute Erkennung behauptet der Installer hinterher Erfolge, die es nicht gab.
        var after = await Detector.DetectAsync(package, platform, ct);
        // Residue is reported as a warning, not an exception, and the record then stays in the
        // store.
        var residue = after.Installed ? "Entfernen gemeldet, aber das Programm wird noch erkannt" : null;
        if (residue != null)
            log.Warning(residue);
        else
            store?.Delete(project);
        log.Info(name + " entfernt");
        return new UninstallOutcome(UninstallStatus.Removed, residue);
    }

    /// <summary>
    /// Builds the exception used for package types or manifests this class cannot remove, always
    /// with second value 3.
    /// </summary>
    private static InstallerException NotSupported(string why) =>
        new("lässt sich nicht über den belbetec Installer entfernen: " + why, 3);

    // ---------------------------------------------------------------------
    // Entfernen

    private Task RemoveAsync(Package p, CancellationToken ct) =>
        p.Type switch
        {
            "zip" or "binaer-gz" => DeleteTargetAsync(p, TargetPaths.Resolve(p.Target, p.Scope, platform), ct),
            "dienst" => RemoveServiceAsync(p, ct),
            "msi" => RemoveMsiAsync(p, ct),
            "exe" => RemoveExeAsync(p, ct),
            "msix" => RemoveMsixAsync(p, ct),
            "pkg" => throw NotSupported("macOS kennt keine Deinstallation von Paketen (.pkg)"),
            "claude-plugin" => claude.RemoveAsync(p, platform, log, ct),
            _ => throw NotSupported("typ " + p.Type + " auf " + platform.Os)
        };

    /// <summary>
    /// Deletes a directory recursively or a single file. If neither exists, nothing is deleted but
    /// the message is still logged. Cancellation is checked only once, before deleting.
    /// </summary>
    private async Task DeleteTargetAsync(Package p, string target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (Directory.Exists(target))
        {
            Directory.Delete(target, true);
        }
        else if (File.Exists(target))
        {
            File.Delete(target);
        }
        log.Info(target + " gelöscht");
    }

    /// <summary>
    /// Runs the manifest's removal steps in order, each with a five-minute limit. The first step
    /// with a nonzero exit code throws and skips all remaining steps and the file cleanup. Only
    /// after every step succeeds are the target and extra files deleted.
    /// </summary>
    private async Task RemoveServiceAsync(Package p, CancellationToken ct)
    {
        var steps = p.RemoveSteps;
        if (steps == null || steps.Count <= 0)
        {
            throw NotSupported("die installer.json nennt keine entfernen_schritte");
        }

        var target = TargetPaths.Resolve(p.Target, p.Scope, platform);
        var folder = Path.GetDirectoryName(target);
        // Placeholder values for step expansion: ziel is the resolved target path and ordner its
        // parent directory.
        var values = new Dictionary<string, string> { ["ziel"] = target, ["ordner"] = folder };
        var files = new List<string> { target };
        files.AddRange((p.ExtraFiles ?? new List<ExtraFile>()).Select(x => TargetPaths.Resolve(x.Target, p.Scope, platform)));
        // All steps are expanded before the first one runs.
        var commands = steps.Select(s => ServiceHandler.Expand(s, values, platform)).ToList();

        for (var i = 0; i < commands.Count; i++)
        {
            var (file, args, env) = commands[i];
            log.Info($"Schritt {i + 1}: {Path.GetFileName(file)} {string.Join(' ', args)}");
            var status = await ProcessRunner.RunAsync(file, args, ct, env, TimeSpan.FromMinutes(5));
            if (status.Combined.Length > 0)
                log.Detail(status.Combined);
            if (status.ExitCode != 0)
                throw new InstallerException(
                    $"Schritt {i + 1} ({Path.GetFileName(file)}) meldet Fehler {status.ExitCode}: {Elevation.Tail(status.Combined, 4)}",
                    1);
        }

        // Files already removed by a step are skipped by the File.Exists filter.
        foreach (var file in files.Where(File.Exists))
        {
            File.Delete(file);
        }

        // The folder is deleted only when empty. For example, a folder still holding a log file
        // written by the service stays in place.
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
        }
    }

    /// <summary>
    ///     msiexec kennt zum Entfernen nur den Produktcode – den liefert der Uninstall-Eintrag, den die Erkennung
    ///     <c>uninstall</c> per Anzeigename findet.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task RemoveMsiAsync(Package p, CancellationToken ct)
    {
        // The product code is available only when detection is of kind uninstall; any other
        // detection kind leads to the NotSupported exception below.
        var entry = p.Detection?.Kind == "uninstall"
            ? UninstallEntry(p.Detection.DisplayName!, p.IsSystemScope)
            : null;
        // MSI registers its Uninstall key under the product code, such as a braced GUID. A key
        // name that does not parse as a GUID is therefore rejected.
        if (entry == null || !Guid.TryParse(entry.KeyName, out _))
        {
            throw NotSupported("kein Uninstall-Eintrag mit Produktcode (erkennung uninstall)");
        }
        var file = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
        // /x removes by product code. /qn runs without UI and /qb! with basic UI but no cancel
        // button; /norestart suppresses the reboot.
        List<string> args = new() { "/x", entry.KeyName, elevation.Silent ? "/qn" : "/qb!", "/norestart" };
        var exit = p.IsSystemScope
            ? await elevation.RunWindowsAsync(file, args, systemScope: true, ct, true)
            : (await UserProcess.RunAsync(file, args, ct, null, TimeSpan.FromMinutes(30), false)).ExitCode;
        // 1641 (reboot started) and 3010 (reboot required) count as success. 1602 (user cancelled)
        // is reported as "Entfernen abgebrochen." with code 1223.
        if (exit != 0 && exit != 1641 && exit != 3010)
        {
            throw new InstallerException(exit == 1602 ? "Entfernen abgebrochen." : $"msiexec /x meldet Fehler {exit}",
                exit == 1602 ? 1223 : 1);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task RemoveExeAsync(Package p, CancellationToken ct)
    {
        var entry = p.Detection?.Kind == "uninstall"
            ? UninstallEntry(p.Detection.DisplayName!, p.IsSystemScope)
            : null;
        // The quiet uninstall command is preferred over the normal one when both exist.
        var line = entry?.Quiet ?? entry?.Normal;
        if (string.IsNullOrEmpty(line))
        {
            throw NotSupported("kein Uninstall-Eintrag (erkennung uninstall)");
        }

        var argv = SplitCommandLine(line);
        // The first argument must be an absolute path to an existing .exe; a relative name is
        // never searched on PATH.
        if (argv.Count == 0 || !Path.IsPathFullyQualified(argv[0]) || !argv[0].EndsWith(".exe",
                StringComparison.OrdinalIgnoreCase) || !File.Exists(argv[0]))
        {
            throw NotSupported("Uninstaller im Uninstall-Eintrag nicht gefunden");
        }

        // TOCTOU: die Prüfung allein reicht nicht – zwischen ihr und dem Start könnte der Uninstaller
        // ausgetauscht sein. Solange die Datei offen ist, lässt sie sich weder überschreiben noch löschen;
        // in dieser Zeit wird die Signatur geprüft und der Uninstaller gestartet.
        using var guard = new FileStream(argv[0], FileMode.Open, FileAccess.Read, FileShare.Read);
        // The guard stays open until the method returns, so the checked file cannot be replaced
        // while the uninstaller is started and runs.
        Authenticode.Verify(argv[0], "belbetec Computer & Software e.U.");

        // 3010: Neustart nötig – zählt wie bei msi als Erfolg.
        var exit = p.IsSystemScope
            ? await elevation.RunWindowsAsync(argv[0], argv.Skip(1).ToList(), systemScope: true, ct, false)
            : (await UserProcess.RunAsync(argv[0], argv.Skip(1).ToList(), ct, null, TimeSpan.FromMinutes(30), true)).ExitCode;
        // Unlike msi, 1602 gets no special message here.
        if (exit != 0 && exit != 1641 && exit != 3010)
        {
            throw new InstallerException($"{Path.GetFileName(argv[0])} meldet Fehler {exit}", 1);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task RemoveMsixAsync(Package p, CancellationToken ct)
    {
        // A null package name is rejected; it is needed to select the MSIX package.
        if (p.PackageName is null)
        {
            throw NotSupported("paket (Name des MSIX-Pakets) fehlt in der installer.json");
        }
        // The package name travels in an environment variable, not in the script text, so it is
        // never parsed as PowerShell code. ErrorActionPreference Stop makes a failing cmdlet end
        // the process with a nonzero exit.
        var result = await ProcessRunner.RunAsync(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0",
                "powershell.exe"),
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                "$ErrorActionPreference = 'Stop'; Get-AppxPackage -Name $env:BELBETEC_INSTALLER_PAKET | Remove-AppxPackage"],
            ct,
            env: new Dictionary<string, string> { ["BELBETEC_INSTALLER_PAKET"] = p.PackageName });
        if (result.Combined.Length > 0)
            log.Detail(result.Combined);
        if (result.ExitCode != 0)
            throw new InstallerException("Remove-AppxPackage meldet einen Fehler: " + Elevation.Tail(result.Combined, 4), 1);
    }

    [System.Runtime.InteropServices.LibraryImport("kernel32.dll")]
    private static partial IntPtr LocalFree(IntPtr h);

    [System.Runtime.InteropServices.LibraryImport("shell32.dll", StringMarshalling = System.Runtime.InteropServices.StringMarshalling.Utf16,
        SetLastError = true)]
    private static partial IntPtr CommandLineToArgvW(string line, out int count);

    /// <summary>
    ///     Aufteilung einer Befehlszeile in argv – <c>CommandLineToArgvW</c>, dieselbe Zerlegung wie bei
    ///     jedem Windows-Programm.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static List<string> SplitCommandLine(string line)
    {
        // Returns a block of string pointers that must be released with LocalFree. A zero result
        // yields an empty list, which RemoveExeAsync rejects.
        var argv = CommandLineToArgvW(line, out var n);
        if (argv == IntPtr.Zero)
        {
            return [];
        }

        try
        {
            var list = new List<string>(n);
            for (var i = 0; i < n; i++)
            {
                // Reads the i-th pointer at byte offset i times IntPtr.Size, then the UTF-16
                // string it points to.
                list.Add(System.Runtime.InteropServices.Marshal.PtrToStringUni(
                    System.Runtime.InteropServices.Marshal.ReadIntPtr(argv, i * IntPtr.Size))!);
            }

            return list;
        }
        finally
        {
            // Frees the whole block at once, including the strings, after they have been copied
            // into managed strings.
            LocalFree(argv);
        }
    }

    /// <summary>
    /// Holds the registry subkey name and the optional quiet and normal uninstall command lines.
    /// </summary>
    private sealed record UninstallRegistryEntry(string KeyName, string? Quiet, string? Normal);

    /// <summary>
    ///     Uninstall-Eintrag nach Anzeigename – im Zweig passend zum Bereich (HKLM oder HKCU), in der 64- und
    ///     der 32-Bit-Ansicht; liefert den Schlüsselnamen (bei MSI der Produktcode) und beide Befehlszeilen.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static UninstallRegistryEntry? UninstallEntry(string displayName, bool system)
    {
        // Only one hive is searched, chosen by scope. Both registry views are checked, and the
        // 64-bit view comes first, so its match wins.
        foreach (var hive in (Microsoft.Win32.RegistryHive[])[
                     system ? Microsoft.Win32.RegistryHive.LocalMachine : Microsoft.Win32.RegistryHive.CurrentUser])
        {
            foreach (var view in (Microsoft.Win32.RegistryView[])[
                         Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32])
            {
                using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
                using var uninstall =
                    root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                // A view without an Uninstall key is skipped rather than treated as an error.
                if (uninstall == null)
                {
                    continue;
                }

                foreach (var sub in uninstall.GetSubKeyNames())
                {
                    using var k = uninstall.OpenSubKey(sub);
                    var name = k?.GetValue("DisplayName") as string;
                    // The display name is compared case-insensitively, and the first matching
                    // subkey is returned; later duplicates are ignored.
                    if (name != null && string.Equals(name, displayName, StringComparison.OrdinalIgnoreCase))
                    {
                        return new UninstallRegistryEntry(sub, k!.GetValue("QuietUninstallString") as string,
                            k.GetValue("UninstallString") as string);
                    }
                }
            }
        }
        // Null makes both callers throw NotSupported.
        return null;
    }
}
