/*
 * Installs a package as a system service. Every file is staged in the work directory, unpacked if
 * gzipped, made executable outside Windows, signature-checked and then copied to its resolved
 * target, after which the manifest's setup steps run in order. VerifyAsync runs only the staging
 * part, so a check goes through the same unpacking and signature checks as a real install. All
 * steps are expanded into executable, arguments and environment before any file is copied, so a
 * disallowed command or unknown placeholder aborts before the system changes. Answers to secret
 * prompts are masked as *** in logged command lines, output and error messages.
 */
using System.Text.RegularExpressions;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;
using Belbetec.Installer.Security;

namespace Belbetec.Installer.Install;

public sealed class ServiceHandler : InstallHandler
{
    public override string Type => "dienst";

    public override bool NeedsTarget => true;

    public override IReadOnlyCollection<string> Platforms { get; } = ["windows", "macos", "linux"];

    public override IReadOnlyCollection<string> AllowedScopes { get; } = ["system"];

    /// <summary>
    /// Asks for an elevated process only on Windows, whatever the package.
    /// </summary>
    public override bool NeedsElevatedProcess(Package p, PlatformInfo platform) => platform.Os == "windows";

    public override string? Problem(Package p) => ManifestValidator.ServicePackageProblem(p);

    // Gleiche Vorbereitung wie die eigentliche Einrichtung, nur ohne dass die
    // Steps anlaufen: Dateien entpacken, Signatur prüfen.
    public override async Task VerifyAsync(InstallContext ctx, CancellationToken ct)
    {
        await PrepareAsync(ctx, ct);
    }

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        var prepared = await PrepareAsync(ctx, ct);
        // PrepareAsync adds the main file first, so ziel and ordner always refer to the main file
        // and never to an extra file.
        var targetPath = prepared[0].Target;
        var folder = Path.GetDirectoryName(targetPath)!;

        // The added ziel and ordner entries override any prompt answers with the same names.
        var values = new Dictionary<string, string>(ctx.Values)
        {
            ["ziel"] = targetPath,
            ["ordner"] = folder,
        };
        // Empty answers are dropped because string.Replace throws on an empty search string.
        var secrets = (ctx.Package.Prompts ?? [])
            .Where(q => q.IsSecret && ctx.Values.ContainsKey(q.Name))
            .Select(q => ctx.Values[q.Name])
            .Where(v => v.Length > 0)
            .ToList();

        // Replaces each secret in turn, so the secret "abc" turns "pw=abc" into "pw=***".
        string Redact(string text) =>
            secrets.Aggregate(text, (t, s) => t.Replace(s, "***", StringComparison.Ordinal));

        // Alle Steps einmal durchexpandieren, bevor irgendwas ablaeuft: Ein
        // Tippfehler im Manifest deaktiviert den Dienst also nicht mitten drin.
        var steps = ctx.Package.Steps
            .Select(s => Expand(s, values, ctx.Platform))
            .ToList();

        Directory.CreateDirectory(folder);
        foreach (var (source, target) in prepared)
        {
            ctx.Log.Info($"kopiere nach {target}");
            // Files are copied before any step runs, because a step may start the freshly copied
            // target.
            FileOps.ReplaceFile(source, target, ctx.Log);
        }

