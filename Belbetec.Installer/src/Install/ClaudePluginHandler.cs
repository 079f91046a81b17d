/*
 * Installs, verifies and removes a Claude Code plugin package for the current user. Verification
 * extracts the package archive into a staging folder, checks the program file and marketplace.json
 * against the package's ClaudePlugin entry, and checks signatures. Installation repeats that
 * extraction, stops a running old version, and swaps the staged tree into the target. The old tree
 * is kept as a ".alt" folder, and a ".unvollstaendig" marker sits beside the target until plugin
 * registration and setup succeed. A failure after the swap goes to RollBackAsync, and a later
 * SwapInAsync uses the marker and the ".alt" folder to finish a run that was cut off.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;

namespace Belbetec.Installer.Install;

/// <summary>
/// Claude-Code-Plugin aus dem Paket: entpackt das Archiv, legt den Marketplace ab und trägt die Plugins
/// bei Claude Code ein.
/// </summary>
public sealed class ClaudePluginHandler : InstallHandler
{
    public override string Type => "claude-plugin";
    public override IReadOnlyCollection<string> Platforms { get; } = new[] { "windows", "macos", "linux" };

    /// <summary>Nur für den Benutzer, unter dem Claude Code läuft.</summary>
    public override IReadOnlyCollection<string> AllowedScopes { get; } = new[] { "benutzer" };

    /// <summary>
    /// Install and removal both dereference Package.Target and resolve it through TargetPaths, so a
    /// target is required.
    /// </summary>
    public override bool NeedsTarget => true;

    public override string? Problem(Package p) => ManifestValidator.ClaudePluginProblem(p);

    /// <summary>
    /// Only the checks matter here, so the returned root is discarded; InstallAsync calls the same
    /// method again and copies from the root it returns.
    /// </summary>
    public override async Task VerifyAsync(InstallContext ctx, CancellationToken ct)
        => await ExtractAndVerifyAsync(ctx, ct);

    /// <summary>
    /// Entpackt das Archiv in den Arbeitsordner und prüft Programmdatei, Marketplace und Signaturen.
    /// </summary>
    /// <returns>Der Wurzelordner des entpackten Archivs.</returns>
    private async Task<string> ExtractAndVerifyAsync(InstallContext ctx, CancellationToken ct)
    {
        // Staging lives inside the per-run work directory, so the extracted tree never touches the
        // install target.
        string staging = Path.Combine(ctx.WorkDir, "entpackt");
        Directory.CreateDirectory(staging);

        // On Windows the system tar.exe extracts the archive. A non-zero exit becomes an
        // InstallerException carrying the last three lines of output.
        if (ctx.Platform.Platform == Platform.Platforms.Windows)
        {
            ProcessResult result = await UserProcess.RunAsync(SystemPaths.SystemTool("tar.exe"), ["-xf", ctx.File!, "-C", staging], ct);
            if (result.ExitCode != 0)
                throw new InstallerException("Archiv lässt sich nicht entpacken: " + Elevation.Tail(result.Combined, 3));
        }
        else
            FileOps.ExtractZip(ctx.File!, staging);

        // Wurzelordner, falls vorhanden, sonst die Wurzel selbst.
        string root = FileOps.SingleTopDirectory(staging) ?? staging;

        ClaudePluginInfo info = ctx.Package.ClaudePlugin!;
        // installer.json gives the program path with '/' separators, and ProgramPath splits on
        // them, so a name like "bin/tool" resolves correctly on every platform.
        string program = ProgramPath(root, info);
        if (!File.Exists(program))
            throw new VerificationException($"Archiv enthält {info.Program} nicht");

        // The marketplace file must sit in .claude-plugin directly under the archive root found
        // above, not under the staging folder itself.
        string marketplace = Path.Combine(root, ".claude-plugin", "marketplace.json");
        if (!File.Exists(marketplace))
            throw new VerificationException("Archiv enthält keinen Marketplace (.claude-plugin/marketplace.json)");

        try
        {
            // Parse throws JsonException on malformed input, GetProperty throws
            // KeyNotFoundException on a missing key, and GetString or EnumerateArray throw
            // InvalidOperationException on the wrong JSON kind. The catch below turns all three
            // into a VerificationException.
            byte[] bytes = await File.ReadAllBytesAsync(marketplace, ct);
            using JsonDocument doc = JsonDocument.Parse(bytes);
            string actual = doc.RootElement.GetProperty("name").GetString()!;
            HashSet<string> listed = doc.RootElement.GetProperty("plugins").EnumerateArray()
                .Select(p => p.GetProperty("name").GetString()!).ToHashSet();
            // The name must match exactly, and every plugin named in installer.json must be
            // listed; extra plugins in the marketplace are allowed. Example: marketplace "m"
            // listing ["a","b"] with installer.json "m": ["a"] passes, while ["a","c"] fails on
            // "c".
            if (actual != info.Marketplace || !info.Plugins.All(listed.Contains))
                throw new VerificationException($"marketplace.json ({actual}) passt nicht zur installer.json ({info.Marketplace}: {string.Join(", ", info.Plugins)})");
        }
        // Alle Fehlformen als VerificationException.
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new VerificationException("marketplace.json im Archiv ist ungültig: " + ex.Message);
        }

        // Vorab auch die Programme im Paket prüfen.
        await VerifyProgram(root, ctx, ct);
        // The caller uses this root as the copy source for the swap.
        return root;
    }

    /// <summary>
    /// Die eingetragene Programmdatei im entpackten Archiv. installer.json nennt sie relativ zum Wurzelordner.
    /// </summary>
    private static string ProgramPath(string root, ClaudePluginInfo info)
        => Path.Combine([root, .. info.Program.Split('/')]);

    /// <summary>
    /// The order matters. Extraction and checks come before anything at the target changes, and the
    /// old version is stopped before the swap. Registration and setup run only after the swap, and
    /// the marker is removed only at the very end.
    /// </summary>
    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        RefuseRoot();
        UserProcess.EnsureSameUser();
        ClaudePluginInfo info = ctx.Package.ClaudePlugin!;

        // Claude Code is looked up before any file is touched, so a missing claude command aborts
        // with nothing changed.
        string claudePath = FindClaude(ctx.Platform)
            ?? throw new InstallerException("Claude Code ist nicht installiert (kein Kommando claude gefunden). Erst Claude Code installieren, dann erneut versuchen.", 3);
        ClaudeCli claude = new(claudePath, ctx.Log, Run);
        ctx.Log.Info("Claude Code: " + claudePath);

        string target = TargetPaths.Resolve(ctx.Package.Target!, ctx.Package.Scope, ctx.Platform);
        string staged = await ExtractAndVerifyAsync(ctx, ct);
        // Without a previous install record, the new package's plugin info stands in for the old
        // one, so the old program path and its stop and start arguments are taken from the new
        // package.
        ClaudePluginInfo oldInfo = ctx.Previous?.Package.ClaudePlugin ?? info;
        // This is resolved against the target before the swap, so it points at the currently
        // installed program.
        string oldProgram = ProgramPath(target, oldInfo);
        string old = target + ".alt";

        // Läuft die alte Fassung noch, wird sie vor dem Tausch angehalten und bei einem Fehlschlag wieder gestartet.
        bool stopped = false;
        try
        {
            // The old version is stopped only when the package is recorded as installed and its
            // program is actually present.
            if (ctx.Before.Installed && File.Exists(oldProgram))
            {
                List<string>? beforeUpdate = oldInfo.BeforeUpdate;
                if (beforeUpdate is { Count: > 0 })
                {
                    // Set before the stop command runs, so an exception from the stop call itself
                    // also leads to the restart below.
                    stopped = true;
                    // A non-zero exit from the stop command only warns; the swap still goes ahead.
                    ProcessResult result = await Run(oldProgram, beforeUpdate, ct, null);
                    if (result.ExitCode != 0)
                        ctx.Log.Warning($"vor dem Update: {Path.GetFileName(oldProgram)} {string.Join(' ', beforeUpdate)} meldet {result.ExitCode}: {Elevation.Tail(result.Combined, 3)}");
                }
            }
            await SwapInAsync(staged, target, old, ctx.Log);
        }
        catch (Exception) when (stopped)
        {
            // If SwapInAsync fails, it has already moved the old tree back to the target, so the
            // old setup command can start it again.
            await RestartOldAsync(target, oldInfo, ctx);
            throw;
        }

        // This stays null when reading the installed plugins throws. The rollback then treats the
        // list as empty.
        HashSet<string>? pluginsBefore = null;
        // RegisterAsync fills this list, and the rollback restores only the plugins named in it.
        List<string> changed = [];
        try
        {
            pluginsBefore = await claude.InstalledPluginsAsync(ct);
            await claude.RegisterAsync(info, target, ct, changed);

            List<string>? setup = info.Setup;
            if (setup is { Count: > 0 })
            {
                // Setup runs the new program from the target, not from staging.
                ProcessResult result = await Run(ProgramPath(target, info), setup, ct, null);
                if (result.Combined.Length > 0)
                    ctx.Log.Detail(result.Combined);
                // Unlike the stop command, a failing setup is fatal and triggers the full
                // rollback.
                if (result.ExitCode != 0)
                    throw new InstallerException($"{Path.GetFileName(info.Program)} {string.Join(' ', setup)} meldet {result.ExitCode}: {Elevation.Tail(result.Combined, 4)}");
            }
        }
        catch (Exception)
        {
            await RollBackAsync(target, old, info, oldInfo, pluginsBefore, changed, claude, ctx);
            throw;
        }

        // The marker has been present since SwapInAsync started copying. Removing it only here
        // means a crash during registration or setup still makes the next run restore the old
        // tree.
        File.Delete(MarkerOf(target));
        try
        {
            // Failing to delete the backup only warns. The next SwapInAsync finds ".alt" next to a
            // complete target with no marker, and deletes it.
            if (Directory.Exists(old))
                Directory.Delete(old, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ctx.Log.Warning("alter Stand " + old + " ließ sich nicht löschen: " + ex.Message);
        }
        return new InstallResult(false);
    }

    /// <summary>Liegt diese Datei neben dem Ziel, ist ein Tausch nicht zu Ende gekommen.</summary>
    private static string MarkerOf(string target) => target + ".unvollstaendig";

    /// <summary>Plugins gehören zum Claude-Code-Profil des Benutzers – als root landeten sie im Profil von root.</summary>
    private static void RefuseRoot()
    {
        // This check applies only outside Windows, where running with elevated rights would put
        // the plugins in root's profile.
        if (!OperatingSystem.IsWindows() && Elevation.IsPrivileged)
            throw new InstallerException("Claude-Code-Plugins gehören zum Profil des Benutzers: bitte ohne root (ohne sudo) ausführen.");
    }

    /// <summary>Startet die alte Fassung nach einem abgebrochenen Update wieder; Fehler werden nur protokolliert.</summary>
    private async Task RestartOldAsync(string target, ClaudePluginInfo oldInfo, InstallContext ctx)
    {
        // Errors are logged and swallowed, because this runs from catch and finally blocks that
        // rethrow or finish the original failure.
        try
        {
            List<string>? setup = oldInfo.Setup;
            // The old package's setup command is what starts it again. It runs only when the old
            // program exists at the target.
            if (setup is { Count: > 0 } && File.Exists(ProgramPath(target, oldInfo)))
            {
                // CancellationToken.None keeps the restart running even when the install itself
                // was cancelled.
                ProcessResult result = await Run(ProgramPath(target, oldInfo), setup, CancellationToken.None, null);
                if (result.ExitCode != 0)
                    ctx.Log.Error($"alter Stand: {Path.GetFileName(oldInfo.Program)} {string.Join(' ', setup)} meldet {result.ExitCode}: {Elevation.Tail(result.Combined, 3)}");
            }
        }
        catch (Exception ex)
        {
            ctx.Log.Error("alten Stand nicht wieder gestartet: " + ex.Message);
        }
    }

    /// <summary>
    /// Die alte Fassung nach <paramref name="old"/> verschieben und die neue an das Ziel kopieren. Während des
    /// Kopierens liegt die Markierungsdatei neben dem Ziel.
    /// </summary>
    private async Task SwapInAsync(string staged, string target, string old, Log log)
    {
        string marker = MarkerOf(target);
        // Zuerst die Reste eines früheren Laufs aufräumen: Liegt die Markierung noch, wurde das Kopieren
        // abgebrochen und die alte Fassung kommt zurück an das Ziel.
        try
        {
            // The parent folder must exist before the moves, and the marker is written into it.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A marker left behind means an earlier copy or registration did not finish. The
            // target is partial, so it is deleted and ".alt" is moved back. With no ".alt", as
            // after an interrupted first install, the target is simply removed.
            if (File.Exists(marker))
            {
                if (Directory.Exists(target))
                    Directory.Delete(target, recursive: true);
                if (Directory.Exists(old))
                    Directory.Move(old, target);
                File.Delete(marker);
            }
            else if (Directory.Exists(old))
            {
                if (Directory.Exists(target))
                    Directory.Delete(old, recursive: true);
                else
                    Directory.Move(old, target);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InstallerException($"Reste eines früheren Laufs ({target}) sind noch in Benutzung. Bitte Claude Code schließen und erneut versuchen: {ex.Message}");
        }

        // One retry is allowed. If the first move throws IOException, the loop waits
        // SwapRetryDelay (2 s) and tries again with attempt 2. A second IOException fails the
        // filter below, as does any UnauthorizedAccessException, and becomes an
        // InstallerException.
        int attempt = 1;
        while (true)
        {
            try
            {
                // On a first install there is no target, so nothing moves and the loop ends at
                // once.
                if (Directory.Exists(target))
                    Directory.Move(target, old);
                break;
            }
            catch (IOException ex) when (attempt == 1)
            {
                log.Detail($"{target} ist noch in Benutzung ({ex.Message}) – zweiter Versuch");
                await Task.Delay(SwapRetryDelay);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new InstallerException($"{target} ist noch in Benutzung (läuft das Programm noch?). Bitte Claude Code schließen und erneut versuchen: {ex.Message}");
            }
            attempt++;
        }

        // The marker is written after the old tree is moved away and before copying starts, so an
        // interruption from here on is recognised by the next run.
        File.WriteAllText(marker, "");
        try
        {
            // On any copy failure the partial target is removed, the old tree goes back, and the
            // marker is deleted before rethrowing. With no old tree, the target just disappears.
            CopyDirectory(staged, target);
        }
        catch
        {
            if (Directory.Exists(target))
                Directory.Delete(target, recursive: true);
            if (Directory.Exists(old))
                Directory.Move(old, target);
            File.Delete(marker);
            throw;
        }
    }

    /// <summary>
    /// Rückweg, wenn das Eintragen nicht geht: die neue Fassung anhalten, die alte Fassung zurücklegen und die
    /// Plugins wiederherstellen. Gab es keine alte Fassung, wird der Eintrag bei Claude Code zurückgenommen
    /// (<see cref="ClaudeCli.UnregisterAsync"/>) und das Ziel gelöscht.
    /// </summary>
    private async Task RollBackAsync(string target, string old, ClaudePluginInfo info, ClaudePluginInfo oldInfo,
        HashSet<string>? pluginsBefore, IReadOnlyCollection<string> changed, ClaudeCli claude, InstallContext ctx)
    {
        // CancellationToken.None is used so that a cancelled install still rolls back completely.
        CancellationToken ct = CancellationToken.None;

        // The new version is stopped with its own stop arguments. The exit code is ignored and
        // exceptions only reach the detail log.
        List<string>? beforeUpdate = info.BeforeUpdate;
        if (beforeUpdate is { Count: > 0 } && File.Exists(ProgramPath(target, info)))
        {
            try
            {
                await Run(ProgramPath(target, info), beforeUpdate, ct, null);
            }
            catch (Exception ex)
            {
                ctx.Log.Detail("neuen Stand nicht gestoppt: " + ex.Message);
            }
        }

        // No ".alt" means nothing was installed before the swap. The plugins are unregistered
        // against the list read before registration, and the target and marker are deleted.
        if (!Directory.Exists(old))
        {
            try
            {
                await claude.UnregisterAsync(info, target, ct, pluginsBefore ?? []);
            }
            catch (Exception ex)
            {
                ctx.Log.Error("Eintrag bei Claude Code nicht zurückgenommen: " + ex.Message);
            }
            try
            {
                if (Directory.Exists(target))
                    Directory.Delete(target, recursive: true);
                File.Delete(MarkerOf(target));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ctx.Log.Error($"{target} nicht vollständig gelöscht: " + ex.Message);
            }
            return;
        }

        // The new tree is replaced by the old one, and the marker goes only after the move
        // succeeds.
        try
        {
            if (Directory.Exists(target))
                Directory.Delete(target, recursive: true);
            Directory.Move(old, target);
            File.Delete(MarkerOf(target));
            ctx.Log.Warning("Update fehlgeschlagen – der alte Stand wird wiederhergestellt");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Die Markierung bleibt liegen; der nächste Lauf legt die alte Fassung zurück.
            ctx.Log.Error("alten Stand nicht zurückgelegt (der nächste Lauf holt ihn): " + ex.Message);
            // This return skips the plugin restore and the restart below. The marker stays, so the
            // next SwapInAsync moves ".alt" back.
            return;
        }

        try
        {
            try
            {
                // Refreshes the old marketplace name in Claude Code after the old files are back
                // in place.
                await claude.RunAsync(["plugin", "marketplace", "update", oldInfo.Marketplace], ct);
                // Restoring is done only when the earlier plugin list was read and registration
                // recorded changes.
                if (pluginsBefore is not null && changed.Count > 0)
                    await claude.RestorePluginsAsync(changed, pluginsBefore, ct);
            }
            catch (Exception ex)
            {
                ctx.Log.Error("Plugins nicht vollständig wiederhergestellt: " + ex.Message);
            }
        }
        finally
        {
            // Die alte Fassung wird in jedem Fall wieder gestartet.
            await RestartOldAsync(target, oldInfo, ctx);
        }
    }

    /// <summary>
    /// Directories are created first, so empty folders are copied too. File.Copy without overwrite
    /// throws if a file exists, and the callers always copy into a target that was moved away or
    /// deleted.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (string directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(target, Path.GetRelativePath(source, file));
            File.Copy(file, copy);
        }
    }

    /// <summary>
    /// Removal first runs the package's own remove command while the program still exists. It then
    /// unregisters the plugins and finally deletes the target. A failing remove command aborts
    /// before anything is unregistered or deleted.
    /// </summary>
    public async Task RemoveAsync(Package package, PlatformInfo platform, Log log, CancellationToken ct)
    {
        RefuseRoot();
        UserProcess.EnsureSameUser();
        ClaudePluginInfo info = package.ClaudePlugin!;

        string target = TargetPaths.Resolve(package.Target!, package.Scope, platform);
        string program = ProgramPath(target, info);

        List<string>? remove = info.Remove;
        if (remove is { Count: > 0 } && File.Exists(program))
        {
            ProcessResult removed = await Run(program, remove, ct, null);
            if (removed.Combined.Length > 0)
                log.Detail(removed.Combined);
            if (removed.ExitCode != 0)
                throw new InstallerException($"{Path.GetFileName(program)} {string.Join(' ', remove)} meldet {removed.ExitCode}: {Elevation.Tail(removed.Combined, 4)}");
        }

        // Without Claude Code the files are still deleted, and only the plugin entries remain.
        string? claudePath = FindClaude(platform);
        if (claudePath is null)
            log.Warning("Claude Code nicht gefunden – die Plugin-Einträge bleiben stehen (in Claude Code: /plugin)");
        else
            await new ClaudeCli(claudePath, log, Run).UnregisterAsync(info, target, ct);

        // Up to five delete attempts are made. IOException on attempts 1 to 4 waits SwapRetryDelay
        // each time, while a fifth IOException or any UnauthorizedAccessException propagates.
        int attempt = 1;
        while (Directory.Exists(target))
        {
            try
            {
                Directory.Delete(target, true);
            }
            catch (IOException) when (attempt < 5)
            {
                await Task.Delay(SwapRetryDelay, ct);
            }
            attempt++;
        }
        // A marker or ".alt" left over from an interrupted install is cleared along with the
        // target.
        File.Delete(MarkerOf(target));

        if (Directory.Exists(target + ".alt"))
            Directory.Delete(target + ".alt", true);
        log.Info($"{target} gelöscht");
    }

    // Das Finden von Claude Code und die Aufrufe nach außen.
    internal Func<PlatformInfo, string?> FindClaude { get; } = ClaudeCli.Find;
    /// <summary>
    /// By default each call runs as the current user with a five-minute timeout. Every caller here
    /// passes a null environment.
    /// </summary>
    internal Func<string, IReadOnlyList<string>, CancellationToken, IDictionary<string, string>?, Task<ProcessResult>> Run { get; }
        = (file, args, ct, env) => UserProcess.RunAsync(file, args, ct, environment: env, timeout: TimeSpan.FromMinutes(5));

    /// <summary>Prüft die Signatur der Programme im entpackten Archiv.</summary>
    internal Func<string, InstallContext, CancellationToken, Task> VerifyProgram { get; } = VerifyProgramAsync;
    /// <summary>
    /// Checks run in the archive root before anything is installed, so a failure leaves the target
    /// untouched.
    /// </summary>
    private static async Task VerifyProgramAsync(string root, InstallContext ctx, CancellationToken ct)
    {
        // Programmdatei prüfen
        string program = ProgramPath(root, ctx.Package.ClaudePlugin!);
        // On Windows every .exe anywhere in the archive needs a valid Authenticode signature from
        // the expected publisher, not just the registered program.
        if (OperatingSystem.IsWindows())
        {
            // Windows: Authenticode aller Programme im Archiv.
            List<string> exes = Directory.EnumerateFiles(root, "*.exe", SearchOption.AllDirectories).ToList();
            foreach (string exe in exes)
                Authenticode.Verify(exe, "belbetec Computer & Software e.U.");
            ctx.Log.Info($"Signatur von {exes.Count} Programm(en) geprüft");
        }
        else if (ctx.Platform.Platform == Platform.Platforms.MacOs)
        {
            // A failed strict codesign check on the registered program is fatal.
            ProcessResult signature = await ProcessRunner.RunAsync("/usr/bin/codesign", ["--verify", "--strict", program], ct);
            if (signature.ExitCode != 0)
                throw new VerificationException($"Signatur von {Path.GetFileName(program)} ungültig: " + Elevation.Tail(signature.Combined, 2));
            // Notarization is checked separately, and a failure only warns.
            ProcessResult notarization = await ProcessRunner.RunAsync("/usr/bin/codesign", ["--verify", "--strict", "--check-notarization", program], ct);
            if (notarization.ExitCode != 0)
                ctx.Log.Warning("Notarisierung nicht bestätigt (offline?): " + Elevation.Tail(notarization.Combined, 2));
            ctx.Log.Info("Signatur geprüft");
        }
    }

    /// <summary>
    /// SwapInAsync waits this long once before its single retry, and RemoveAsync waits it up to
    /// four times.
    /// </summary>
    internal TimeSpan SwapRetryDelay { get; } = TimeSpan.FromSeconds(2);
}
