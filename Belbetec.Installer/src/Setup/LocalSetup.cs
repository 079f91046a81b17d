/*
 * Installs the running executable into a fixed per-user location and registers it with the
 * operating system, and undoes that registration. SetupAsync copies the executable over unless it
 * is already running from the target. It then runs each platform step through a local wrapper that
 * turns failures into warnings instead of aborting, and ends by writing a JSON state file that
 * State, IsSetUp and NeedsRefresh read back on later runs. RemoveAsync deletes the same artifacts
 * by the same task name, registry key, unit names and paths, so the two sides must change
 * together. On macOS only the copy and the state file are handled.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using Belbetec.Installer.Install;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.Setup;

/// <summary>
///     <c>belbetec-installer einrichten</c>: kopiert dieses Programm in den festen Installationsort und richtet
///     die tägliche Programm-Aktualisierung ein (Windows Task Scheduler bzw. systemd-user-Timer). Unter Windows
///     zusätzlich: Startmenü, „Apps und Features“ und PATH-Eintrag, damit <c>belbetec-installer</c> in jedem neuen
///     Terminal funktioniert. Unter Linux zusätzlich der Eintrag im Startmenü mit Symbol.
/// </summary>
public sealed class LocalSetup(PlatformInfo platform, Log log)
{
    /// <summary>
    /// Used both when writing and when deleting icons; each size selects a hicolor directory such
    /// as 48x48 and a manifest resource whose name ends in -48.png.
    /// </summary>
    private static readonly int[] IconSizes = [48, 128, 256];

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// The parent of SelfUpdate.BaseDirectory(); the null-forgiving operator assumes that path is
    /// not a root.
    /// </summary>
    public static string StateDirectory => Path.GetDirectoryName(SelfUpdate.BaseDirectory())!;

    private static string StateFile => Path.Combine(StateDirectory, "einrichtung.json");

    /// <summary>
    /// Recomputed on every read from platform.Os; any value other than "windows" or "macos" gets
    /// the ~/.local/bin path.
    /// </summary>
    public string InstalledExecutable => platform.Os switch
    {
        "windows" => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "belbetec-installer", "belbetec-installer.exe"),
        "macos" => Path.Combine(MacBundleTarget, "Contents", "MacOS", "belbetec-installer"),
        _ => Path.Combine(Home, ".local", "bin", "belbetec-installer")
    };

    private static string MacBundleTarget => Path.Combine(Home, "Applications", "belbetec-installer.app");

    /// <summary>
    /// Reads the file on every access; a missing file, an I/O or permission error, or malformed
    /// JSON all yield null, which callers treat as not set up.
    /// </summary>
    public SetupState? State
    {
        get
        {
            try
            {
                return File.Exists(StateFile)
                    ? JsonSerializer.Deserialize(File.ReadAllBytes(StateFile), JsonContext.Default.SetupState)
                    : null;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Both parts must exist, so a deleted executable counts as not set up even when the state file
    /// remains.
    /// </summary>
    public bool IsSetUp => State != null && File.Exists(InstalledExecutable);

    /// <summary>
    /// When true, SetupAsync skips the Windows task step and RefreshWindowsTaskAsync returns at
    /// once, so a run started by that task does not recreate it.
    /// </summary>
    public bool InScheduledTask { get; set; }

    /// <summary>
    /// Compares the current process path with the install target through SelfUpdate.IsSameFile,
    /// which also receives a possibly null ProcessPath.
    /// </summary>
    public bool RunningInstalled => SelfUpdate.IsSameFile(Environment.ProcessPath, InstalledExecutable);

    /// <summary>
    /// True only when setup exists, this process runs from somewhere else, and Versions.Compare
    /// orders the recorded version before the running one.
    /// </summary>
    public bool NeedsRefresh =>
        IsSetUp && !RunningInstalled && Versions.Compare(State!.Version, Versions.Current) < 0;

    public async Task SetupAsync(CancellationToken ct)
    {
        // Throws before anything on disk is touched.
        var self = Environment.ProcessPath ?? throw new InstallerException("eigener Pfad unbekannt");
        // Created up front because the state file is written at the end even when no platform step
        // creates directories, as on macOS.
        Directory.CreateDirectory(StateDirectory);

        // When re-run from the installed location, the existing file is kept and only the
        // registrations are redone.
        if (!RunningInstalled) await CopySelfAsync(self, ct);

        var exe = InstalledExecutable;
        var problems = new List<string>();

        // Steps run one after another in the order awaited; only the listed exception types become
        // "step: message" entries, while any other exception aborts setup before the state file is
        // written.
        async Task Step(string what, Func<Task> step)
        {
            try
            {
                await step();
            }
            catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException
                                           or System.Security.SecurityException)
            {
                problems.Add(what + ": " + ex.Message);
            }
        }

        if (platform.Os == "windows")
        {
            await Step("Startmenü", () => WindowsShortcutAsync(exe, ct));
            await Step("Eintrag unter Apps", () =>
            {
                WindowsUninstallEntry(exe);
                return Task.CompletedTask;
            });
            await Step("Befehl belbetec-installer (PATH)", () =>
            {
                // Runs inside the PATH step, so a failure of the caught types here becomes a
                // warning for that step alone.
                UserProcess.EnsureSameUser();
                // The log line appears only when Add returns true.
                if (WindowsUserPath.Add(Path.GetDirectoryName(exe)!, null))
                    log.Info("„belbetec-installer“ ist ab dem nächsten neuen Terminal als Befehl verfügbar (PATH des Benutzers ergänzt)");
                return Task.CompletedTask;
            });
            if (!InScheduledTask) await Step("Update-Aufgabe", () => WindowsTaskAsync(exe, ct));
        }
        else if (platform.Os != "macos")
        {
            // The timer comes first, but a failure there does not stop the start-menu entry from
            // being written.
            await Step("Update-Aufgabe", () => LinuxTimerAsync(exe, ct));
            await Step("Startmenü", () => LinuxDesktopEntryAsync(exe, ct));
        }

        // Written even when steps failed, so IsSetUp turns true with a partial registration;
        // Created uses local time with its offset.
        var state = new SetupState { Version = Versions.Current, Executable = exe, Created = DateTimeOffset.Now };
        await File.WriteAllBytesAsync(StateFile,
            JsonSerializer.SerializeToUtf8Bytes(state, JsonContext.Default.SetupState), ct);

        // Collected warnings are logged only after the state is saved, and the success message
        // follows regardless.
        foreach (var problem in problems) log.Warning(problem);
        log.Info($"belbetec Installer {Versions.Current} eingerichtet: {exe}, tägliche Updates");
    }

    public async Task RefreshWindowsTaskAsync(CancellationToken ct)
    {
        // Does nothing unless the process is elevated, setup exists and this is not a run from the
        // task; the listed errors are logged only as detail.
        if (!Environment.IsPrivilegedProcess || !IsSetUp || InScheduledTask) return;

        try
        {
            await WindowsTaskAsync(InstalledExecutable, ct);
        }
        catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException)
        {
            log.Detail("Update-Aufgabe nicht erneuert: " + ex.Message);
        }
    }

    /// <summary>
    ///     Löst die Einrichtung von diesem System: Verknüpfung, Registry-Eintrag, PATH-Eintrag, Aufgabe,
    ///     Zustandsdatei. Die installierten Programme bleiben.
    /// </summary>
    public async Task RemoveAsync(CancellationToken ct)
    {
        var exe = InstalledExecutable;
        if (platform.Os == "windows")
        {
            // The exit code is not checked, so a task that is already gone does not stop the rest
            // of the removal.
            await ProcessRunner.RunAsync("schtasks.exe",
                ["/Delete", "/F", "/TN", "\\belbetec\\belbetec Installer Update"], ct);
            TryDelete(WindowsShortcutPath);
            // The false argument makes a missing key a no-op instead of an exception.
            Registry.CurrentUser.DeleteSubKeyTree(
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\belbetec-installer", false);
            try
            {
                WindowsUserPath.Remove(Path.GetDirectoryName(exe)!, null);
            }
            catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException
                                           or System.Security.SecurityException)
            {
                log.Warning("PATH-Eintrag ließ sich nicht entfernen: " + ex.Message);
            }
        }
        else if (platform.Os != "macos")
        {
            // disable removes the timers.target.wants link that enable made; the exit code is ignored.
            if (ProcessRunner.Which("systemctl") is { } systemctl)
                await ProcessRunner.RunAsync(systemctl, ["--user", "disable", "--now", "belbetec-installer-update.timer"], ct);
            // These deletions mirror the files written by LinuxTimerAsync and
            // LinuxDesktopEntryAsync.
            TryDelete(Path.Combine(SystemdUserDir, "belbetec-installer-update.timer"));
            TryDelete(Path.Combine(SystemdUserDir, "belbetec-installer-update.service"));
            TryDelete(DesktopEntryPath);
            foreach (var size in IconSizes) TryDelete(IconPath(size));
        }

        // Deleted before the executable, so IsSetUp reads false from here on.
        TryDelete(StateFile);
        // Linux and macOS delete a running file directly (the else branch).
        if (RunningInstalled && platform.Os == "windows")
        {
            var dir = Path.GetDirectoryName(exe);
            // The detached cmd waits three seconds and then deletes the file; the process is not
            // awaited, so this method returns and the program can exit first. rmdir without /s
            // removes the directory only when it is empty.
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/d /c timeout /t 3 /nobreak >nul & del /f /q \"{exe}\" & rmdir \"{dir}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        else
        {
            // Also the path for macOS and Linux, and for Windows when running from another copy.
            TryDelete(exe);
            TryDeleteDir(Path.GetDirectoryName(exe)!);
        }

        log.Info("Einrichtung des belbetec Installers entfernt; installierte Programme bleiben");
    }

    /// <summary>
    ///     Kopiert die eigene Programm-Datei an den Zielpfad.
    /// </summary>
    private async Task CopySelfAsync(string self, CancellationToken ct)
    {
        var target = InstalledExecutable;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Copies into a sibling ".neu" file first, overwriting any leftover, and leaves the swap
        // onto the target to FileOps.ReplaceFile.
        var fresh = target + ".neu";
        File.Copy(self, fresh, overwrite: true);
        FileOps.ReplaceFile(fresh, target, log);
    }

    // Windows -------------------------------------------------------------------------

    private static string WindowsShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "belbetec Installer.lnk");

    [SupportedOSPlatform("windows")]
    private static async Task WindowsShortcutAsync(string exe, CancellationToken ct)
    {
        // Both paths reach PowerShell as environment variables instead of script text, so quotes
        // or $ in a path are not parsed as code; with ErrorActionPreference set to Stop, a COM
        // failure gives a nonzero exit code.
        var result = await ProcessRunner.RunAsync(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            [
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                "$ErrorActionPreference = 'Stop'; " +
                "$s = (New-Object -ComObject WScript.Shell).CreateShortcut($env:BELBETEC_LNK); " +
                "$s.TargetPath = $env:BELBETEC_EXE; " +
                "$s.WorkingDirectory = (Split-Path $env:BELBETEC_EXE); " +
                "$s.Description = 'Programme von belbetec installieren und aktualisieren'; " +
                "$s.Save()"
            ],
            ct,
            new Dictionary<string, string>
            {
                ["BELBETEC_LNK"] = WindowsShortcutPath,
                ["BELBETEC_EXE"] = exe
            });
        // The exception carries only the tail of the combined output, as picked by Elevation.Tail.
        if (result.ExitCode != 0) throw new InstallerException(Elevation.Tail(result.Combined));
    }

    [SupportedOSPlatform("windows")]
    private static void WindowsUninstallEntry(string exe)
    {
        // CreateSubKey opens an existing key too, so re-running setup overwrites the values in
        // place under the current user's hive.
        using var application = Registry.CurrentUser.CreateSubKey(
            "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\belbetec-installer");
        application.SetValue("DisplayName", "belbetec Installer");
        application.SetValue("DisplayVersion", Versions.Current);
        application.SetValue("Publisher", "belbetec Computer & Software e.U.");
        application.SetValue("DisplayIcon", exe);
        application.SetValue("InstallLocation", Path.GetDirectoryName(exe)!);
        // Both strings quote the installed path and pass the subcommand "entfernen", the quiet one
        // adding "--still".
        application.SetValue("UninstallString", "\"" + exe + "\" entfernen");
        application.SetValue("QuietUninstallString", "\"" + exe + "\" entfernen --still");
        application.SetValue("URLInfoAbout", "https://updates.example");
        application.SetValue("NoModify", 1, RegistryValueKind.DWord);
        application.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Bytes divided by 1024, e.g. 5,242,880 bytes gives 5120.
        application.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024L), RegistryValueKind.DWord);
    }

    [SupportedOSPlatform("windows")]
    private static async Task WindowsTaskAsync(string exe, CancellationToken ct)
    {
        // A GUID in "N" format (32 hex digits) keeps parallel runs from sharing a temp file.
        var xmlFile = Path.Combine(Path.GetTempPath(), "belbetec-installer-aufgabe-" + Guid.NewGuid().ToString("N") + ".xml");
        var account = Environment.UserDomainName + "\\" + Environment.UserName;
        // Written as UTF-16 with its byte order mark; the generated XML depends on whether the
        // process is elevated.
        await File.WriteAllTextAsync(xmlFile, SetupFiles.WindowsTaskXml(exe, account, Environment.IsPrivilegedProcess),
            Encoding.Unicode, ct);
        try
        {
            var result = await ProcessRunner.RunAsync("schtasks.exe",
                ["/Create", "/F", "/TN", "\\belbetec\\belbetec Installer Update", "/XML", xmlFile], ct);
            if (result.ExitCode != 0) throw new InstallerException(Elevation.Tail(result.Combined));
        }
        finally
        {
            // Runs whether schtasks succeeded, failed or threw.
            File.Delete(xmlFile);
        }
    }

    // Linux ---------------------------------------------------------------------------

    private static string ConfigHome =>
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } v
        ? v : Path.Combine(Home, ".config");

    /// <summary>
    /// An empty variable counts as unset here, as it does for ConfigHome.
    /// </summary>
    private static string DataHome =>
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } v
        ? v : Path.Combine(Home, ".local", "share");

    private static string SystemdUserDir => Path.Combine(ConfigHome, "systemd", "user");

    private static string DesktopEntryPath =>
        Path.Combine(DataHome, "applications", "belbetec-installer.desktop");

    private static string IconPath(int size) =>
        Path.Combine(DataHome, "icons", "hicolor", $"{size}x{size}", "apps", "belbetec-installer.png");

    private async Task LinuxTimerAsync(string exe, CancellationToken ct)
    {
        Directory.CreateDirectory(SystemdUserDir);
        // UTF8Encoding(false) writes no byte order mark.
        await File.WriteAllTextAsync(Path.Combine(SystemdUserDir, "belbetec-installer-update.service"),
            SetupFiles.SystemdService(exe), new UTF8Encoding(false), ct);
        // Runs daily at noon plus a random delay of up to one hour; Persistent=true makes systemd
        // catch up a run missed while the machine was off.
        await File.WriteAllTextAsync(Path.Combine(SystemdUserDir, "belbetec-installer-update.timer"),
            "[Unit]\r\n" +
            "Description=belbetec Installer: täglich installierte Programme aktualisieren\r\n\r\n" +
            "[Timer]\r\n" +
            "OnCalendar=*-*-* 12:00:00\r\n" +
            "RandomizedDelaySec=1h\r\n" +
            "Persistent=true\r\n\r\n" +
            "[Install]\r\nWantedBy=timers.target\r\n",
            new UTF8Encoding(false), ct);
        // The unit files are already written at this point, so the message can point to them.
        var systemctl = ProcessRunner.Which("systemctl")
                        ?? throw new InstallerException("systemctl fehlt; die Dateien liegen unter " +
                                                        SystemdUserDir);
        // The daemon-reload result is ignored; only enable, whose --now also starts the timer, is
        // checked.
        await ProcessRunner.RunAsync(systemctl, ["--user", "daemon-reload"], ct);
        var result = await ProcessRunner.RunAsync(systemctl,
            ["--user", "enable", "--now", "belbetec-installer-update.timer"], ct);
        if (result.ExitCode != 0)
            throw new InstallerException("systemctl --user enable: " + Elevation.Tail(result.Combined));
        log.Detail("systemd-Timer belbetec-installer-update.timer aktiv");
    }

    /// <summary>
    /// The start-menu entry and its icons (placeholder art embedded in the library), the files that
    /// RemoveAsync deletes.
    /// </summary>
    private static async Task LinuxDesktopEntryAsync(string exe, CancellationToken ct)
    {
        foreach (var size in IconSizes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(IconPath(size))!);
            await using var icon = typeof(LocalSetup).Assembly.GetManifestResourceStream($"belbetec-installer-{size}.png")!;
            // File.Create truncates an icon left by an earlier run.
            await using var file = File.Create(IconPath(size));
            await icon.CopyToAsync(file, ct);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(DesktopEntryPath)!);
        // Exec quotes the path as systemd does: in double quotes, with \, " and % escaped.
        await File.WriteAllTextAsync(DesktopEntryPath,
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            "Name=belbetec Installer\n" +
            "Comment=Programme von belbetec installieren und aktualisieren\n" +
            "Exec=" + SetupFiles.SystemdQuote(exe) + "\n" +
            "Icon=belbetec-installer\n" +
            "Terminal=false\n" +
            "Categories=Utility;\n",
            new UTF8Encoding(false), ct);
    }

    /// <summary>
    /// A missing file is a no-op, and I/O or permission errors are swallowed so removal continues.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteDir(string dir)
    {
        try
        {
            // Deletes only an empty directory; one with any remaining entry is left in place.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
