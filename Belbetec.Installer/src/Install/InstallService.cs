using System.IO;
using Belbetec.Installer.Model;
using Belbetec.Installer.Net;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.Install;

/// <summary>
/// Der Ablauf eines Produkts, gemeinsam für Erstinstallation, Update und Reparatur.
/// </summary>
public sealed class InstallService(UpdateService service, PlatformInfo platform, Log log, Elevation elevation, InstalledStore? store = null)
{
    private readonly UpdateService service = service;
    private readonly PlatformInfo platform = platform;
    private readonly Log log = log;
    private readonly Elevation elevation = elevation;
    private readonly InstalledStore? store = store;

    public Func<string, string?>? Which { get; init; }

    /// <summary>Startet ein Programm im Benutzerkontext; fehlt der Aufruf, startet UserProcess es direkt.</summary>
    public Func<string, IReadOnlyList<string>, CancellationToken, Task<ProcessResult>>? RunAsUser { get; init; }

    public async Task<InstalledState> DetectAsync(ProductOffer offer, CancellationToken ct) =>
        offer.Package is null ? InstalledState.None : await Detector.DetectAsync(offer.Package, platform, ct, true, Which);

    /// <param name="verifyOnly">laden und prüfen, was installiert würde — installiert nichts, ändert nichts</param>
    /// <param name="values">Antworten auf die Abfragen des Pakets — fehlende nehmen ihre Vorgabe</param>
    /// <param name="userInitiated">vom Benutzer angestoßen, nicht die tägliche Aufgabe: nur dann wird eine eigene Kopie angefasst und ein laufendes Programm beendet</param>
    public async Task<InstallOutcome> InstallAsync(
        ProductOffer offer, bool onlyIfNewer, IProgress<double>? progress,
        CancellationToken ct, bool verifyOnly = false,
        IReadOnlyDictionary<string, string>? values = null,
        bool userInitiated = false, bool stopRunning = true)
    {
        var package = offer.Package;
        if (package is null)
            throw new InstallerException($"{offer.Name} {offer.Version} ist nicht installierbar: {offer.Reason}", 3);

        var state = await Detector.DetectAsync(package, platform, ct, true, Which);

        // Eine Kopie, die der Benutzer selbst hingelegt hat: die tägliche Aufgabe fasst sie nie an, „update“
        // aktualisiert sie über ihr eigenes Update (oder sagt, warum nicht), ebenso der Knopf des Fensters, der
        // nur dort erreichbar ist; „installiere“ legt daneben die eigene Installation des Installers an.
        if (state.OutsideInstaller && !verifyOnly)
        {
            if (!userInitiated)
            {
                log.Info($"{offer.Name} {state.Version} liegt als eigene Kopie unter {state.Location}; der belbetec Installer aktualisiert sie nicht.");
                return new InstallOutcome(InstallStatus.OutsideInstaller, state.Version);
            }
            if (onlyIfNewer || package.Detection?.InPathUpdate is { Count: > 0 } && offer.Release.Latest
                && state.Version is not null && Versions.Compare(state.Version, offer.Version) < 0)
                return await OwnCopyAsync(offer, package, state, ct);
            log.Info($"{offer.Name}: eigene Kopie unter {state.Location} bleibt, der belbetec Installer legt eine eigene Installation an");
        }
        else if (state.Installed && !state.OutsideInstaller && package.SelfUpdating && !verifyOnly)
        {
            log.Info($"{offer.Name} {state.Version} aktualisiert sich selbst – nichts wird angerührt");
            return new InstallOutcome(InstallStatus.SelfUpdating, state.Version);
        }
        // Equal versions count as current; without onlyIfNewer the same or an older version is
        // installed on purpose (reinstall, going back).
        else if (onlyIfNewer && state.Installed && state.Version is not null && Versions.Compare(state.Version, offer.Version) >= 0)
        {
            log.Info($"{offer.Name} {state.Version} ist aktuell");
            return new InstallOutcome(InstallStatus.AlreadyCurrent, state.Version);
        }

        var handler = Handlers.Find(package.Type) ?? throw new InstallerException($"typ \"{package.Type}\" kennt dieser Installer nicht", 3);
        // Before anything is fetched: the caller starts the elevated copy, which runs this again.
        if (!verifyOnly && handler.NeedsElevatedProcess(package, platform) && !Elevation.IsPrivileged)
        {
            log.Info($"{offer.Name}: die Installation braucht Adminrechte");
            return new InstallOutcome(InstallStatus.NeedsElevatedRestart, state.Version);
        }
        // pruefe fragt nichts ab; die Werte prüft erst die Installation, dann aber vor dem Laden.
        var resolved = verifyOnly ? new Dictionary<string, string>() : PromptValues.Resolve(package, values);

        var workDir = CreateWorkDir();
        try
        {
            // Every exit below runs the finally block, so the work directory is removed even on
            // failure or cancellation. Size and SHA-256 come from the signed manifest.
            string? file = null;
            if (handler.NeedsFile)
            {
                file = Path.Combine(workDir, package.File!);
                await new Downloader(log).DownloadVerifiedAsync(service, offer.File.Url!, package.Size!.Value, package.Sha256!, file, progress, ct);
                if (handler.VerifyFileSignature)
                    await VerifyFileSignatureAsync(file, ct);
            }
            var extras = new Dictionary<string, string>();
            foreach (var extra in package.ExtraFiles ?? [])
            {
                var url = offer.Release.Files.Find(f => f.Name == extra.File)?.Url
                          ?? throw new VerificationException($"{extra.File} fehlt im Release {offer.Version}");
                extras[extra.File] = Path.Combine(workDir, extra.File);
                await new Downloader(log).DownloadVerifiedAsync(service, url, extra.Size, extra.Sha256, extras[extra.File], progress, ct);
            }

            var previous = store?.Load(offer.Project, log);
            // The handlers unpack anew in InstallAsync, so VerifyAsync gets a work dir of its own.
            InstallContext Context(string dir) => new()
            {
                Offer = offer, Platform = platform, Service = service, Log = log, Elevation = elevation,
                WorkDir = dir, File = file, ExtraFiles = extras, Values = resolved, Before = state, Previous = previous,
                LogDirectory = Path.GetDirectoryName(log.FilePath) ?? Log.DefaultDirectory(),
                // Only a run the user started may stop a running program; the daily task never does.
                StopRunning = userInitiated && stopRunning,
            };
            await handler.VerifyAsync(Context(Directory.CreateDirectory(Path.Combine(workDir, "pruefung")).FullName), ct);
            if (verifyOnly)
            {
                log.Info($"{offer.Name} {offer.Version} geprüft ({package.Type}) – nichts installiert");
                return new InstallOutcome(InstallStatus.Verified, offer.Version);
            }

            var ctx = Context(workDir);
            InstallResult result;
            try
            {
                result = await handler.InstallAsync(ctx, ct);
            }
            catch (ProgramRunningException e) when (!ctx.StopRunning)
            {
                log.Warning($"{offer.Name}: {e.Message}");
                return new InstallOutcome(InstallStatus.NotApplied, state.Version, false, e.Message);
            }
            store?.Save(offer);

            // Only what the manifest's rule finds counts, not a copy elsewhere in PATH.
            var after = await Detector.DetectAsync(package, platform, ct, false);
            if (after.Installed)
            {
                log.Info($"{offer.Name} ist jetzt als Version {after.Version ?? offer.Version} vorhanden");
                return new InstallOutcome(InstallStatus.Installed, after.Version ?? offer.Version, result.RebootRequired);
            }
            log.Warning($"{offer.Name}: Installer meldet Erfolg, aber das Zielprogramm wurde nicht gefunden");
            return new InstallOutcome(InstallStatus.Installed, null, result.RebootRequired,
                "Die Installation meldet Erfolg, das Programm wird aber nicht gefunden.");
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
            return new InstallOutcome(InstallStatus.AlreadyCurrent, own.Version);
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
            return new InstallOutcome(InstallStatus.OutsideInstaller, own.Version ?? offer.Version);
        }

        var before = own.Version;
        log.Info($"{offer.Name}: eigene Kopie {own.Version} → {offer.Version}, starte {Path.GetFileName(own.Location)} {string.Join(' ', args)}");
        // Without RunAsUser, the update runs through UserProcess with a five-minute limit.
        var run = RunAsUser ?? ((file, v, token) => UserProcess.RunAsync(file, v, token, timeout: TimeSpan.FromMinutes(5)));
        var result = await run(own.Location!, args, ct);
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
        string? note = null;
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
    Authenticode.Verify(file, "belbetec Computer & Software e.U.");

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
