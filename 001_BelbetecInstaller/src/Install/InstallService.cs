using System.IO;
using Belbetec.Installer.Extract;
using Belbetec.Installer.Model;
using Belbetec.Installer.Net;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Policy;
using Belbetec.Installer.Security;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.Install;

/// <summary>
/// Der Ablauf eines Produkts, gemeinsam für Erstinstallation, Update und Reparatur.
/// </summary>
public sealed class InstallService(UpdateService service, PlatformInfo platform, Log log, Elevation elevation, InstalledStore store = null)
{
    private readonly UpdateService service = service;
    private readonly PlatformInfo platform = platform;
    private readonly Log log = log;
    private readonly Elevation elevation = elevation;
    private readonly InstalledStore store = store;

    public Func<string, string> Which { get; init; }

    /// <summary>Startet ein Programm im Benutzerkontext; fehlt der Aufruf, startet UserProcess es direkt.</summary>
    public Func<string, IReadOnlyList<string>, CancellationToken, Task<ProcessResult>> RunAsUser { get; init; }

    public async Task<InstalledState> DetectAsync(ProductOffer offer, CancellationToken ct) =>
        offer.Package is null ? InstalledState.None : await Detector.DetectAsync(offer.Package, platform, ct, true, Which);

    /// <param name="verifyOnly">nur klären, ob etwas zu laden ist — lädt nichts, installiert nichts</param>
    /// <param name="values">gewählte Werte für eigenständige Optionen — fehlende nimmt das Programm wie abgefragt</param>
    /// <param name="adoptOwnCopy">eine vorhandene eigene Kopie über ihr eigenes Update aktualisieren</param>
    public async Task<InstallOutcome> InstallAsync(
        ProductOffer offer, bool onlyIfNewer, IProgress<double> progress,
        CancellationToken ct, bool verifyOnly = false,
        IReadOnlyDictionary<string, string> values = null,
        bool adoptOwnCopy = false, bool stopRunning = true)
    {
        var package = offer.Package;
        if (package is null)
            return await service.RunMetaAsync(offer.ProductId, offer.NewestExpected, offer.Release.ChannelId, ct);

        var state = await Detector.DetectAsync(package, platform, ct, true, Which);

        if (adoptOwnCopy && state.IsInstalled)
            return await OwnCopyAsync(offer, package, state, ct);

        // Wird das Programm nicht auf das Update vorbereitet, braucht es kein Paket:
        // die eigene Kopie besagt nur noch, ob und welche Fassung da ist.
        if (verifyOnly && !stopRunning && state.IsInstalled)
        {
            // This is the same "equal or newer is current" rule as the full path, but only under
            // onlyIfNewer. Without it, an installed own copy is always reported as updating on
            // start.
            if (onlyIfNewer && state.Version is not null && Versions.Compare(offer.Version, state.Version) <= 0)
            {
                log.Info($"{offer.Name} {state.Version} ist aktuell (eigene Kopie: {state.Location})");
                return new InstallOutcome(InstallStatus.AlreadyCurrent, state.Version, false, null);
            }

            log.Info($"{offer.Name} übernimmt das Update beim Start (eigene Kopie: {state.Location})");
            return new InstallOutcome(InstallStatus.UpdatesInUse, state.Version, false, null);
        }

        // With onlyIfNewer any detected copy counts as installed. Otherwise only a copy that is
        // healthy or of unknown health counts, so a damaged copy of the same version falls through
        // and gets reinstalled as a repair.
        var installed = onlyIfNewer ? state.IsInstalled : state.IsInstalled && state.HealthyOrUnknown;
        // Equal versions count as current. A detected copy without a version never short-circuits
        // here and goes on to the download path.
        if (installed && state.Version is not null && Versions.Compare(state.Version, offer.Version) >= 0)
        {
            log.Info($"{offer.Name} {state.Version} ist aktuell");
            return new InstallOutcome(InstallStatus.AlreadyCurrent, state.Version, false, null);
        }

        // Was versteckt liegt, fasst der Installer nicht an — eine zweite Kopie entstünde.
        if (state.Visible is not null && !stopRunning)
        {
            var message = $"{offer.Name} ist eingerichtet, taucht aber nicht auf dem Rechner auf (das Installationsprogramm richtet es nicht ein)."
                        + $" Installiert wird nur, was angezeigt wird: {state.Visible.Path}";
            log.Warning($"{offer.Name}: {state.Evidence.FirstOrDefault() ?? "liegt versteckt vor"} — nichts wird angerührt");
            return new InstallOutcome(InstallStatus.Hidden, null, false, message);
        }

        if (verifyOnly)
        {
            // The release counts as latest when the version found is at least the offered version,
            // for example found 2.4 against offered 2.4.
            var latest = Versions.Compare(offer.Release.VersionFound, offer.Version) >= 0;
            var repair = latest && !package.IsAnchor;
            var noDevice = Prerequisites.NoDevice(offer.Product, platform.Machine.TpmPresent,
                cmos: Catalog.FindInventory(offer.Machine, "cmos_battery") is { Status: InventoryState.Ok });
            if (noDevice is not null)
            {
                log.Info($"{offer.Name} entfällt: {noDevice}");
                return new InstallOutcome(InstallStatus.NotInstalled, state.Version, false, noDevice);
            }

            // An installed product needs the package only as a repair, which is latest and not an
            // anchor. A missing product needs it if the package is download-only or the release is
            // latest.
            var installNeeded = state.IsInstalled ? repair : package.IsDownloadOnly() || latest;
            // Unmet inventory prerequisites block the offer unless the catalog still finds a
            // qualifying entry for this machine.
            var offered = installNeeded && (!Prerequisites.UnmetByInventory(offer.Product).Any()
                || Catalog.Qualifying(offer.Product, offer.Machine) is not null);
            if (offered)
            {
                log.Info($"{offer.Name}: Paket wird geladen — das eigentliche Ziel ist unbeschädigt");
                return new InstallOutcome(InstallStatus.NotInstalled, state.Version, false, null, LoadsPackage: true);
            }

            log.Info(installed
                ? $"{offer.Name} {state.Version} ist aktuell"
                : $"{offer.Name} {offer.Version} ist für diesem Gerät nicht verfügbar");
            return new InstallOutcome(installed ? InstallStatus.AlreadyCurrent : InstallStatus.NotInstalled, state.Version);
        }

        var workDir = CreateWorkDir();
        try
        {
            // Every exit below runs the finally block, so the work directory is removed even on
            // failure or cancellation.
            var response = await service.CreateDownloadAsync(offer, ct);
            var handler = InstallHandlerFactory.For(package, platform, Which);
            string localFile = null;

            if (response.Download is not null)
            {
                var staged = Path.Combine(workDir, response.Download.FileName);
                await new Downloader(log).DownloadVerifiedAsync(response.Download, staged, package.IsAnchor, progress, ct);
                // The handler is chosen again with the downloaded file name, because the first
                // choice, made without it, may not match the actual file type.
                handler = InstallHandlerFactory.For(package, platform, Which, response.Download.FileName);
                if (handler.RequiresAdmin)
                {
                    // The signature is checked before staging, so only a file from the expected
                    // publisher reaches the elevated side. Without admin rights the file is never
                    // staged and localFile stays null.
                    await VerifyFileSignatureAsync(staged, ct);
                    localFile = elevation.Stage(staged);
                }
                else
                    log.Warning($"{handler.DisplayName} hat keine Signatur und nicht die vom Betreiber vorgesehene Rolle — unverpackt, nicht installiert");
            }

            var command = await handler.BuildAsync(response, workDir, localFile, ct, values, Catalog.Entry(offer.Product.Id), stopRunning);
            log.Info($"{offer.Name}: {command.PlanSummary}");

            InstallResult result;
            var refusedHere = false;
            // The elevated route is used only when the command runs on its own, needs admin rights
            // and the process is not already admin. Every other case runs the command directly in
            // this process.
            if (command.ActsAlone && handler.RequiresAdmin && elevation.Mode != Elevation.ElevationMode.AlreadyAdmin)
            {
                var files = new List<ExtraFile>();
                // Extra files are staged one after another before the elevated run, because the
                // run receives the collected list. An empty Extras list passes null instead of an
                // empty array.
                foreach (var extra in command.Extras)
                    await extra.StageAsync(extra.Location, platform, elevation, files, Which, line => log.Detail($"{command.DisplayName}: {line}"), ct);

                // Any architecture other than Arm64 is mapped to "amd64".
                result = await elevation.RunHandlerAsync(platform.Machine.Architecture == CpuArch.Arm64 ? "arm64" : "amd64", new(
                    command.Run.FileName, command.Run.Arguments, command.Run.VisibleOnDesktop,
                    progress == null ? null : f => progress.Report(f),
                    state => log.Info($"{command.DisplayName}: {state}"),
                    line => log.Detail($"{command.DisplayName}: {line}"),
                    command.Extras.Count == 0 ? null : files.ToArray()), ct);
                if (result.FinalState is "stop_failed")
                {
                    foreach (var msg in result.Stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        log.Info($"{command.DisplayName}: {msg.Trim()}");
                    log.Warning($"{command.DisplayName}: wird vor {offer.Name} beendet und danach nicht wieder gestartet");
                }
                foreach (var warning in Refusal.Notes(result.Stderr))
                    log.Info($"{command.DisplayName}: {warning}");
                // Notes are logged before the refusal is evaluated, so they appear even when the
                // service refuses.
                var refused = Refusal.Evaluate(result.Stderr, result.ExitCode);
                if (refused is not null)
                {
                    refusedHere = true;
                    // The exit code is forced to -2 so a refusal can never be treated as success
                    // below. refusedHere then changes the message and clears UnexpectedExitCode.
                    result = result with { ExitCode = -2 };
                    log.Warning($"{command.DisplayName}: Service hat die Installation verweigert, das Setup selbst wurde nicht gestartet");
                }
            }
            else
            {
                if (command.ActsAlone) log.Info($"{command.DisplayName}: läuft ohne Erhöhung — das Programm ist bereits erhöht oder braucht sie nicht");
                result = await command.Run.RunAsync(line => log.Detail($"{command.DisplayName}: {line}"), progress, ct);
            }

            // Detection is repeated for up to 45 seconds, because the target may appear with a
            // delay after the setup exits.
            var after = await Detector.WaitForTargetAsync(package, platform, TimeSpan.FromSeconds(45), ct, Which);

            // A clean exit is still a mismatch if the expected version is newer than the one
            // detected. With onlyIfNewer the expected version is the offered one; otherwise it is
            // the command's display version. For example, expecting 3.1 and finding 3.0 gives
            // VersionMismatch.
            if (result.ExitCode == 0 && after.IsInstalled
                && Versions.Compare(onlyIfNewer ? offer.Version : command.DisplayVersion, after.Version) > 0)
            {
                log.Warning($"{offer.Name}: der Lauf endete ohne Fehlermeldung, hinterließ aber {after.Version} — noch nicht angekommen");
                return new InstallOutcome(InstallStatus.VersionMismatch, after.Version, false,
                    $"Eingerichtet sind {after.Version}, angekommen waren {command.DisplayVersion} (Version von fwupd gelesen).");
            }

            // The third outcome argument is true only on this branch. The version is included only
            // if the target was detected.
            if (result.ExitCode == 0 && (handler.TerminalOnline || result.Online))
                return new InstallOutcome(InstallStatus.Installed, after.IsInstalled ? after.Version : null, true);

            if (result.ExitCode == 0)
            {
                // Download-only packages leave nothing to detect, so success is reported without a
                // version.
                if (package.IsDownloadOnly())
                    return new InstallOutcome(InstallStatus.Installed, null);

                if (after.IsInstalled)
                {
                    log.Info($"{offer.Name} ist jetzt als Version {after.Version} vorhanden");
                    return new InstallOutcome(InstallStatus.Installed, after.Version);
                }

                log.Warning($"{offer.Name}: Installer meldet Erfolg, aber das Zielprogramm wurde nicht gefunden");
                return new InstallOutcome(InstallStatus.TargetNotFound, null, false, after.Evidence.FirstOrDefault());
            }

            var how = refusedHere ? "abgelehnt" : "mit Fehler beendet";
            var notes = Refusal.Notes(result.Stderr).ToList();
            // The last note is preferred as the error detail; without notes the exit code is used,
            // for example "Exit -2".
            var detail = notes.Count > 0 ? notes.Last() : $"Exit {result.ExitCode}";
            return new InstallOutcome(InstallStatus.Failed, after.Version, UnexpectedExitCode: !refusedHere,
                Error: $"{command.DisplayName} hat die Installation {how} — {detail}");
        }
        finally
        {
            DeleteWorkDir(workDir);
        }
    }

    /// <summary>
    /// Aktualisiert eine Kopie, die nicht über den Installer eingerichtet wurde, über ihren eigenen
    /// Update-Aufruf und prüft danach, welche Version erkannt wird.
    /// </summary>
    private async Task<InstallOutcome> OwnCopyAsync(
        ProductOffer offer, Package package, InstalledState own, CancellationToken ct)
    {
        if (own.Version is not null && Versions.Compare(offer.Version, own.Version) <= 0)
        {
            log.Info($"{offer.Name} {own.Version} ist aktuell (eigene Kopie: {own.Location})");
            return new InstallOutcome(InstallStatus.AlreadyCurrent, own.Version, false, null);
        }

        // The own copy is updated only when its version is known, the package defines in-place
        // update arguments, and the offered release is the latest. Otherwise nothing runs.
        if (own.Version is null || package.Detection?.InPathUpdate is not { Count: > 0 } args || !offer.Release.Latest)
        {
            log.Info($"{offer.Name} {own.Version} liegt als eigene Kopie unter {own.Location}. Sie kam nicht über den belbetec Installer, "
                   + (own.Version is not null && package.Detection?.InPathUpdate is { Count: > 0 }
                       ? "sie aktualisiert sich nur auf die neueste Version."
                       : "er aktualisiert sie nicht. Mit „installiere“ legt er eine eigene Installation an."));
            // When no version was detected, the offered version is reported instead.
            return new InstallOutcome(InstallStatus.OutsideInstaller, own.Version ?? offer.Version, false, null);
        }

        var before = own.Version;
        log.Info($"{offer.Name}: eigene Kopie {own.Version} → {offer.Version}, starte {Path.GetFileName(own.Location)} {string.Join(' ', args)}");
        // Without RunAsUser, the update runs through UserProcess with a five-minute limit.
        var run = RunAsUser ?? ((file, v, token) => UserProcess.RunAsync(file, v, token, null, TimeSpan.FromMinutes(5), false));
        var result = await run(own.Location, args, ct);
        if (result.Combined.Length > 0)
            log.Detail(result.Combined);

        if (result.ExitCode != 0)
        {
            var detail = $"Die eigene Kopie unter {own.Location} ließ sich nicht aktualisieren (ihr Update meldet Fehler {result.ExitCode}). "
                       + $"Bitte selbst ausführen: {Path.GetFileName(own.Location)} {string.Join(' ', args)}";
            log.Warning($"{offer.Name}: {detail}");
            // A failed own update reports the version from before the attempt, since nothing was
            // re-detected.
            return new InstallOutcome(InstallStatus.OutsideInstaller, before, false, detail);
        }

        var after = await Detector.DetectAsync(package, platform, ct, true, Which);
        string note = null;
        // A copy with no detected version after the update counts as not updated, the same as a
        // lower version.
        if (after.Version is null || Versions.Compare(after.Version, offer.Version) < 0)
        {
            note = "Update nicht übernommen: erkannt wird Version " + (after.Version ?? "unbekannt") + " statt " + offer.Version;
            log.Warning(note);
        }
        else
            log.Info($"{offer.Name} {after.Version} aktualisiert (eigene Kopie)");
        // The status stays UpdatedOwnCopy even when the update did not take effect; only the note
        // tells the two apart.
        return new InstallOutcome(InstallStatus.UpdatedOwnCopy, after.Version ?? offer.Version, false, note);
    }

    /// <summary>Prüft die Authenticode-Signatur der Datei auf den erwarteten Herausgeber.</summary>
    private async Task VerifyFileSignatureAsync(string file, CancellationToken ct) =>
    Authenticode.Verify(file, "Contoso Ltd.");

    private static string CreateWorkDir()
    {
        // A fresh GUID in "N" format gives each run its own folder, so parallel runs do not share
        // files.
        var dir = Path.Combine(Path.GetTempPath(), "belbetec-installer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private void DeleteWorkDir(string dir)
    {
        try
        {
            // Attributes are reset first, because a recursive delete fails on read-only files.
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(dir, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.Detail($"Arbeitsordner {dir} ließ sich nicht löschen: {e.Message}");
        }
    }
}
