/*
 * Validates an installer manifest before anything is installed. Parse turns the JSON bytes into an
 * InstallerManifest and reports bad JSON as an InstallerException. ValidateHeader throws on the
 * first header field that fails. PackageProblem does not throw: it returns the first German reason
 * a package fails, or null. It runs the general field checks, then the check of the handler that
 * Handlers.Find returns for the package type, then the detection checks. ServicePackageProblem and
 * ClaudePluginProblem check the extra fields of the dienst and claude-plugin types.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Belbetec.Installer.Install;
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Model;

/// <summary>
/// The checks an installer.json and each of its packages must pass before anything is
/// installed.
/// </summary>
public static partial class ManifestValidator
{
    /// <summary>The placeholders every step may use: where the installed product keeps itself.</summary>
    public static readonly string[] StepPlaceholders = ["ziel", "ordner"];

    /// <summary>
    /// The system tools a step may start with, and the platform each exists on. Any other
    /// step must start with {ziel}.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> StepTools = new Dictionary<string, string>
    {
        ["sc"] = "windows",
        ["systemctl"] = "linux",
        ["launchctl"] = "macos",
    };

    /// <summary>Reads an installer.json, or fails with the reason why it cannot be read.</summary>
    public static InstallerManifest Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            // A JSON literal null deserializes to null and is reported as empty. Empty or
            // malformed input raises JsonException instead and is caught below.
            return JsonSerializer.Deserialize(json, JsonContext.Default.InstallerManifest)
                ?? throw new InstallerException("installer.json ist leer");
        }
        catch (JsonException e)
        {
            // The parser's message is shown, and the JsonException is kept as the inner exception.
            throw new InstallerException($"installer.json ist kein gültiges JSON: {e.Message}", 1, e);
        }
    }

    /// <summary>
    /// The schema is checked first, so a newer-schema manifest asks for a new installer before any
    /// other field can fail.
    /// </summary>
    public static void ValidateHeader(InstallerManifest m, string project, string version)
    {
        // A schema of 0 or below counts as missing.
        if (m.Schema < 1) throw new InstallerException("installer.json: schema fehlt");
        if (m.Schema > 1) throw new NewerInstallerRequiredException(
            $"installer.json hat Schema {m.Schema}, dieser Installer kennt nur bis 1. " +
            $"Bitte den neuen belbetec Installer laden.");
        // Product and version must equal the expected strings exactly, case included; a mismatch
        // throws VerificationException rather than InstallerException.
        if (m.Product != project) throw new VerificationException(
            $"installer.json gehört zu \"{m.Product}\", nicht zu \"{project}\"");
        if (m.Version != version) throw new VerificationException(
            $"installer.json gehört zu Version \"{m.Version}\", nicht zu \"{version}\"");
        if (string.IsNullOrWhiteSpace(m.Name) || m.Name.Length > 100)
            throw new InstallerException("installer.json: name fehlt oder ist zu lang");
        if ((m.Description?.Length ?? 0) > 2000 || (m.DescriptionEn?.Length ?? 0) > 2000)
            throw new InstallerException("installer.json: beschreibung ist zu lang");
        if (m.Website is not null && !IsHttpsUrl(m.Website))
            throw new InstallerException("installer.json: website muss mit https:// beginnen");
        // VersionText accepts one to four dot-separated digit groups: "2.10" passes, while "v2"
        // and "1.2.3.4.5" fail.
        if (m.MinInstaller is not null && !VersionText().IsMatch(m.MinInstaller))
            throw new InstallerException("installer.json: min_installer ist keine Versionsnummer");
        // Up to 64 packages pass; 65 fail.
        if (m.Packages.Count > 64)
            throw new InstallerException("installer.json: zu viele pakete");
    }

    /// <summary>
    /// Why this package cannot be installed, or null.
    /// </summary>
    public static string? PackageProblem(Package p)
    {
        // Os, arch and scope values are compared case-sensitively, so "Windows" is rejected.
        if (p.Os is not ("windows" or "macos" or "linux"))
            return $"os \"{p.Os}\" unbekannt";
        if (p.Arch is not ("x64" or "arm64" or "universal"))
            return $"arch \"{p.Arch}\" unbekannt";
        if (p.Arch == "universal" && p.Os != "macos")
            return "arch universal gibt es nur für macOS";
        if (p.Scope is not ("benutzer" or "system"))
            return $"bereich \"{p.Scope}\" unbekannt";
        // An unknown type yields no handler, and every later check needs the handler's platforms,
        // scopes and flags.
        InstallHandler? handler = Handlers.Find(p.Type);
        if (handler is null) return $"typ \"{p.Type}\" kennt dieser Installer nicht";
        if (!handler.Platforms.Contains(p.Os))
            return $"typ {p.Type} gibt es nicht für {p.Os}";
        if (!handler.AllowedScopes.Contains(p.Scope))
            return $"typ {p.Type} geht nicht mit bereich {p.Scope}";
        if (handler.NeedsFile)
        {
            // FileName allows dots, so the ".." test rejects any name with two dots in a row, such
            // as "a..b". A name ending in ".sig" is also refused.
            if (p.File is null || !FileName().IsMatch(p.File) || p.File.Contains("..") || p.File.EndsWith(".sig"))
                return "datei fehlt oder ist kein erlaubter Dateiname";
            // Only lowercase hex passes Sha256; an uppercase digest is rejected.
            if (p.Sha256 is null || !Sha256().IsMatch(p.Sha256))
                return "sha256 fehlt oder ist kein SHA-256 (64 Hex-Zeichen)";
            // The pattern is not > 0 rejects a missing size as well as 0 and negative sizes.
            if (p.Size is not > 0) return "groesse fehlt";
        }
        // Arguments, when present, may hold at most 64 entries, each non-null, at most 1000
        // characters long and free of NUL characters.
        if (p.Arguments is { } arguments
            && (arguments.Count > 64 || arguments.Any(a => a is null || a.Length > 1000 || a.Contains('\0'))))
            return "parameter ungültig";
        // The target path is checked only for handlers that install to a target.
        if (handler.NeedsTarget && TargetPaths.Problem(p.Target, p.Scope) is { } targetProblem)
            return targetProblem;
        if (p.PackageName is not null && !PackageName().IsMatch(p.PackageName))
            return "paket ist kein erlaubter Paketname";
        // Fingerprint requires exactly 40 uppercase hex characters.
        if (p.KeyFingerprint is not null && !Fingerprint().IsMatch(p.KeyFingerprint))
            return "schluessel muss ein Fingerabdruck aus 40 Hex-Zeichen sein";
        // The service fields are rejected on every other type, so ServicePackageProblem is the
        // only place they are checked in depth.
        if (p.Type != "dienst" && (p.ExtraFiles is not null || p.Prompts is not null || p.Steps is not null
            || p.SelfUpdating || p.RemoveSteps is not null))
            return "weitere_dateien, abfragen, schritte, entfernen_schritte und aktualisiert_sich_selbst gibt es nur bei typ dienst";
        if (p.Type != "claude-plugin" && p.ClaudePlugin is not null)
            return "claude_plugin gibt es nur bei typ claude-plugin";
        // Stopping a running program is offered only for exe packages with a command detection.
        if (p.StopRunning && (p.Type != "exe" || p.Detection?.Kind != "befehl"))
            return "laufendes_beenden gibt es nur bei typ exe mit erkennung.art befehl";
        // The handler's own shape check runs only after all the general checks have passed, so the
        // caller always sees the first failure in this order.
        string? shape = handler.Problem(p);
        if (shape is not null) return shape;
        if (p.Detection is null) return "erkennung fehlt";
        // The in-path check runs only when the detection kind and its fields are valid.
        return DetectionProblem(p.Detection, p) ?? InPathProblem(p.Detection);
    }

    /// <summary>The shape of a dienst package: its extra files, prompts and steps.</summary>
    internal static string? ServicePackageProblem(Package p)
    {
        // The folder of ziel is everything before its last slash; for "{benutzer-daten}/app/prog" that
        // is "{benutzer-daten}/app". A target with no slash, or only a leading one, has no folder, and
        // then every extra file fails.
        string? directory = p.Target is { } t && t.LastIndexOf('/') is > 0 and var cut
            ? t[..cut]
            : null;
        // Each extra file must pass its name, hash, size and target checks before the folder
        // comparison below.
        if (p.ExtraFiles is { } extras)
        {
            // Eight extra files pass; nine fail.
            if (extras.Count > 8) return "zu viele weitere_dateien";
            foreach (ExtraFile extra in extras)
            {
                // An extra file may not reuse the main package's file name.
                if (!FileName().IsMatch(extra.File) || extra.File.Contains("..") || extra.File.EndsWith(".sig")
                    || extra.File == p.File)
                    return $"weitere_dateien: \"{extra.File}\" ist kein erlaubter Dateiname";
                if (!Sha256().IsMatch(extra.Sha256))
                    return $"weitere_dateien: sha256 von {extra.File} fehlt";
                if (extra.Size <= 0) return $"weitere_dateien: groesse von {extra.File} fehlt";
                if (TargetPaths.Problem(extra.Target, p.Scope) is { } targetProblem)
                    return $"weitere_dateien: {targetProblem}";
                // The pieces sit next to the program, in the folder of ziel.
                int extraCut = extra.Target.LastIndexOf('/');
                // With ziel "{benutzer-daten}/app/prog", the extra target
                // "{benutzer-daten}/app/lib.so" passes. "{benutzer-daten}/app/sub/x" fails because
                // its folder is ".../app/sub", and a target equal to ziel also fails.
                if (directory is null || extraCut <= 0
                    || extra.Target[..extraCut] != directory || extra.Target == p.Target)
                    return $"weitere_dateien: {extra.File} muss in den Ordner von ziel";
            }
            // Targets are compared as exact strings, so two entries naming the same path fail
            // here.
            if (extras.Select(x => x.Target).Distinct().Count() != extras.Count)
                return "weitere_dateien: zwei Dateien mit demselben ziel";
        }
        // The placeholders the steps may use: the product's own, then every prompt's name.
        var names = new HashSet<string>(StepPlaceholders);
        // The set already holds ziel and ordner, so a prompt with either name fails the Add and is
        // reported as a duplicate.
        foreach (Prompt prompt in p.Prompts ?? [])
        {
            if (!PromptName().IsMatch(prompt.Name) || !names.Add(prompt.Name))
                return $"abfragen: name \"{prompt.Name}\" ist nicht erlaubt oder doppelt";
            if (prompt.Kind is not ("text" or "url" or "geheim"))
                return $"abfragen: art \"{prompt.Kind}\" unbekannt";
            if (string.IsNullOrWhiteSpace(prompt.Title) || prompt.Title.Length > 80
                || (prompt.TitleEn?.Length ?? 0) > 80)
                return $"abfragen: titel von {prompt.Name} fehlt oder ist zu lang";
            if ((prompt.Hint?.Length ?? 0) > 300 || (prompt.HintEn?.Length ?? 0) > 300)
                return $"abfragen: hinweis von {prompt.Name} ist zu lang";
            // A secret prompt may not carry a default, and any default is limited to 500
            // characters.
            if (prompt.Default is not null && (prompt.IsSecret || prompt.Default.Length > 500))
                return $"abfragen: vorgabe von {prompt.Name} ist nicht erlaubt";
            // The https rule applies only to url prompts that have a default.
            if (prompt.Kind == "url" && prompt.Default is not null && !IsHttpsUrl(prompt.Default))
                return $"abfragen: vorgabe von {prompt.Name} muss mit https:// beginnen";
        }
        // The count is checked after the loop, so with nine prompts an invalid prompt is reported
        // before "too many".
        if (p.Prompts is { Count: > 8 }) return "zu viele abfragen";
        // A dienst package needs 1 to 12 steps; a missing or empty list fails here.
        if (p.Steps is not { Count: > 0 and <= 12 } steps) return "schritte fehlen (1 bis 12)";
        // Install steps may use the product placeholders and every prompt name collected above.
        if (StepsProblem(steps, names, p, "schritte") is { } stepsProblem) return stepsProblem;
        if (p.RemoveSteps is { } removeSteps)
        {
            // A remove list that is present must hold 1 to 12 steps; an empty list is an error,
            // not a skip.
            if (removeSteps.Count is > 12 or 0) return "entfernen_schritte: 1 bis 12";
            // Removal steps get only the product placeholders, so "{token}" fails here even when a
            // prompt named token exists.
            return StepsProblem(removeSteps, [.. StepPlaceholders], p, "entfernen_schritte");
        }
        return null;
    }

    /// <summary>
    /// Checks each step in list order and returns the first problem, with the field name as prefix.
    /// </summary>
    private static string? StepsProblem(List<SetupStep> steps, HashSet<string> names, Package p, string field)
    {
        foreach (SetupStep step in steps)
        {
            // A command needs 1 to 32 entries, each non-null, at most 1000 characters and free of
            // NUL.
            if (step.Command is not { Count: > 0 and <= 32 } command
                || command.Any(a => a is null || a.Length > 1000 || a.Contains('\0')))
                return $"{field}: befehl fehlt oder ist ungültig";
            // The first entry must be the literal "{ziel}" or a tool listed for the package's os:
            // "systemctl" passes for linux but fails for windows, where StepTools maps it to
            // "linux".
            if (command[0] != "{ziel}"
                && (!StepTools.TryGetValue(command[0], out string? tool) || tool != p.Os))
                return $"{field}: befehl muss mit {{ziel}} oder einem Systemwerkzeug für {p.Os} " +
                       $"beginnen, nicht \"{command[0]}\"";
            // Keys must be uppercase names such as "API_URL", and values must be non-null, at most
            // 1000 characters and free of NUL.
            foreach ((string key, string? value) in step.Environment ?? [])
                if (!EnvironmentName().IsMatch(key) || value is null || value.Length > 1000
                    || value.Contains('\0'))
                    return $"{field}: umgebung \"{key}\" ist nicht erlaubt";
            // The count limit is tested after the entries, so a bad entry is reported first.
            if (step.Environment is { Count: > 16 })
                return $"{field}: zu viele Umgebungsvariablen";
            // Placeholders are searched in every command entry after the first and in environment
            // values, not in keys. "--port={port}" needs a name "port" in the set, and "{}" fails
            // because its empty name is never in the set.
            foreach (string text in command.Skip(1).Concat(step.Environment?.Values ?? Enumerable.Empty<string>()))
                foreach (Match match in Placeholder().Matches(text))
                    if (!names.Contains(match.Groups[1].Value))
                        return $"{field}: Platzhalter {match.Value} ist unbekannt";
        }
        return null;
    }

    /// <summary>The shape of a claude-plugin package: its marketplace, plugins, program and argument lists.</summary>
    internal static string? ClaudePluginProblem(Package p)
    {
        // A claude-plugin package must carry its claude_plugin block.
        ClaudePluginInfo? plugin = p.ClaudePlugin;
        if (plugin is null) return "claude_plugin fehlt";
        if (plugin.Marketplace is null || !PluginName().IsMatch(plugin.Marketplace))
            return "claude_plugin: marketplace ist kein erlaubter Name";
        // Names and plugin.Plugins are the same list; 1 to 8 valid and distinct names are
        // required.
        if (plugin.Plugins is not ({ Count: > 0 and <= 8 } names)
            || plugin.Plugins.Any(n => n is null || !PluginName().IsMatch(n))
            || names.Distinct().Count() != plugin.Plugins.Count)
            return "claude_plugin: plugins fehlen, sind doppelt oder kein erlaubter Name (1 bis 8)";
        // A relative path under "ziel", without "." or ".." segments.
        string[] program = plugin.Program?.Split('/') ?? [];
        // A missing program splits into an empty array and fails here. "/bin/x" fails on its empty
        // first segment, and "a/../b" fails on "..".
        if (program.Length is > 8 or 0 || program.Any(s => !ProgramSegment().IsMatch(s) || s is "." or ".."))
            return "claude_plugin: programm muss ein relativer Pfad im Ziel sein (z. B. bin/programm)";
        // Program cannot be null here, because a null program already failed the check above.
        if (p.Os == "windows" && !plugin.Program!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return "claude_plugin: programm muss unter Windows eine .exe sein";
        // Each of the three argument lists may hold at most 16 entries of at most 200 characters,
        // with no NUL and no {…} placeholder at all.
        foreach ((string field, List<string>? arguments) in new[]
            { ("einrichten", plugin.Setup), ("vor_update", plugin.BeforeUpdate), ("entfernen", plugin.Remove) })
            if (arguments is not null && (arguments.Count > 16 || arguments.Any(a => a is null
                    || a.Contains('\0') || a.Length > 200 || Placeholder().IsMatch(a))))
                return $"claude_plugin: {field} ist ungültig (höchstens 16 Argumente, ohne Platzhalter und Steuerzeichen)";
        // The product's folder needs at least two parts after the placeholder.
        if (p.Target?.Split('/').Length < 3)
            return "ziel braucht bei typ claude-plugin mindestens zwei Abschnitte nach dem Platzhalter " +
                   "(z. B. {benutzer-daten}/firma/programm)";
        // A null target passes the folder check, because the lifted comparison null < 3 is false.
        // "{benutzer-daten}/firma/programm" splits into three parts and passes,
        // "{benutzer-daten}/programm" into two and fails.
        return null;
    }

    /// <summary>
    /// The optional check whether a program is found in the PATH, and its update command.
    /// </summary>
    private static string? InPathProblem(Detection d)
    {
        // Without im_pfad there is nothing to check, except that im_pfad_update alone is refused.
        if (d.InPath is null)
        {
            if (d.InPathUpdate is not null) return "erkennung: im_pfad_update gibt es nur mit im_pfad";
            return null;
        }
        // im_pfad needs 1 to 16 non-null entries of at most 500 characters; the message says empty
        // for any of these failures.
        if (d.InPath is not ({ Count: > 0 and <= 16 }) || d.InPath.Any(a => a is null || a.Length > 500))
            return "erkennung: im_pfad ist leer";
        // A program name only, without a path.
        if (!CommandName().IsMatch(d.InPath[0]))
            return "erkennung: im_pfad muss mit einem Programmnamen ohne Pfad beginnen";
        var update = d.InPathUpdate;
        // An update command, when given, needs 1 to 16 entries of at most 200 characters and no
        // NUL.
        if (update is not null && (update is not ({ Count: > 0 and <= 16 }) || update.Any(
            a => a is null || a.Length > 200 || a.Contains('\0'))))
            return "erkennung: im_pfad_update braucht 1 bis 16 Argumente ohne Steuerzeichen";
        return null;
    }

    /// <summary>
    /// Case order matters: the guarded cases of a kind come first, and the unguarded case near the
    /// end returns null only when none of them matched. Any other kind falls to default.
    /// </summary>
    private static string? DetectionProblem(Detection d, Package p)
    {
        switch (d.Kind)
        {
            case "uninstall" when p.Os != "windows":
                return "erkennung uninstall gibt es nur unter Windows";
            case "uninstall"
                when string.IsNullOrWhiteSpace(d.DisplayName) || d.DisplayName!.Length > 200:
                return "erkennung: anzeigename fehlt";
            case "registry" when p.Os != "windows":
                return "erkennung registry gibt es nur unter Windows";
            case "registry" when d.RegistryKey is null || !RegistryKey().IsMatch(d.RegistryKey):
                return "erkennung: schluessel muss mit HKCU\\ oder HKLM\\ beginnen";
            case "registry" when d.RegistryValue is null || d.RegistryValue.Length > 200:
                return "erkennung: wert fehlt";
            case "befehl"
                when d.Command is not ({ Count: > 0 and <= 16 }) || d.Command.Any(
                    a => a is null || a.Length > 500):
                return "erkennung: befehl fehlt";
            // Command is known to be non-null and non-empty here, because the previous case would
            // have matched otherwise.
            case "befehl" when !IsPlaceholderOrAbsolute(d.Command![0]):
                return "erkennung: befehl muss mit einem Platzhalter oder absoluten Pfad beginnen";
            // The shape of paket is already checked in PackageProblem; here it only has to be
            // present.
            case "paketverwaltung" when p.PackageName is null: return "erkennung paketverwaltung braucht paket";
            case "datei"
                when d.Path is null || !IsPlaceholderOrAbsolute(d.Path):
                return "erkennung: pfad muss mit einem Platzhalter oder absoluten Pfad beginnen";
            case "uninstall" or "registry" or "befehl" or "paketverwaltung" or "datei":
                return null;
            default:
                return $"erkennung \"{d.Kind}\" unbekannt";
        }
    }

    /// <summary>
    /// "{ziel}/bin/x" passes, while "{ziel}" alone fails for lack of "}/". Without a leading brace,
    /// a leading '/' is accepted on every platform, and a drive path such as "C:\\x" only where the
    /// running OS treats it as fully qualified.
    /// </summary>
    private static bool IsPlaceholderOrAbsolute(string s) =>
        // A placeholder followed by a path, or an absolute path.
        s.StartsWith('{') ? s.Contains("}/")
        : Path.IsPathFullyQualified(s) || s.StartsWith('/');

    private static bool IsHttpsUrl(string s) =>
        Uri.TryCreate(s, UriKind.Absolute, out Uri? u) && u.Scheme == Uri.UriSchemeHttps;

    [GeneratedRegex("^[A-Za-z0-9._+~-]{1,200}$")]
    private static partial Regex FileName();
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex Sha256();
    [GeneratedRegex("^[a-z0-9][a-z0-9+._-]{0,99}$")]
    private static partial Regex PackageName();
    [GeneratedRegex("^[0-9A-F]{40}$")]
    private static partial Regex Fingerprint();
    /// <summary>
    /// A hive prefix, a backslash, then up to 250 characters from the set, as in
    /// "HKCU\\Software\\Firma".
    /// </summary>
    [GeneratedRegex("^(HKCU|HKLM)\\\\[A-Za-z0-9 ._{}()\\\\-]{1,250}$")]
    private static partial Regex RegistryKey();
    [GeneratedRegex("^\\d+(\\.\\d+){0,3}$")]
    private static partial Regex VersionText();
    [GeneratedRegex("^[a-z][a-z0-9-]{0,30}$")]
    private static partial Regex PromptName();
    [GeneratedRegex("^[A-Z][A-Z0-9_]{0,63}$")]
    private static partial Regex EnvironmentName();
    /// <summary>
    /// Matches innermost braces only; group 1 is the name between them, which may be empty.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]*)\}")]
    internal static partial Regex Placeholder();
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,63}$")]
    private static partial Regex PluginName();
    [GeneratedRegex("^[A-Za-z0-9._-]{1,100}$")]
    private static partial Regex ProgramSegment();
    /// <summary>
    /// No slash or backslash is allowed, so any path prefix fails.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._+-]{0,99}$")]
    private static partial Regex CommandName();
}