        for (var index = 0; index < steps.Count; index++)
        {
            var (executable, args, environment) = steps[index];
            // Only the executable's file name is logged; secrets in the arguments are masked just
            // below.
            var shown = Path.GetFileName(executable) + " " + string.Join(' ', args);
            foreach (var secret in secrets)
                shown = shown.Replace(secret, "***", StringComparison.Ordinal);
            ctx.Log.Info($"Schritt {index + 1}: {shown}");

            // Each step gets a five-minute limit; the environment is null when the step defines
            // none.
            var result = await ProcessRunner.RunAsync(
                executable, args, ct, environment, TimeSpan.FromMinutes(5));
            if (result.Combined.Length > 0)
                ctx.Log.Detail(Redact(result.Combined));
            if (result.ExitCode != 0)
            {
                // Scheitert schon der erste Step und war vorher nichts
                // installiert, werden die frisch kopierten Dateien entfernt.
                if (index == 0 && !ctx.Before.Installed)
                    RemoveFiles(prepared, ctx.Log);
                // The message carries a short, redacted tail of the combined output.
                throw new InstallerException(
                    $"Schritt {index + 1} ({Path.GetFileName(executable)}) " +
                    $"meldet Fehler {result.ExitCode}: " +
                    $"{Redact(Elevation.Tail(result.Combined, 4))}");
            }
        }
        return new InstallResult(false);
    }

    private static async Task<List<(string Source, string Target)>> PrepareAsync(
        InstallContext ctx, CancellationToken ct)
    {
        // Staged copies go to a subfolder of the work directory, so the downloaded files
        // themselves are left untouched.
        var folder = Path.Combine(ctx.WorkDir, "dienst");
        Directory.CreateDirectory(folder);

        var prepared = new List<(string, string)>
        {
            // The main file must come first, because InstallAsync reads its target from index 0.
            await PrepareOneAsync(ctx, ctx.File, ctx.Package.Target, folder, ct),
        };
        foreach (var extra in ctx.Package.ExtraFiles ?? [])
            prepared.Add(await PrepareOneAsync(
                ctx, ctx.ExtraFiles[extra.File], extra.Target, folder, ct));

        // Reached only if no signature check threw.
        ctx.Log.Info("Signaturen geprüft");
        return prepared;
    }

    // Entpackt, wenn die Datei als .gz kommt, löst das Ziel auf und prüft die
    // Signatur der Datei, die dort hin soll.
    private static async Task<(string Source, string Target)> PrepareOneAsync(
        InstallContext ctx, string downloaded, string targetTemplate,
        string folder, CancellationToken ct)
    {
        var resolved = TargetPaths.Resolve(targetTemplate, ctx.Package.Scope, ctx.Platform);
        // The staged copy takes the file name of its resolved target.
        var source = Path.Combine(folder, Path.GetFileName(resolved));
        if (downloaded.EndsWith(".gz", StringComparison.Ordinal))
            await FileOps.GunzipAsync(downloaded, source, maxBytes: 2L << 30, ct);
        else
            File.Copy(downloaded, source);
        // Resets attributes, so a read-only flag from the download doesn't carry over.
        File.SetAttributes(source, FileAttributes.Normal);
        // Der erste Schritt startet {ziel}: unter Linux und macOS braucht die Kopie das Ausführungsrecht.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(source, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        // The check runs on the staged copy after unpacking, so these are the exact bytes that get
        // installed.
        Authenticode.Verify(source, "belbetec Computer & Software e.U.");
        return (source, resolved);
    }

    // Expandiert einen Step per einfachem Ersetzen der Platzhalter; nur die
    // hier aufgeführten Befehle sind erlaubt.
    internal static (string Executable, List<string> Args, Dictionary<string, string>? Environment) Expand(
        SetupStep step, IReadOnlyDictionary<string, string> values, PlatformInfo platform)
    {
        string executable;
        // Only the first command word chooses the executable: sc is taken from the system
        // directory, launchctl by absolute path, and systemctl as a bare name.
        switch (step.Command[0])
        {
            case "{ziel}":
                executable = values["ziel"];
                break;
            case "sc":
                executable = Path.Combine(Environment.SystemDirectory, "sc.exe");
                break;
            case "systemctl":
                executable = "systemctl";
                break;
            case "launchctl":
                executable = "/bin/launchctl";
                break;
            default:
                throw new InstallerException($"befehl {step.Command[0]} ist nicht erlaubt");
        }

        // Placeholders in the arguments are replaced from values, and an unknown name throws
        // KeyNotFoundException from the indexer.
        var args = step.Command.Skip(1)
            .Select(text => ManifestValidator.Placeholder().Replace(text,
                match => values[match.Groups[1].Value]))
            .ToList();
        // Keys stay as written, values are expanded like the arguments, and the result is null
        // when the step has no environment.
        var environment = step.Environment?.ToDictionary(
            entry => entry.Key,
            entry => ManifestValidator.Placeholder().Replace(entry.Value,
                match => values[match.Groups[1].Value]));
        return (executable, args, environment);
    }

    /// <summary>
    /// Deletes only installed targets, not staged copies; a file that can't be deleted is logged
    /// and the loop moves on to the rest.
    /// </summary>
    private static void RemoveFiles(List<(string Source, string Target)> files, Log log)
    {
        foreach (var file in files)
        {
            var target = file.Target;
            try
            {
                if (File.Exists(target))
                    File.Delete(target);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log.Detail($"{target} ließ sich nicht löschen: {e.Message}");
            }
        }
    }
}
