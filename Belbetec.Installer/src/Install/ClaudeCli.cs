using System.Text.Json;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Install;

/// <summary>
/// Claude Code steuern: sein Programm finden und die Erweiterungen über dessen eigene
/// Erweiterungsverwaltung eintragen.
/// </summary>
public sealed class ClaudeCli
{
    readonly Func<string, IReadOnlyList<string>, CancellationToken, IDictionary<string, string>?,
        Task<ProcessResult>> run;
    readonly Log log;

    public ClaudeCli(string executable, Log log,
        Func<string, IReadOnlyList<string>, CancellationToken, IDictionary<string, string>?,
            Task<ProcessResult>>? run = null)
    {
        this.log = log;
        Executable = executable;
        // By default each call runs as the user with a five-minute limit; a different runner can
        // be passed in, for example in tests.
        this.run = run ?? ((f, a, ct, env) =>
            UserProcess.RunAsync(f, a, ct, env, TimeSpan.FromMinutes(5)));
    }

    /// <summary>Das Programm, gegen das gearbeitet wird.</summary>
    public string Executable { get; }

    /// <summary>
    /// Die möglichen Orte des Programms, in der Reihenfolge, in der sie ausprobiert werden: die Ablagen
    /// in den Anwendungsdaten (Windows) bzw. im Anwendungsverzeichnis (macOS), dann die üblichen
    /// festen Orte und zuletzt die Ordner aus dem PATH.
    /// </summary>
    public static IEnumerable<string> Candidates(string os, string home, string? localAppData, string? path)
    {
        if (os == "windows")
        {
            // Without LOCALAPPDATA the profile's AppData\Local folder is used; ordinal ordering
            // makes the choice among several claude_* folders reproducible on every run.
            var data = Path.Combine(localAppData ?? Path.Combine(home, "AppData", "Local"), "Claude-Data");
            if (Directory.Exists(data))
                foreach (var dir in Directory.EnumerateDirectories(data, "claude_*").Order(StringComparer.Ordinal))
                foreach (var hit in NewestVersionsFirst(Path.Combine(dir, "claude-code"), ["claude.exe"])) yield return hit;
            yield return Path.Combine(home, ".local", "bin", "claude.exe");
        }
        else
        {
            if (os == "macos")
                foreach (var hit in NewestVersionsFirst(
                    Path.Combine(home, "Library", "Application Support", "Claude", "claude-code"),
                    ["claude.app", "Contents", "MacOS", "claude"])) yield return hit;
            yield return Path.Combine(home, ".local", "bin", "claude");
            if (os == "macos") yield return "/opt/homebrew/bin/claude";
            yield return "/usr/local/bin/claude";
        }
        // PATH entries that are not fully qualified are skipped, so a relative entry can never
        // resolve against the current directory; empty entries are dropped by the split.
        foreach (var folder in (path ?? "").Split(os == "windows" ? ';' : ':', StringSplitOptions.RemoveEmptyEntries))
            if (Path.IsPathFullyQualified(folder)) yield return Path.Combine(folder, os == "windows" ? "claude.exe" : "claude");
    }

    /// <summary>
    /// Die Fassungen in den Unterordnern von <paramref name="folder"/> (ein Ordner je Version), die neueste
    /// zuerst; <paramref name="names"/> ist der Weg vom Versionsordner zum Programm.
    /// </summary>
    static IEnumerable<string> NewestVersionsFirst(string folder, string[] names)
        => !Directory.Exists(folder) ? [] : Directory.EnumerateDirectories(folder)
            .OrderByDescending(dir => Path.GetFileName(dir), Comparer<string>.Create(Versions.Compare))
            .Select(dir => Path.Combine([dir, .. names]));

    /// <summary>Die erste Claude-Fassung dieser Maschine, die es wirklich gibt.</summary>
    public static string? Find(PlatformInfo platform)
        => Candidates(platform.Os, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetEnvironmentVariable("LOCALAPPDATA"), Environment.GetEnvironmentVariable("PATH"))
            .FirstOrDefault(File.Exists);

