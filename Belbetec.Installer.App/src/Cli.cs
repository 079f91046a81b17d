/*
 * Parses the command line into an Options object and answers help and version requests without
 * opening a Session. Every other verb opens a Session and is sent to one async command method,
 * which returns the process exit code. The commands share that Session (catalogue, installer,
 * uninstaller, self-update, setup, log) and the parsed Options. Log messages go to the console
 * through Print unless --json is set; in that case results are written with WriteJson using
 * source-generated type info. Install and update paths can hand the run to a newer installer copy
 * or to an elevated copy and pass on its exit code. Run maps exceptions to exit codes.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Belbetec.Installer.Install;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Service;

namespace Belbetec.Installer.App;

/// <summary>
/// Command-line use, essential for IT deployment: same catalog, same verification, no dialogs.
/// Exit codes: 0 ok, 3010 ok with reboot, 1 error, 2 usage, 3 not found/not installable,
/// 4 verification failed, 1223 cancelled or elevation refused.
/// </summary>
internal static class Cli
{
    /// <summary>
    /// Parse errors are caught on their own because no Session exists yet. They print the message
    /// and a help hint to stderr and return the exception's code, which is 2 for every error thrown
    /// by Parse and Next.
    /// </summary>
    public static int Run(string[] args)
    {
        Options options;
        try { options = Parse(args); }
        catch (InstallerException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine("Hilfe: belbetec-installer hilfe");
            return ex.ExitCode;
        }

        // Help and version need no Session, no log and no network, so they are answered before any
        // of these exist.
        switch (options.Command)
        {
            case null: case "hilfe": case "help": case "-h": case "/?": case "--help":
                Console.WriteLine(
                    $"""
                    belbetec Installer {Versions.Current}

                    Aufruf:
                      belbetec-installer                                    Oberfläche
                      belbetec-installer liste                              verfügbare Programme für dieses System
                      belbetec-installer status                             was ist installiert, in welcher Version
                      belbetec-installer versionen <produkt>                veröffentlichte Versionen
                      belbetec-installer installiere <produkt> [--version <v>]
                      belbetec-installer update <produkt> | --alle
                      belbetec-installer pruefe <produkt> [--version <v>]   laden und alles prüfen, nichts installieren
                      belbetec-installer deinstalliere <produkt>            Programm entfernen (fragt nach, mit --still nicht)
                      belbetec-installer selbst-update                      neue Version des Installers laden und prüfen
                      belbetec-installer einrichten                         Installer einrichten: Startmenü, tägliche Updates
                      belbetec-installer entfernen                          Einrichtung entfernen (Programme bleiben)

                    Schalter:
                      --still            keine Rückfragen (für die IT-Verteilung)
                      --json             Ausgabe als JSON
                      --ohne-einrichten  nicht einrichten und eine bestehende Einrichtung nicht ändern
                      --wert <name>=<w>  Angabe für Programme mit Abfragen, z. B. --wert code=ABC123
                                         (geheime Angaben sonst verdeckt abgefragt, mit --still Pflicht)
                      --hintergrund      tägliche Aufgabe: nichts, was Adminrechte braucht
                      --quelle <url>     anderer Update-Dienst (nur zum Testen; Signaturen gelten trotzdem)

                    Rückgabewerte: 0 ok, 3010 ok mit Neustart, 1 Fehler, 2 Aufruf falsch,
                    3 nicht gefunden/nicht installierbar, 4 Prüfung fehlgeschlagen, 1223 Adminrechte abgelehnt.
                    Protokolle: {Log.DefaultDirectory()}
                    """);
                // With no command word the help text is still printed, but the run counts as a
                // usage error (2); an explicit help request returns 0.
                return options.Command is null ? 2 : 0;

            // "--version" as the first word reaches this case because Parse only reads it as an
            // option once a verb is set.
            case "--version": case "version":
                Console.WriteLine(Versions.Current);
                return 0;
        }

        using var cts = new CancellationTokenSource();
        // Ctrl+C cancels the running command instead of ending the process.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        // The session is declared outside the try so the catch blocks can name its log file and
        // finally can dispose it. It stays null if the Session constructor throws, hence the s?.
        // accesses below.
        Session? s = null;
        try
        {
            // Log messages are printed unless the output is JSON.
            s = new Session(includeSelf: false, options.Silent, options.Source);
            if (!options.Json) s.Log.Message += Print;
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so the typed catch clauses below match.
            return RunAsync(s, options, cts.Token).GetAwaiter().GetResult();
        }
        // Only Ctrl+C counts as cancelled; any other cancellation is a failure below.
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            Console.Error.WriteLine("abgebrochen");
            return 1223;
        }
        catch (InstallerException ex)
        {
            // The log receives the full exception text, including the stack, while the user sees
            // only the message, as plain text or as a JSON result.
            s?.Log.Detail("Fehler: " + ex);
            if (options.Json)
                WriteJson(new ResultView { Ok = false, Message = ex.Message, LogFile = s?.Log.FilePath },
                    JsonContext.Default.ResultView);
            else
                Console.Error.WriteLine("Fehler: " + ex.Message);
            return ex.ExitCode;
        }
        catch (Exception ex)
        {
            // Unexpected exceptions always give exit code 1. The full text goes to the log, and
            // the log path is printed when the session got far enough to have one.
            s?.Log.Error(ex.ToString());
            Console.Error.WriteLine("Unerwarteter Fehler: " + ex.Message);
            var file = s?.Log.FilePath;
            if (file != null) Console.Error.WriteLine("Protokoll: " + file);
            return 1;
        }
        finally { s?.Dispose(); }
    }

    // ---- command line --------------------------------------------------------

    private sealed class Options
    {
        /// <summary>
        /// The first word that is not a recognised switch; null when the command line has none.
        /// </summary>
        public string? Command;
        public List<string> Positional { get; } = [];
        /// <summary>
        /// Names from --wert and --intern-werte, compared case-sensitively; a later entry for the
        /// same name overwrites an earlier one.
        /// </summary>
        public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
        // The whole command line, so a self-update can be rerun under the newer installer
        // with the same request instead of being dropped. Empty until Parse() fills it.
        public string[] Raw = [];

        public string? Version, Source;
        /// <summary>
        /// Elevated and FromNewer are only set by the internal switches --intern-erhoeht and
        /// --intern-neu.
        /// </summary>
        public bool Silent, Json, All, Elevated, FromNewer, Background, NoSetup;
    }

    /// <summary>
    /// A single left-to-right pass, so switches may come before or after the verb. Before a verb,
    /// even an unknown "--x" becomes the command. For example, "--foo liste" sets Command "--foo"
    /// and Positional ["liste"], which RunAsync then rejects as an unknown command.
    /// </summary>
    private static Options Parse(string[] args)
    {
        var o = new Options { Raw = args };
        for (int i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            switch (arg)
            {
                // only after the verb; as the first word, "--version" is the verb itself
                case "--version" when o.Command is not null:
                    // For example, "installiere app --version 1.2" sets Version to "1.2" and
                    // Positional to ["app"].
                    o.Version = Next(args, ref i, arg);
                    break;
                case "--quelle":
                    o.Source = Next(args, ref i, arg);
                    break;
                case "--silent": case "--still":
                    o.Silent = true;
                    break;
                case "--json":
                    o.Json = true;
                    break;
                case "--alle":
                    o.All = true;
                    break;
                case "--intern-erhoeht":
                    o.Elevated = true;
                    break;
                case "--intern-neu":
                    // Set after handing over to a newer installer, so that if even that
                    // copy treats its own installation as newer, we stop instead of
                    // bouncing between the two.
                    o.FromNewer = true;
                    break;
                // The daily task has no one to answer questions, so it implies --still.
                case "--hintergrund":
                    o.Background = true;
                    o.Silent = true;
                    break;
                case "--ohne-einrichten":
                    o.NoSetup = true;
                    break;
                case "--wert":
                    // The value is split at the first '=', so it may itself contain '=':
                    // "code=A=B" gives name "code" and value "A=B". eq <= 0 rejects both a missing
                    // '=' and an empty name such as "=x".
                    string value = Next(args, ref i, arg);
                    int eq = value.IndexOf('=');
                    if (eq <= 0) throw new InstallerException("--wert erwartet name=wert", 2);
                    o.Values[value[..eq]] = value[(eq + 1)..];
                    break;
                case "--intern-werte":
                    // Entries from the values file are merged in command-line order with --wert
                    // values; whichever comes later wins for a name.
                    foreach (var (k, v) in Session.ReadValuesFile(Next(args, ref i, arg)))
                        o.Values[k] = v;
                    break;
                default:
                    if (arg.StartsWith("--", StringComparison.Ordinal) && o.Command is not null)
                        throw new InstallerException("unbekannter Schalter " + arg, 2);
                    if (o.Command is null) o.Command = arg;
                    else o.Positional.Add(arg);
                    break;
            }
        }
        return o;
    }
    /// <summary>
    /// Advances i past the consumed value so the loop does not read it again. A value that starts
    /// with "--" is taken as it is. When the switch is the last argument, this throws a usage
    /// error.
    /// </summary>
    private static string Next(string[] args, ref int i, string name)
    {
        if (i + 1 >= args.Length) throw new InstallerException(name + " braucht einen Wert", 2);
        return args[++i];
    }

    // ---- commands ------------------------------------------------------------

    private static async Task<int> RunAsync(Session s, Options o, CancellationToken ct)
    {
        // Setup learns whether it runs inside the daily task before any refresh or setup call uses
        // it.
        s.Setup.InScheduledTask = o.Background;
        // Elevated helpers and --ohne-einrichten leave the setup as it is; einrichten and
        // entfernen change it themselves.
        bool setUp = !o.Elevated && !o.NoSetup && o.Command is not ("einrichten" or "entfernen");
        if (setUp) await s.RefreshSetupAsync(ct);

        switch (o.Command)
        {
            case "einrichten":
                await s.Setup.SetupAsync(ct);
                return 0;
            case "entfernen":
                await s.Setup.RemoveAsync(ct);
                return 0;

            case "liste":
                return await ListAsync(s, o, ct);
            case "status":
                return await StatusAsync(s, o, ct);
            case "versionen":
                // Product(o) is evaluated before the command method is called, so a missing or
                // extra product name fails with 2 before any catalogue or service request.
                return await VersionsAsync(s, o, Product(o), ct);
            case "installiere": case "install":
                return await InstallAsync(s, o, Product(o), o.Version, false, ct);
            case "pruefe":
                return await VerifyAsync(s, o, Product(o), ct);
            case "update":
                // Without --alle, update installs the newest offered version only if it is newer
                // than the installed one. Any --version given is ignored here.
                return o.All ? await UpdateAllAsync(s, o, ct) : await InstallAsync(s, o, Product(o), null, true, ct);
            case "deinstalliere": case "uninstall":
                return await UninstallAsync(s, o, Product(o), ct);
            case "selbst-update":
                return await SelfUpdateAsync(s, o, ct);

            default:
                throw new InstallerException($"unbekannter Befehl \"{o.Command}\"", 2);
        }
    }

    /// <summary>
    /// Exactly one positional word is required; "installiere a b" is rejected as well as a missing
    /// product.
    /// </summary>
    private static string Product(Options o)
    {
        if (o.Positional.Count != 1) throw new InstallerException("genau ein Produkt angeben", 2);
        return o.Positional[0];
    }

    private static async Task<int> ListAsync(Session s, Options o, CancellationToken ct)
    {
        // Catalogue problems are logged as warnings before output, so in JSON mode only the offer
        // list goes to stdout.
        var result = await s.Catalog.ListAsync(ct);
        ReportProblems(s, result);
        if (o.Json)
        {
            WriteJson(result.Offers.Select(ToView).ToList(), JsonContext.Default.ListOfferView);
            return 0;
        }
        if (result.Offers.Count == 0) Console.WriteLine($"Keine Programme für {s.Platform} verfügbar.");
        foreach (var offer in result.Offers)
        {
            // Package is asserted non-null only for installable offers; the other offers show
            // their Reason instead.
            var how = offer.Installable ? $"{offer.Package!.Type}, {offer.Package.Scope}"
                                        : $"nicht installierbar: {offer.Reason}";
            Console.WriteLine($"{offer.Project,-24} {offer.Version,-14} {how}");
        }
        return 0;
    }

    private static async Task<int> StatusAsync(Session s, Options o, CancellationToken ct)
    {
        // Only installable offers are checked. DetectAsync runs once per offer, one after another.
        var result = await s.Catalog.ListAsync(ct);
        ReportProblems(s, result);

        var rows = new List<StatusView>();
        foreach (var offer in result.Offers.Where(x => x.Installable))
        {
            var state = await s.Installer.DetectAsync(offer, ct);
            // UpdateAvailable needs a detected version lower than the offered one, so an
            // installation of unknown version never shows an update. Channel is "vorab" when
            // Channel.IsAhead reports the installed state as ahead of the published version.
            rows.Add(new StatusView
            {
                Product = offer.Project,
                Installed = state.Installed,
                InstalledVersion = state.Version,
                Location = state.OutsideInstaller ? state.Location : null,
                OutsideInstaller = state.OutsideInstaller,
                SelfUpdating = state.Installed && offer.Package!.SelfUpdating,
                LatestVersion = offer.Version,
                UpdateAvailable = state.Installed && state.Version is { } v && Versions.Compare(v, offer.Version) < 0
                    // A copy the user placed themselves counts only where the package
                    // allows updating it in place.
                    && (state.OutsideInstaller
                        ? offer.Package.Detection?.InPathUpdate is { Count: > 0 }
                        : !offer.Package.SelfUpdating),
                // Newer than the newest published version
                Channel = Channel.IsAhead(state, offer.Version, offer.Package.SelfUpdating) ? "vorab" : null,
            });
        }
        // In JSON mode the rows are written as they are; the text table below only formats them.
        if (o.Json) { WriteJson(rows, JsonContext.Default.ListStatusView); return 0; }
        foreach (var r in rows)
        {
            var have = r.Installed ? r.InstalledVersion ?? "installiert" : "-";
            // Only one note is shown, in this order: own copy (with the update hint appended),
            // self-updating, update available, ahead of the published version.
            var note = r.OutsideInstaller ? "  eigene Kopie: " + r.Location
                                              + (r.UpdateAvailable ? ", Update verfügbar" : "")
                     : r.SelfUpdating ? "  aktualisiert sich selbst"
                     : r.UpdateAvailable ? "  Update verfügbar"
                     : r.Channel == "vorab" ? "  neuer als die veröffentlichte Version" : "";
            Console.WriteLine($"{r.Product,-24} {have,-14} neueste {r.LatestVersion}{note}");
        }
        return 0;
    }

    private static async Task<int> VersionsAsync(Session s, Options o, string product, CancellationToken ct)
    {
        // Versions come from the update service's project record, not from the platform-filtered
        // catalogue used by liste and status.
        var project = await s.Service.ProjectAsync(product, ct);
        var rows = project.Versions.Select(v => new VersionView { Version = v.Version, Published = v.Published, Latest = v.Latest }).ToList();
        if (o.Json) { WriteJson(rows, JsonContext.Default.ListVersionView); return 0; }
        foreach (var v in rows)
            Console.WriteLine($"{v.Version,-16} {v.Published:yyyy-MM-dd}{(v.Latest ? "  neueste" : "")}");
        return 0;
    }

    private static async Task<int> SelfUpdateAsync(Session s, Options o, CancellationToken ct)
    {
        // CheckAsync returns null when no newer installer is offered; otherwise DownloadAsync
        // returns a text describing the outcome, which is printed or used as the JSON message.
        var info = await s.SelfUpdate.CheckAsync(ct);
        if (info is null)
        {
            s.Log.Info($"belbetec Installer {Versions.Current} ist aktuell");
            if (o.Json) WriteJson(new ResultView { Ok = true, Product = "installer", Version = Versions.Current, Message = "aktuell", LogFile = s.Log.FilePath }, JsonContext.Default.ResultView);
            return 0;
        }
        var outcome = await s.SelfUpdate.DownloadAsync(info, null, ct);
        if (o.Json) WriteJson(new ResultView { Ok = true, Product = "installer", Version = info.Version, Message = outcome, LogFile = s.Log.FilePath }, JsonContext.Default.ResultView);
        else Console.WriteLine(outcome);
        return 0;
    }

    /// <summary>
    /// The catalogue asks for a newer installer: start the newer copy with the same command
    /// line and pass on its exit code.
    /// </summary>
    private static async Task<int> RerunWithNewerAsync(
        Session s, Options o, InstallerException reason, CancellationToken ct)
    {
        // The copy that was started with --intern-neu asks again for a newer installer; it gives
        // up with the original error.
        if (o.FromNewer)
        {
            // already at the version the updater pointed at; asking again would be a loop
            throw reason;
        }
        s.Log.Info(reason.Message + " – hole die neue Version des Installers");

        // The original command line is passed unchanged plus --intern-neu, so the newer copy
        // parses the same request. This call waits for it to exit.
        var started = await s.StartNewerAsync([.. o.Raw, "--intern-neu"], waitForExit: true, ct);
        // A null result means there is no newer copy to start; the error keeps the original exit
        // code.
        if (started is null)
        {
            // nothing to hand over to
            throw new InstallerException(reason.Message + " Auf updates.belbetec.com gibt es aber keine neuere Version.",
                reason.ExitCode);
        }
        // The exit code is read before the returned object is disposed at the end of the using.
        using (started)
            return started.ExitCode;
    }

    private static async Task<int> InstallAsync(
        Session s, Options o, string product, string? version, bool onlyIfNewer, CancellationToken ct)
    {
        ProductOffer offer;
        try
        {
            // A newer installer can be demanded in two ways, by an exception from LoadAsync or by
            // a flag on the offer; both lead to the same handover.
            offer = await s.Catalog.LoadAsync(product, version, ct);
        }
        catch (NewerInstallerRequiredException ex)
        {
            return await RerunWithNewerAsync(s, o, ex, ct);
        }
        if (offer.NeedsNewerInstaller)
            return await RerunWithNewerAsync(s, o, new NewerInstallerRequiredException(offer.Reason!), ct);
        // Offer warnings are logged before any prompt, so the user sees them before answering.
        foreach (var w in offer.Warnings) s.Log.Warning(w);

        // The values collected here are used for this installation and are also passed to an
        // elevated copy, so that copy does not ask again.
        var preset = await CollectValuesAsync(s, o, offer, ct);
        // Only the daily task passes userInitiated false.
        var outcome = await s.Installer.InstallAsync(offer, onlyIfNewer, null, ct, false, preset,
                                                     userInitiated: !o.Background);

        // NeedsElevatedRestart: the same project, version and values are run again in a copy with
        // administrator rights, and its exit code becomes this run's result.
        if (outcome.Status == InstallStatus.NeedsElevatedRestart)
        {
            // An elevated copy that still reports NeedsElevatedRestart stops here, so it cannot start
            // yet another elevated copy.
            if (o.Elevated) throw new InstallerException("Adminrechte fehlen trotz Neustart", 1);

            var code = await s.RunElevatedCopyAsync(offer.Project, offer.Version, preset, ct);
            s.Log.Info(code is 0 or 3010
                ? $"{offer.Name} {offer.Version} installiert (Protokoll des Laufs mit Adminrechten im selben Ordner)"
                : $"Lauf mit Adminrechten meldet {code} (Protokoll im selben Ordner)");

            // The installer is set up only when the elevated run reports 0 or 3010.
            if (code is 0 or 3010) await SetupIfWantedAsync(s, o, ct);
            if (o.Json) WriteJson(new ResultView { Ok = code is 0 or 3010, Product = offer.Project,
                Version = offer.Version, RebootRequired = code == 3010, LogFile = s.Log.FilePath }, JsonContext.Default.ResultView);
            return code;
        }

        // Only an installation or update that ran sets up the installer.
        if (outcome.Status == InstallStatus.Installed)
            await SetupIfWantedAsync(s, o, ct);

        if (o.Json)
            WriteJson(new ResultView
            {
                Ok = outcome.Status != InstallStatus.NotApplied,
                Product = offer.Project,
                Version = outcome.Version,
                RebootRequired = outcome.RebootRequired,
                Message = outcome.Warning ?? outcome.Status switch
                {
                    InstallStatus.AlreadyCurrent => "aktuell",
                    InstallStatus.OutsideInstaller => "eigene Kopie, nicht angefasst",
                    InstallStatus.UpdatedOwnCopy => "eigene Kopie aktualisiert",
                    InstallStatus.SelfUpdating => "aktualisiert sich selbst, nicht angefasst",
                    _ => "installiert",
                },
                LogFile = s.Log.FilePath,
            }, JsonContext.Default.ResultView);

        // NotApplied gives 1 except in the daily task, where it gives 0, or 3010 when a reboot is
        // pending.
        return outcome.Status == InstallStatus.NotApplied && !o.Background ? 1 : outcome.RebootRequired ? 3010 : 0;
    }

    private static async Task<Dictionary<string, string>> CollectValuesAsync(
        Session session, Options o, ProductOffer offer, CancellationToken ct)
    {
        // A copy is made, so answers typed in at the prompt do not change Options.Values.
        var values = new Dictionary<string, string>(o.Values, StringComparer.Ordinal);
        var prompts = offer.Package?.Prompts;
        // Nothing is asked when the package has no prompts, with --still, or when input is
        // redirected; only the values already given are returned.
        if (prompts is not { Count: > 0 } || o.Silent || Console.IsInputRedirected) return values;

        // A product that updates itself needs no answers once this installer has installed it.
        if (offer.Package!.SelfUpdating)
        {
            // The prompts are skipped only when this installer's own installation is detected; a
            // copy the user placed themselves still gets asked.
            var current = await session.Installer.DetectAsync(offer, ct);
            if (current is { Installed: true, OutsideInstaller: false }) return values;
        }

        // Prompts already answered by --wert or the values file are skipped. An empty answer
        // leaves the name out; the default shown in brackets is not written here.
        foreach (var p in prompts.Where(q => !values.ContainsKey(q.Name)))
        {
            Console.Write(p.Default is null ? $"{p.Title}: " : $"{p.Title} [{p.Default}]: ");
            var answer = p.IsSecret ? ReadHidden() : Console.ReadLine() ?? "";
            if (answer.Length > 0) values[p.Name] = answer;
        }
        return values;
    }

    /// <summary>
    /// ReadKey(true) reads keys without showing them. Backspace removes the last character, other
    /// control keys are ignored, and Enter ends the input. The final WriteLine moves the cursor to
    /// a new line because Enter was not shown either.
    /// </summary>
    private static string ReadHidden()
    {
        var chars = new StringBuilder();
        while (true)
        {
            var key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) break;
            if (key.Key == ConsoleKey.Backspace) { if (chars.Length > 0) chars.Length--; continue; }
            if (!char.IsControl(key.KeyChar)) chars.Append(key.KeyChar);
        }
        Console.WriteLine();
        return chars.ToString();
    }

    /// <summary>
    /// Setup is left alone with --ohne-einrichten, in the daily task, and in elevated helper runs.
    /// </summary>
    private static Task SetupIfWantedAsync(Session s, Options o, CancellationToken ct) =>
        o.NoSetup || o.Background || o.Elevated ? Task.CompletedTask : s.SetupIfMissingAsync(ct);

    private static async Task<int> VerifyAsync(Session s, Options o, string product, CancellationToken ct)
    {
        var offer = await s.Catalog.LoadAsync(product, o.Version, ct);
        foreach (var w in offer.Warnings) s.Log.Warning(w);
        // downloads and verifies exactly what would be installed, installs nothing
        var outcome = await s.Installer.InstallAsync(offer, false, null, ct, verifyOnly: true, userInitiated: true);
        // The JSON result reports Ok true whenever InstallAsync returns.
        if (o.Json) WriteJson(new ResultView { Ok = true, Product = offer.Project, Version = outcome.Version, Message = $"geprüft ({offer.Package!.Type}), nichts installiert", LogFile = s.Log.FilePath }, JsonContext.Default.ResultView);
        return 0;
    }

    private static async Task<int> UninstallAsync(Session s, Options o, string product, CancellationToken ct)
    {
        // The product may be discontinued; a missing catalogue record is not a blocker for
        // removing what we recorded ourselves.
        ProductOffer? latest = null;
        // The filter only matches while the token is not cancelled, so a Ctrl+C during loading
        // still ends the command instead of being logged and ignored.
        try { latest = await s.Catalog.LoadAsync(product, null, ct); }
        catch (Exception ex) when (ex is InstallerException or HttpRequestException or TaskCanceledException or IOException && !ct.IsCancellationRequested)
        {
            s.Log.Detail($"neueste installer.json von {product} nicht lesbar: {ex.Message}");
        }

        // Elevated helper runs never ask, because the user already confirmed in the run that
        // started them.
        if (!o.Silent && !o.Elevated)
        {
            if (Console.IsInputRedirected)
                throw new InstallerException("deinstalliere fragt nach – ohne Konsole bitte mit --still", 2);
            Console.Write($"{latest?.Name ?? product} wirklich entfernen? [j/N] ");
            // Any answer other than "j" or "J", including an empty line or end of input, cancels
            // with 1223.
            if (!string.Equals(Console.ReadLine()?.Trim(), "j", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("abgebrochen");
                return 1223;
            }
        }

        var outcome = await s.Uninstaller.UninstallAsync(product, latest, ct);
        var code = 0;
        if (outcome.Status == UninstallStatus.NeedsElevatedRestart)
        {
            if (o.Elevated) throw new InstallerException("Adminrechte fehlen trotz Neustart", 1);
            // The product is removed again in a copy with administrator rights; an empty version
            // and no values are passed, because removal needs neither.
            code = await s.RunElevatedCopyAsync(product, "", null, ct, uninstall: true);
            s.Log.Info(code == 0 ? $"{product} entfernt (Protokoll des Laufs mit Adminrechten im selben Ordner)" : $"Lauf mit Adminrechten meldet {code}");
        }
        else if (outcome.Status == UninstallStatus.NotInstalled)
        {
            // 3 matches "nicht gefunden" in the exit code table.
            code = 3;
        }
        if (o.Json) WriteJson(new ResultView { Ok = code == 0, Product = product, Message = outcome.Warning ?? (outcome.Status == UninstallStatus.NotInstalled ? "nicht installiert" : code == 0 ? "entfernt" : $"Fehler {code} (Protokoll des Laufs mit Adminrechten)"), LogFile = s.Log.FilePath }, JsonContext.Default.ResultView);
        return code;
    }

    private static async Task<int> UpdateAllAsync(Session s, Options o, CancellationToken ct)
    {
        // Only the daily task checks for a newer installer first. --intern-neu stops the started
        // copy from checking again.
        if (o.Background && !o.FromNewer)
        {
            try
            {
                var info = await s.SelfUpdate.CheckAsync(ct);
                if (info is not null)
                {
                    s.Log.Info($"neue Version {info.Version} des belbetec Installers");
                    using var started = await s.StartNewerAsync(
                        [.. o.Raw, "--intern-neu"], waitForExit: true, ct);
                    // The started copy's exit code replaces the whole update run. If nothing was
                    // started, this installer goes on with its own catalogue.
                    if (started is not null) return started.ExitCode;
                    // nothing to hand over to – carry on with what this installer knows
                }
            }
            catch (InstallerException ex)
            {
                // Only InstallerException is skipped here; other exceptions from the check end the
                // run through Run's handlers.
                s.Log.Warning("Selbst-Update übersprungen: " + ex.Message);
            }
        }

        var result = await s.Catalog.ListAsync(ct);
        ReportProblems(s, result);
        int code = 0;
        bool any = false;
        foreach (var offer in result.Offers.Where(x => x.Installable))
        {
            var state = await s.Installer.DetectAsync(offer, ct);
            // Skipped: not installed, unknown version, already at or above the offered version, or
            // a product that updates itself.
            if (!state.Installed || state.Version is null || Versions.Compare(state.Version, offer.Version) >= 0
                || offer.Package!.SelfUpdating)
                continue;
            // A copy the user placed themselves is updated in place only where the package
            // allows it, and never by the daily task.
            if (state.OutsideInstaller)
            {
                if (o.Background || offer.Package.Detection?.InPathUpdate is not { Count: > 0 })
                {
                    s.Log.Info($"{offer.Name} {state.Version} liegt als eigene Kopie unter {state.Location}; der belbetec Installer aktualisiert sie nicht.");
                    continue;
                }
            }
            // A managed update at startup that would need an administrator is reported,
            // not surprise-executed: the user never agreed to an elevation prompt.
            if (o.Background && offer.Package.IsSystemScope && !Elevation.IsPrivileged)
            {
                s.Log.Warning($"{offer.Name}: Update auf {offer.Version} braucht Adminrechte – bitte den belbetec Installer öffnen");
                continue;
            }
            any = true;
            try
            {
                // Passing offer.Version pins the version that was just compared, so the update
                // installs exactly that one.
                var c = await InstallAsync(s, o, offer.Project, offer.Version, true, ct);
                // 3010 replaces only a 0, and any failure code replaces whatever is there, so the
                // last failure wins. Example: results 0, 3010, 1, 3010 give 0, 3010, 1, 1.
                if (c == 3010 && code == 0) code = c;
                else if (c is not (0 or 3010)) code = c;
            }
            catch (InstallerException ex)
            {
                // A failing product is logged and recorded in the exit code, and the loop goes on
                // with the next one.
                s.Log.Error($"{offer.Project}: {ex.Message}");
                code = ex.ExitCode;
            }
        }
        // any is set once an update is attempted, so this message only appears when there was
        // nothing to update.
        if (!any) s.Log.Info("Alles aktuell.");
        return code;
    }

    // ---- output --------------------------------------------------------------

    private static void ReportProblems(Session s, CatalogResult result)
    {
        // Catalogue problems are shown as warnings. Per-offer warnings go only to the log detail,
        // so a plain listing is not cluttered.
        foreach (var p in result.Problems) s.Log.Warning($"{p.Project}: {p.Message}");
        foreach (var offer in result.Offers)
            foreach (var w in offer.Warnings) s.Log.Detail($"{offer.Project}: {w}");
    }

    /// <summary>
    /// Description comes from the manifest; Type and Scope stay null for offers without a package.
    /// </summary>
    private static OfferView ToView(ProductOffer offer) => new()
    {
        Product = offer.Project,
        Name = offer.Name,
        Version = offer.Version,
        Description = offer.Manifest.Description,
        Type = offer.Package?.Type,
        Scope = offer.Package?.Scope,
        Installable = offer.Installable,
        Reason = offer.Reason,
    };

    /// <summary>
    /// Warnings and errors go to stderr with a German prefix, everything else to stdout, so text
    /// output on stdout holds only normal messages.
    /// </summary>
    private static void Print(LogLevel level, string text) { switch (level) { case LogLevel.Warning: Console.Error.WriteLine($"Warnung: {text}"); break; case LogLevel.Error: Console.Error.WriteLine($"Fehler: {text}"); break; default: Console.WriteLine(text); break; } }
    /// <summary>
    /// The type info from JsonContext makes serialisation work without reflection; each call writes
    /// one JSON value on a single line.
    /// </summary>
    private static void WriteJson<T>(T value, JsonTypeInfo<T> type) => Console.WriteLine(JsonSerializer.Serialize(value, type));
}
