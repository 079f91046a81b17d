using System.Threading;

namespace Belbetec.Installer;

/// <summary>Classifies a log record for the sinks.</summary>
public enum LogLevel
{
    /// <summary>Diagnostic detail for the log file only.</summary>
    Detail,

    /// <summary>What the installer is doing.</summary>
    Info,

    /// <summary>Something worth knowing that did not stop it.</summary>
    Warning,

    /// <summary>A failure.</summary>
    Error,
}

/// <summary>
/// The process log: every record reaches the file, and records at <see cref="LogLevel.Info"/> and
/// above reach <see cref="Message"/>, which the CLI draws as the streamed progress.
/// </summary>
public sealed class Log : IDisposable
{
    private readonly StreamWriter? file;
    private readonly Lock gate = new();

    /// <summary>The log file, or <see langword="null"/> when the directory could not be used.</summary>
    public string? FilePath { get; }

    /// <summary>Raised for records at <see cref="LogLevel.Info"/> and above.</summary>
    public event Action<LogLevel, string>? Message;

    /// <summary>Opens a log in <paramref name="directory"/>, falling back to no file when it cannot.</summary>
    public Log(string? directory)
    {
        if (directory is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(directory);
            FilePath = Path.Combine(directory, $"installer-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            file = new StreamWriter(FilePath, false, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            Write(LogLevel.Detail, $"belbetec Installer {Versions.Current}, {Platform.PlatformInfo.Current}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            file = null;
            FilePath = null;
        }
    }

    /// <summary>The conventional log directory under the local application data folder.</summary>
    public static string DefaultDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "belbetec", "installer", "logs");

    /// <summary>Detail that helps diagnose a failure and is otherwise noise.</summary>
    public void Detail(string text) => Write(LogLevel.Detail, text);

    /// <summary>Normal progress.</summary>
    public void Info(string text) => Write(LogLevel.Info, text);

    /// <summary>Something worth knowing that did not stop the run.</summary>
    public void Warning(string text) => Write(LogLevel.Warning, text);

    /// <summary>A failure.</summary>
    public void Error(string text) => Write(LogLevel.Error, text);

    /// <summary>Writes a record to the file and, at info and above, to the message sink.</summary>
    public void Write(LogLevel level, string text)
    {
        using (gate.EnterScope())
        {
            file?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level,-7} {text}");
        }

        if (level >= LogLevel.Info)
        {
            Message?.Invoke(level, text);
        }
    }

    /// <summary>Closes the log file.</summary>
    public void Dispose()
    {
        using (gate.EnterScope())
        {
            file?.Dispose();
        }
    }
}