    /// <summary>Ein einzelner Aufruf: gemeldet wird nur ein Fehler, alles Weitere steht im Protokoll.</summary>
    public async Task<string> RunAsync(IReadOnlyList<string> args, CancellationToken ct)
    {
        var result = await run(Executable, args, ct, null);
        // The full output goes only to the log; the exception carries just its last three lines.
        if (result.Combined.Length > 0) log.Detail(result.Combined);
        if (result.ExitCode != 0)
            throw new InstallerException(
                $"claude {string.Join(' ', args)} meldet {result.ExitCode}: {Elevation.Tail(result.Combined, 3)}");
        return result.Output;
    }

    /// <summary>Die bei Claude Code eingetragenen Marketplaces.</summary>
    async Task<List<Marketplace>> MarketplacesAsync(CancellationToken ct)
    {
        using var doc = Parse(await RunAsync(["plugin", "marketplace", "list", "--json"], ct));
        return doc.RootElement.EnumerateArray().Select(m => new Marketplace(
            Text(m, "name") ?? "", Text(m, "source"), Text(m, "path"),
            Text(m, "repo") ?? Text(m, "url"))).ToList();
    }

    /// <summary>Die Kennungen aller installierten Plugins.</summary>
    public async Task<HashSet<string>> InstalledPluginsAsync(CancellationToken ct)
    {
        using var doc = Parse(await RunAsync(["plugin", "list", "--json"], ct));
        var installed = new HashSet<string>();
        foreach (var id in doc.RootElement.EnumerateArray().Select(p => Text(p, "id")).OfType<string>())
            installed.Add(id);
        return installed;
    }

    static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Die Ausgabe ab der ersten Zeile, die mit einer Liste beginnt; was davor steht, wird übergangen.
    /// </summary>
    static string JsonStart(string output)
    {
        var lines = output.Split('\n');
        // Anything the tool prints before the JSON, such as notices, is skipped; a line starting
        // with '[' marks the beginning of the list.
        var start = Array.FindIndex(lines, l => l.TrimStart().StartsWith('['));
        if (start < 0)
            throw new InstallerException($"claude liefert keine Liste: {Elevation.Tail(output, 2)}");
        return string.Join('\n', lines[start..]);
    }

    /// <summary>Die Ausgabe muss eine JSON-Liste sein.</summary>
    static JsonDocument Parse(string output)
    {
        try
        {
            var doc = JsonDocument.Parse(JsonStart(output));
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
            {
                // The document is disposed here because the caller never receives it on this path.
                doc.Dispose();
                throw new InstallerException("claude liefert keine Liste");
            }
            return doc;
        }
        catch (JsonException e)
        {
            throw new InstallerException($"Ausgabe von claude nicht lesbar: {e.Message}");
        }
    }

    /// <summary>
    /// Die geänderten Plugins zurücksetzen: jedes wird unter Erhalt seiner Daten entfernt und, wenn es
    /// vorher schon installiert war, neu installiert. Fehler werden gesammelt und am Ende gemeldet.
    /// </summary>
    public async Task RestorePluginsAsync(
        IReadOnlyCollection<string> changed, IReadOnlySet<string> before, CancellationToken ct)
    {
        var failed = new List<string>();
        foreach (var id in changed)
            try
            {
                // --keep-data keeps the plugin's data while uninstalling; the reinstall happens
                // only for plugins that existed before, so new ones just disappear.
                await RunAsync(["plugin", "uninstall", id, "--keep-data"], ct);
                if (before.Contains(id)) await RunAsync(["plugin", "install", id], ct);
            }
            catch (InstallerException e) { failed.Add($"{id}: {e.Message}"); }
        if (failed.Count > 0)
            throw new InstallerException($"Plugins nicht vollständig wiederhergestellt – {string.Join("; ", failed)}");
    }

