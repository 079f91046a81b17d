using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace Belbetec.Installer.Platform;

/// <summary>Exit code, standard output and standard error of a finished program.</summary>
public sealed record ProcessResult(int ExitCode, string Output, string Error)
{
    /// <summary>Both streams, output first; for logs and messages.</summary>
    public string Combined => string.Join('\n', new[] { Output.TrimEnd(), Error.TrimEnd() }.Where(s => s.Length > 0));
}

public static class ProcessRunner
{
    /// <summary>Runs a program without a shell and collects both streams. A timeout ends the
    /// process tree and throws InstallerException, a cancel ends it and throws
    /// OperationCanceledException.</summary>
    /// <param name="grace">How long the output pipes are still read once the program has ended: a
    /// process it started in the background may hold them open.</param>
    public static async Task<ProcessResult> RunAsync(string file, IEnumerable<string> args, CancellationToken ct,
        IEnumerable<KeyValuePair<string, string>>? env = null, TimeSpan? timeout = null, TimeSpan? grace = null)
    {
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var (key, value) in env ?? []) info.Environment[key] = value;

        Process process;
        try { process = Process.Start(info)!; }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            throw new InstallerException($"{file} lässt sich nicht starten: {e.Message}");
        }
        using (process)
        {
            // Nothing to read: the child sees end of file at once instead of waiting on our console.
            process.StandardInput.Close();
            var output = new StringBuilder();
            var error = new StringBuilder();
            // Both pipes are drained at once, so a full buffer cannot block the child.
            var readers = Task.WhenAll(Pump(process.StandardOutput, output), Pump(process.StandardError, error));

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout ?? TimeSpan.FromMinutes(5));
            try { await process.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception or AggregateException) { }
                ct.ThrowIfCancellationRequested();
                throw new InstallerException($"{file} hat nicht rechtzeitig geantwortet");
            }
            try { await readers.WaitAsync(grace ?? TimeSpan.FromSeconds(3)); }
            catch (TimeoutException) { }
            lock (output) lock (error)
                return new ProcessResult(process.ExitCode, output.ToString(), error.ToString());
        }
    }

    private static async Task Pump(StreamReader reader, StringBuilder into)
    {
        var buffer = new char[4096];
        int n;
        while ((n = await reader.ReadAsync(buffer)) > 0)
            lock (into) into.Append(buffer, 0, n);
    }

    /// <summary>The full path of a command found in PATH (on Windows with the PATHEXT endings), or
    /// null. Entries that are not fully qualified are skipped, so nothing resolves against the
    /// current directory.</summary>
    public static string? Which(string command)
    {
        if (Path.IsPathFullyQualified(command)) return File.Exists(command) ? command : null;
        string[] endings = OperatingSystem.IsWindows() && !Path.HasExtension(command)
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            if (Path.IsPathFullyQualified(folder))
                foreach (var ending in endings)
                    if (File.Exists(Path.Combine(folder, command + ending)))
                        return Path.Combine(folder, command + ending);
        return null;
    }

    /// <summary>One Windows command line, quoted as CommandLineToArgvW splits it again.</summary>
    public static string JoinWindowsArguments(IEnumerable<string> args) => string.Join(' ', args.Select(Quote));

    private static string Quote(string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return arg;
        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { backslashes++; continue; }
            // Backslashes count only before a quote: there they are doubled and the quote escaped.
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
