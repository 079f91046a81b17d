/*
 * Decides whether a package counts as installed and, where possible, which version it has.
 * DetectAsync first applies the manifest's detection rule through ByRuleAsync, which dispatches on
 * the rule kind to the Windows uninstall list, a single registry value, running a program, the
 * system package manager, or a file or directory check. Only when that rule reports nothing, the
 * caller allows it and the rule lists an InPath command, the command's first word is looked up in
 * PATH and run. Expected read and process errors become InstalledState.None rather than
 * propagating, and package-manager versions are trimmed by NormalizePackageVersion.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Install;

/// <summary>Stellt fest, ob eine Komponente installiert ist — zuerst nach der
/// Regel aus dem Manifest, dann (sofern aktiviert) über PATH.</summary>
public static partial class Detector
{
    /// <summary>
    /// The which parameter replaces the PATH lookup, which otherwise defaults to
    /// ProcessRunner.Which.
    /// </summary>
    public static async Task<InstalledState> DetectAsync(Package p, PlatformInfo platform,
        CancellationToken ct, bool alsoInPath = true, Func<string, string?>? which = null)
    {
        var d = p.Detection;
        // Without a detection block nothing can be checked, so the package is reported as not
        // installed.
        if (d is null) return InstalledState.None;

        var byRule = await ByRuleAsync(d, p, platform, ct);
        // A positive rule result always wins; the pattern also binds cmd, so the PATH fallback
        // runs only with a non-empty command list.
        if (byRule.Installed || !alsoInPath || d.InPath is not { Count: > 0 } cmd)
            return byRule;

        try
        {
            // Win32Exception is added to the filter here because resolving and starting a program
            // found in PATH can fail on start.
            return await FromPathAsync(cmd, which ?? ProcessRunner.Which, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InstallerException
                                   or Win32Exception)
        {
            return InstalledState.None;
        }
    }

    /// <summary>Liegt das Programm im PATH, wird über sein Versionskommando eine
    /// Version ermittelt.</summary>
    static async Task<InstalledState> FromPathAsync(List<string> command,
        Func<string, string?> which, CancellationToken ct)
    {
        // The first element is the program name to resolve; the remaining elements become its
        // arguments.
        var exe = which(command[0]);
        if (exe is null) return InstalledState.None;

        var result = await ProcessRunner.RunAsync(exe, command.Skip(1), ct,
            timeout: TimeSpan.FromSeconds(15));
        // The version may be null if the output contains none; finding the program alone already
        // means installed. A PATH hit is a copy the installer did not put there.
        return new InstalledState(true, Versions.FindInText(result.Combined), exe, OutsideInstaller: true);
    }

    static async Task<InstalledState> ByRuleAsync(Detection d, Package p, PlatformInfo platform,
        CancellationToken ct)
    {
        try
        {
            // Each kind reads only its own manifest field; an unknown kind yields not installed.
            // For "datei" the expanded path may be either a file or a directory, and no version is
            // reported.
            return d.Kind switch
            {
                "uninstall" => FromUninstall(d.DisplayName!),
                "registry" => FromRegistry(d.RegistryKey!, d.RegistryValue),
                "befehl" => await FromCommandAsync(d.Command!, platform, ct),
                "paketverwaltung" => await FromPackageManagerAsync(p.PackageName!, platform, ct),
                "datei" => File.Exists(TargetPaths.Expand(d.Path!, platform))
                           || Directory.Exists(TargetPaths.Expand(d.Path!, platform))
                    ? new InstalledState(true, null) : InstalledState.None,
                _ => InstalledState.None
            };
        }
        // Ein nicht lesbarer Eintrag heißt: nicht installiert.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InstallerException)
        {
            return InstalledState.None;
        }
    }

    /// <summary>Programme und Funktionen: (Benutzer|Computer) × (32-|64-Bit).</summary>
    [SupportedOSPlatform("windows")]
    static InstalledState FromUninstall(string displayName)
    {
        // Checks user and machine hives, each in the 32-bit and the 64-bit view, and returns the
        // first matching entry in that order.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall is null) continue;

            foreach (var sub in uninstall.GetSubKeyNames())
            {
                using var entry = uninstall.OpenSubKey(sub);
                // Entries without a string DisplayName are skipped; the name must match in full,
                // only letter case is ignored.
                if (entry?.GetValue("DisplayName") is not string name
                    || !string.Equals(name, displayName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A missing DisplayVersion still counts as installed, just with a null version.
                return new InstalledState(true, entry.GetValue("DisplayVersion") as string);
            }
        }
        return InstalledState.None;
    }

    /// <summary>Der vollständige Registrierungswert MUSS existieren.</summary>
    [SupportedOSPlatform("windows")]
    static InstalledState FromRegistry(string path, string? valueName)
    {
        // Das Manifest nennt vollständige Pfade mit Hive (HKCU\…, HKLM\…).
        var hive = path.StartsWith(@"HKCU\", StringComparison.Ordinal)
            ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        // Cuts the five-character hive prefix, e.g. HKLM\SOFTWARE\X becomes SOFTWARE\X; any path
        // not starting with HKCU\ is read from the machine hive.
        var sub = path[5..];
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(sub);
            // A null valueName reads the key's default value; the 32-bit view is tried before the
            // 64-bit view.
            var value = key?.GetValue(valueName);
            if (value is not null)
                return new InstalledState(true, value.ToString());
        }
        return InstalledState.None;
    }

    /// <summary>Existiert das angegebene Programm, wird es mit seinen Argumenten
    /// ausgeführt und die Version aus der Ausgabe gelesen.</summary>
    static async Task<InstalledState> FromCommandAsync(List<string> command,
        PlatformInfo platform, CancellationToken ct)
    {
        var exe = TargetPaths.Expand(command[0], platform);
        // The program must exist as a file at the expanded path; once it runs it counts as
        // installed even if no version appears in its output.
        if (!File.Exists(exe)) return InstalledState.None;

        // Arguments get the same placeholder expansion as the program path.
        var expanded = command.Skip(1).Select(a => TargetPaths.Expand(a, platform));

        var result = await ProcessRunner.RunAsync(exe, expanded, ct,
            timeout: TimeSpan.FromSeconds(15));
        return new InstalledState(true, Versions.FindInText(result.Combined));
    }

    /// <summary>Der Paketverwalter entscheidet: reine Existenz der Paketdatei
    /// genügt hier NICHT.</summary>
    static async Task<InstalledState> FromPackageManagerAsync(string package,
        PlatformInfo platform, CancellationToken ct)
    {
        switch (platform.Os)
        {
            case "linux":
                switch (platform.Linux)
                {
                    case LinuxFamily.Debian:
                    {
                        var dpkg = ProcessRunner.Which("dpkg-query");
                        if (dpkg is null) return InstalledState.None;
                        var r = await ProcessRunner.RunAsync(dpkg,
                            ["-W", "-f", "${Status}|${Version}", package], ct,
                            timeout: TimeSpan.FromSeconds(15));
                        // Output such as install ok installed|1:2.43.0-1 passes; any other status,
                        // for example after removal with config files left, means not installed.
                        if (r.ExitCode != 0 || !r.Output.StartsWith("install ok installed|",
                                StringComparison.Ordinal))
                            return InstalledState.None;
                        // The part after the bar, 1:2.43.0-1, is normalized to 2.43.0.
                        return new InstalledState(true,
                            NormalizePackageVersion(r.Output.Split('|')[1].Trim()));
                    }
                    case LinuxFamily.Fedora:
                    {
                        var rpm = ProcessRunner.Which("rpm");
                        if (rpm is null) return InstalledState.None;
                        var r = await ProcessRunner.RunAsync(rpm,
                            ["-q", "--qf", "%{VERSION}", package], ct,
                            timeout: TimeSpan.FromSeconds(15));
                        // The version from rpm is used as printed, without normalization.
                        return r.ExitCode == 0
                            ? new InstalledState(true, r.Output.Trim())
                            : InstalledState.None;
                    }
                    case LinuxFamily.Arch:
                    {
                        var pm = ProcessRunner.Which("pacman");
                        if (pm is null) return InstalledState.None;
                        var r = await ProcessRunner.RunAsync(pm, ["-Q", package], ct,
                            timeout: TimeSpan.FromSeconds(15));
                        if (r.ExitCode != 0) return InstalledState.None;
                        // pacman prints name and version, e.g. git 2.43.0-1, giving version
                        // 2.43.0.
                        var parts = r.Output.Trim().Split(' ');
                        return new InstalledState(true,
                            parts.Length > 1 ? NormalizePackageVersion(parts[1]) : null);
                    }
                }
                // Linux families other than Debian, Fedora and Arch are reported as not installed.
                return InstalledState.None;

            case "macos":
            {
                var brew = PackageSourceHandler.Brew();
                if (brew is null) return InstalledState.None;
                var r = await ProcessRunner.RunAsync(brew, ["list", "--versions", package],
                    ct, timeout: TimeSpan.FromSeconds(30));
                // Exit code zero with empty output still means the package is not installed.
                if (r.ExitCode != 0 || r.Output.Trim().Length == 0)
                    return InstalledState.None;
                // Output like name 1.2 1.3 yields the last entry, 1.3.
                var parts = r.Output.Trim().Split(' ');
                // Pakete können mehrere installierte Versionen haben: die letzte
                // ist die zuletzt installierte.
                return new InstalledState(true,
                    parts.Length > 1 ? NormalizePackageVersion(parts[^1]) : null);
            }
            default:
                return InstalledState.None;
        }
    }

    /// <summary>Entfernt eine Epoche (apt „1:2.43“) und eine rein numerische
    /// Revision am Ende (pacman „2.43-1“).</summary>
    public static string NormalizePackageVersion(string v)
    {
        // Both patterns are anchored: 1:2.43-1 becomes 2.43-1 and then 2.43, while 2.43-rc1 stays
        // unchanged because rc is not digits.
        v = Epoch().Replace(v, "");                 // Epoche
        v = Revision().Replace(v, "");              // -1 / _2
        return v;
    }

    [GeneratedRegex(@"^\d+:")]
    private static partial Regex Epoch();

    /// <summary>
    /// An underscore also marks a revision, so 1.2_3 becomes 1.2.
    /// </summary>
    [GeneratedRegex(@"[-_]\d+$")]
    private static partial Regex Revision();
}
