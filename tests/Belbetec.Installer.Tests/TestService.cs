/*
 * Starts two update services with dotnet run from the solution's stubs/update-service project,
 * each on its own free loopback port; only the second gets --neuer-installer. It then runs the
 * installer executable against one of them. xUnit creates one instance for the Testquelle
 * collection, so both services start once and are killed in Dispose after those tests. RunIn sets
 * HOME, the source address and the key in the child's environment, and puts HOME/bin first on
 * PATH.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Belbetec.Installer.Tests;

/// <summary>
/// Starts the stand-in update service (stubs/update-service) once for the stub tests and runs the
/// built belbetec-installer against it, each run with its own HOME.
/// </summary>
public sealed class TestService : IDisposable
{
    /// <summary>
    /// Passed to every installer run and window test through BELBETEC_INSTALLER_SCHLUESSEL.
    /// </summary>
    public const string TestKey = "Is75rqYwWqFhclm3d2p5E8bnogDqykASgJ0T4puiePU=";
    public static readonly string Root = FindRoot();

    private readonly List<Process> started = [];

    public string Source { get; }
    public string NewerSource { get; }
    /// <summary>The folder the stand-in serves from, for tests that change a served file.</summary>
    public string Site { get; }

    public TestService()
    {
        // Site records the first service's folder; the second service's folder is discarded.
        Source = Start(false, out var site);
        Site = site;
        NewerSource = Start(true, out _);
    }

    private string Start(bool newer, out string site)
    {
        var port = FreePort();
        // The folder name carries the port, so each service gets a separate path; port 41234 gives
        // belbetec-testquelle-41234 in the temp folder.
        site = Path.Combine(Path.GetTempPath(), $"belbetec-testquelle-{port}");
        var info = new ProcessStartInfo("dotnet", ["run", "--project", Path.Combine(Root, "stubs", "update-service"), "--", port.ToString()])
        { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
        if (newer) info.ArgumentList.Add("--neuer-installer");
        var process = Process.Start(info)!;
        // Output and error lines are collected so that a failed start can include them in its
        // exception.
        var said = new System.Collections.Concurrent.ConcurrentQueue<string?>();
        process.OutputDataReceived += (_, e) => said.Enqueue(e.Data);
        process.ErrorDataReceived += (_, e) => said.Enqueue(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        started.Add(process);
        var source = $"http://127.0.0.1:{port}/";
        using var http = new HttpClient();
        // Polls katalog.json every 300 ms for up to three minutes. If the process exits first,
        // polling stops and the code falls through to the throw.
        for (var deadline = DateTime.UtcNow.AddMinutes(3); DateTime.UtcNow < deadline && !process.HasExited; Thread.Sleep(300))
        {
            // .Result wraps a failed connection in an AggregateException; swallowing it keeps
            // polling while the port is not yet open.
            try { if (http.GetAsync(source + "katalog.json").Result.StatusCode == HttpStatusCode.OK) return source; }
            catch (AggregateException) { }
        }
        throw new InvalidOperationException("Die Testquelle (stubs/update-service) startet nicht: " + string.Join('\n', said));
    }

    /// <summary>Runs the program with the given arguments against the stand-in.</summary>
    public Run Installer(string home, params string[] args) => RunIn(home, Source, args);

    public static Run RunIn(string home, string source, params string[] args)
    {
        // The installer executable is expected in the test assembly's output folder.
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "belbetec-installer"), args)
        { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.Environment["HOME"] = home;
        // Removing XDG_DATA_HOME makes data paths follow the temporary HOME, which is why the
        // tests look under .local/share.
        info.Environment.Remove("XDG_DATA_HOME");
        info.Environment["BELBETEC_INSTALLER_QUELLE"] = source;
        info.Environment["BELBETEC_INSTALLER_SCHLUESSEL"] = TestKey;
        // HOME/bin comes before the inherited PATH, so a program placed there by a test is found
        // first.
        info.Environment["PATH"] = Path.Combine(home, "bin") + ":" + Path.Combine(Root, "stubs", "claude") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(info)!;
        // Standard input is closed at once, so anything reading it gets end of input instead of
        // waiting.
        process.StandardInput.Close();
        // Both streams are read concurrently, so a full pipe cannot stall the child before it
        // exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // A run still going after three minutes is killed together with its child processes.
        if (!process.WaitForExit(TimeSpan.FromMinutes(3))) process.Kill(true);
        return new Run(process.ExitCode, output.Result, error.Result);
    }

    public static string NewHome() => Directory.CreateTempSubdirectory("belbetec-test-home-").FullName;

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port; the port is read back, and it is
        // released when the listener is disposed.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time; the loop walks up from
    /// there to the first folder that contains BelbetecInstaller.sln.
    /// </summary>
    private static string FindRoot([CallerFilePath] string source = "")
    {
        var dir = Path.GetDirectoryName(source)!;
        while (!File.Exists(Path.Combine(dir, "BelbetecInstaller.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes, which dotnet run starts for the service it runs.
        foreach (var process in started) { process.Kill(true); process.Dispose(); }
    }
}

/// <summary>
/// Exit code plus the complete standard output and standard error of one installer run.
/// </summary>
public sealed record Run(int ExitCode, string Output, string Error);

/// <summary>
/// Ties the Testquelle collection to one shared TestService; classes in it receive that instance
/// and do not run in parallel with each other.
/// </summary>
[CollectionDefinition("Testquelle")]
public sealed class TestServiceCollection : ICollectionFixture<TestService>;