    /// <summary>
    /// Plugins und Marketplace austragen – nur, wenn der Marketplace aus diesem Ordner stammt. Plugins in
    /// <paramref name="keep"/> bleiben, und mit ihnen der Marketplace.
    /// </summary>
    public async Task UnregisterAsync(
        ClaudePluginInfo info, string folder, CancellationToken ct,
        IReadOnlySet<string>? keep = null)
    {
        var marketplaces = await MarketplacesAsync(ct);
        var ours = marketplaces.Find(m => m.Name == info.Marketplace);
        // Removal goes ahead only for a directory source pointing at this exact folder, so a
        // marketplace of the same name from elsewhere is never touched.
        if (ours is null || ours.Source != "directory" || !SameFolder(ours.Path, folder))
        {
            log.Info($"Marketplace {info.Marketplace} gehört nicht zu {folder} – Plugins und Marketplace bleiben unangetastet");
            return;
        }
        var installed = await InstalledPluginsAsync(ct);
        // In umgekehrter Reihenfolge der Anmeldung.
        foreach (var name in Enumerable.Reverse(info.Plugins))
        {
            var id = $"{name}@{info.Marketplace}";
            // A null keep set counts as "keep nothing", because null != true.
            if (installed.Contains(id) && keep?.Contains(id) != true)
            {
                await RunAsync(["plugin", "uninstall", id], ct);
                log.Info($"{id} entfernt");
            }
        }
        // If any kept plugin belongs to this marketplace, the marketplace stays registered so that
        // plugin keeps its source.
        if (keep is { Count: > 0 } && info.Plugins.Any(p => keep.Contains($"{p}@{info.Marketplace}"))) return;
        await RunAsync(["plugin", "marketplace", "remove", info.Marketplace], ct);
        log.Info($"Marketplace {info.Marketplace} ausgetragen");
    }

    static bool SameFolder(string? a, string b)
        => a is not null && string.Equals(
            Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Den Marketplace aus dem Ordner eintragen oder aktualisieren und seine Plugins installieren bzw.
    /// aktualisieren; die Kennungen aller angefassten Plugins landen in <paramref name="changed"/>.
    /// </summary>
    public async Task RegisterAsync(
        ClaudePluginInfo info, string folder, CancellationToken ct,
        ICollection<string>? changed = null)
    {
        var marketplaces = await MarketplacesAsync(ct);
        var ours = marketplaces.Find(m => m.Name == info.Marketplace);
        if (ours is null)
        {
            // Backslashes are turned into forward slashes before the folder is passed to the tool.
            await RunAsync(["plugin", "marketplace", "add", folder.Replace('\\', '/')], ct);
            log.Info($"Marketplace {info.Marketplace} bei Claude Code eingetragen");
        }
        else if (ours.Source == "directory" && SameFolder(ours.Path, folder))
        {
            await RunAsync(["plugin", "marketplace", "update", info.Marketplace], ct);
        }
        else throw new InstallerException(
            $"Claude Code kennt schon einen Marketplace {info.Marketplace} aus {ours.Path ?? ours.Other ?? ours.Source} – " +
            $"bitte erst entfernen (in Claude Code: /plugin marketplace remove {info.Marketplace})", 2);

        var installed = await InstalledPluginsAsync(ct);
        // On a first registration, when none of these plugins is installed yet, every plugin is
        // installed. Later runs only update what is present and install just the first plugin, so
        // plugins the user removed stay removed.
        var first = !info.Plugins.Any(p => installed.Contains($"{p}@{info.Marketplace}"));
        for (var i = 0; i < info.Plugins.Count; i++)
        {
            var id = $"{info.Plugins[i]}@{info.Marketplace}";
            if (installed.Contains(id))
            {
                // The id is recorded before the call, so a failing update still ends up in changed
                // and can be restored.
                changed?.Add(id);
                await RunAsync(["plugin", "update", id], ct);
                log.Info($"{id} aktualisiert");
            }
            else if (first || i == 0)
            {
                changed?.Add(id);
                await RunAsync(["plugin", "install", id], ct);
                log.Info($"{id} installiert");
            }
        }
    }

    /// <summary>Ein eingetragener Marketplace.</summary>
    /// <param name="Name">Der Name, den Claude Code in der Erweiterungsverwaltung anzeigt.</param>
    /// <param name="Source">Die Art der Quelle, etwa <c>directory</c>.</param>
    /// <param name="Path">Der Ablageordner, sofern Claude ihn nennt.</param>
    /// <param name="Other">Repository oder Adresse, sofern Claude sie nennt.</param>
    sealed record Marketplace(string Name, string? Source, string? Path, string? Other);
}
