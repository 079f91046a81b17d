/*
 * Platform helpers for the installer, in three parts. A single-instance guard uses a named event
 * in the session namespace: a second launch sets that event and the first launch runs a callback.
 * TargetPaths checks placeholder-based target templates with Problem, and Resolve turns them into
 * full OS-specific paths. When the installer runs with a full elevated token on Windows,
 * UserProcess starts programs as the desktop user instead. For that it takes a primary token from
 * ShellToken, which copies the shell's token only after confirming both processes belong to the
 * same account.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Belbetec.Installer.Model;
using static Belbetec.Installer.Platform.Native;

namespace Belbetec.Installer.Platform;

/// <summary>
/// A returned guard owns the event handle and a background listener thread. Dispose it at shutdown
/// to stop the listener and close the handle.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// The only access right SetEvent needs when a later launch opens the existing event.
    /// </summary>
    private const uint EVENT_MODIFY_STATE = 0x0002;
    /// <summary>
    /// Passed to AllowSetForegroundWindow so any process, including the first instance, may take
    /// the foreground.
    /// </summary>
    private const int ASFW_ANY = -1;

    private Thread? listener;
    private readonly CancellationTokenSource stop = new();
    // Windows-Handles – alles, was beim Beenden geschlossen wird.
    private readonly List<IDisposable> held = [];

    private SingleInstance() { }

    /// <summary>
    /// Returns a guard when this process created the event and null when another launch already
    /// did. On any of the listed exceptions it returns a guard with no event and no listener, so
    /// the caller carries on as if it were the only instance.
    /// </summary>
    public static SingleInstance? TryAcquire(string name, string directory, Action onSignal)
    {
        try { return AcquireWindows(name, onSignal); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException or Win32Exception) { return new SingleInstance(); }
    }

    // Versucht es erneut, bis wait vergangen ist.
    public static SingleInstance? TryAcquire(string name, string directory, Action onSignal, TimeSpan wait)
    {
        // The first attempt is always made, even with a zero wait. Tries come every 150 ms, so a
        // one-second wait gives about eight attempts (0, 150, …, 1050 ms) before null is returned.
        var deadline = Environment.TickCount64 + (long)wait.TotalMilliseconds;
        while (true)
        {
            if (TryAcquire(name, directory, onSignal) is { } instanz) return instanz;
            if (Environment.TickCount64 >= deadline) return null;
            Thread.Sleep(150);
        }
    }

    /// <summary>
    /// True only when an existing event could be opened and set. It is false when no first instance
    /// exists in this session, or when one of the listed exceptions occurs.
    /// </summary>
    public static bool SignalExisting(string name, string directory)
    {
        try { return SignalWindows(name); } catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException or TimeoutException) { return false; }
    }

    public void Dispose()
    {
        // Cancelling first wakes the listener's WaitAny through the token's wait handle, so the
        // loop ends before its event is closed below.
        stop.Cancel();
        // Skipped on the listener thread itself, for example when Dispose is called from inside
        // onSignal, because a thread joining itself would never return. Otherwise the join gives
        // up after two seconds.
        if (listener != null && listener != Thread.CurrentThread) listener.Join(TimeSpan.FromSeconds(2));
        foreach (var gehalten in held) gehalten.Dispose();
        held.Clear();
    }

    /// <summary>
    /// The Local\ prefix places the event in the per-session namespace, so launches in other logon
    /// sessions do not see each other.
    /// </summary>
    private static string EventName(string name) => @"Local\" + name;

    // Das benannte Event lebt, solange ein Handle es hält. Eine zweite Kopie signalisiert darüber die
    // zuerst gestartete, statt sich selbst zu öffnen. Zugriff haben nur der eigene Benutzer, SYSTEM und
    // Administratoren.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static unsafe SingleInstance? AcquireWindows(string name, Action onSignal)
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value
            ?? throw new InvalidOperationException("eigene SID unbekannt");
        // Revision 1 SDDL with one allow entry for each of the three accounts. The API allocates
        // the descriptor, and the finally below frees it with LocalFree once CreateEventW has used
        // it.
        if (!ConvertStringSecurityDescriptorToSecurityDescriptorW($"D:(A;;GA;;;{sid})(A;;GA;;;SY)(A;;GA;;;BA)", 1, out var descriptor, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastPInvokeError());

        EventWaitHandle signal;
        int code;
        try
        {
            var sa = new SECURITY_ATTRIBUTES { nLength = sizeof(SECURITY_ATTRIBUTES), lpSecurityDescriptor = descriptor };
            var handle = CreateEventW(&sa, false, false, EventName(name));
            // Read straight after the call, because a non-zero handle is returned both for a new
            // event and for an existing one. Only this error code tells them apart.
            code = Marshal.GetLastPInvokeError();
            if (handle == IntPtr.Zero) throw new Win32Exception(code);
            // The raw handle is wrapped so disposal closes it. With auto-reset, several SetEvent
            // calls made before the listener waits collapse into a single onSignal call.
            signal = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = new SafeWaitHandle(handle, true) };
        }
        finally { LocalFree(descriptor); }
        // Already exists: it was CREATED by the first launch – we are not the owner; signaling the existing one is intended.
        if (code == 183) { signal.Dispose(); return null; }

        var guard = new SingleInstance();
        guard.held.Add(signal);
        var stopped = guard.stop.Token;
        // The listener runs as a background thread, so it never keeps the process alive on exit.
        guard.listener = new Thread(() =>
        {
            // Index 0 is the named event and index 1 is the cancellation handle. onSignal runs on
            // this thread, not on the caller's, so UI code must marshal its own work.
            try { while (WaitHandle.WaitAny([signal, stopped.WaitHandle]) == 0) onSignal(); }
            // Das Event wurde beim Beenden geschlossen – kein Fehler.
            catch (ObjectDisposedException) { }
        }) { IsBackground = true, Name = "belbetec-installer-instanz" };
        guard.listener.Start();
        return guard;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool SignalWindows(string name)
    {
        // A zero handle means no event of that name exists in this session, so there is no first
        // instance to signal.
        var handle = OpenEventW(EVENT_MODIFY_STATE, false, EventName(name));
        if (handle == IntPtr.Zero) return false;
        try
        {
            // Der ersten Kopie erlauben, ihr Fenster in den Vordergrund zu holen.
            AllowSetForegroundWindow(ASFW_ANY);
            SetEvent(handle);
            return true;
        }
        finally { CloseHandle(handle); }
    }
}

public static partial class TargetPaths
{
    /// <summary>
    /// Problem uses the first list only for scope "system" and the second for any other scope
    /// value.
    /// </summary>
    private static readonly string[] SystemPlaceholders = ["{programme}", "{bin}", "{dienste}"];
    private static readonly string[] UserPlaceholders = ["{benutzer-programme}", "{benutzer-bin}", "{benutzer-daten}"];

    /// <summary>Closed target schema: the template starts with
    /// {programme}, {bin} or {dienste} (scope "system") or {benutzer-programme},
    /// {benutzer-bin} or {benutzer-daten} (other scopes), followed by a relative
    /// path with 1–100-character segments (first char A–Z a–z 0–9), none ending
    /// in "." or " ".</summary>
    public static string? Problem(string template, string scope)
    {
        // Returns null when the template is valid, otherwise a message. For example, "{bin}/tool"
        // in scope "system" passes, while "{bin}" alone fails because there is no slash after the
        // placeholder.
        if (string.IsNullOrWhiteSpace(template)) return "ziel fehlt";
        var slash = template.IndexOf('/');
        if (slash < 0) return $"ziel \"{template}\" braucht nach dem Platzhalter mindestens einen Ordner oder Dateinamen";
        var placeholder = template[..slash];
        var erlaubte = scope == "system" ? SystemPlaceholders : UserPlaceholders;
        if (!erlaubte.Contains(placeholder)) return $"ziel \"{template}\" muss mit {string.Join(" oder ", erlaubte)} beginnen (bereich {scope})";
        // Every part after the first slash must match Segment. "..", an empty part from "a//b" or
        // a trailing slash, and "name." all fail, so a valid template cannot step out of its root.
        foreach (var segment in template[(slash + 1)..].Split('/'))
            if (!Segment().IsMatch(segment) || segment.EndsWith('.') || segment.EndsWith(' '))
                return $"ziel \"{template}\": Abschnitt \"{segment}\" ist nicht erlaubt";
        return null;
    }

    /// <summary>
    /// Throws InstallerException with Problem's message before anything is resolved. Only validated
    /// templates reach Root.
    /// </summary>
    public static string Resolve(string template, string scope, PlatformInfo platform)
    {
        var fehler = Problem(template, scope);
        if (fehler != null) throw new InstallerException(fehler);
        var slash = template.IndexOf('/');
        var root = Root(template[..slash], platform);
        // GetFullPath turns the result into an absolute, normalized path. For example,
        // "{benutzer-bin}/tool" on Linux becomes home/.local/bin/tool.
        return Path.GetFullPath(Path.Combine(
            [root, .. template[(slash + 1)..].Split('/')]));
    }

    /// <summary>
    /// Unlike Resolve, this does no validation and no GetFullPath. It replaces a leading
    /// placeholder only when a slash follows it. Text such as "{bin}" alone or "x/{bin}/y" is
    /// returned unchanged.
    /// </summary>
    public static string Expand(string text, PlatformInfo platform)
    {
        foreach (var p in new[] { "{programme}", "{benutzer-programme}", "{bin}", "{benutzer-bin}", "{benutzer-daten}", "{dienste}" })
        {
            if (!text.StartsWith(p + "/", StringComparison.Ordinal)) continue;
            var rest = text[(p.Length + 1)..].Split('/');
            var root = Root(p, platform);
            return Path.Combine([root, .. rest]);
        }
        return text;
    }

    private static string Root(string placeholder, PlatformInfo platform)
    {
        // Used only by the macOS and catch-all arms. The Windows arms take their roots from
        // special folders instead.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Arm order matters: the windows and macOS arms come before the catch-all arms, so any other
        // OS gets the Linux-style roots where a placeholder has them. Placeholder names that no arm
        // matches throw.
        return (platform.Os, placeholder) switch
        {
            ("windows", "{programme}" or "{bin}" or "{dienste}") => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            ("windows", "{benutzer-programme}" or "{benutzer-bin}") => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"),
            ("windows", "{benutzer-daten}") => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ("macos", "{bin}") => "/usr/local/bin",
            ("macos", "{benutzer-bin}") => Path.Combine(home, ".local", "bin"),
            ("macos", "{benutzer-daten}") => Path.Combine(home, "Library", "Application Support"),
            ("macos", "{dienste}") => "/usr/local",
            ("macos", "{programme}") => "/Applications",
            ("macos", "{benutzer-programme}") => Path.Combine(home, "Applications"),
            // {benutzer-daten} = data folder under XDG_DATA_HOME.
            (_, "{benutzer-daten}") => Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg ? xdg : Path.Combine(home, ".local", "share"),
            ("linux", "{dienste}") => "/opt",
            ("linux", "{programme}") => "/opt",
            ("linux", "{benutzer-programme}") => Path.Combine(home, ".local", "opt"),
            (_, "{bin}") => "/usr/local/bin",
            (_, "{benutzer-bin}") => Path.Combine(home, ".local", "bin"),
            _ => throw new InstallerException($"Platzhalter {placeholder} gibt es auf {platform.Os} nicht"),
        };
    }

    /// <summary>
    /// A segment is 1 to 100 characters: a letter or digit, then up to 99 letters, digits, '.',
    /// '_', space, '+' or '-'.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._ +-]{0,99}$")]
    private static partial Regex Segment();
}

/// <summary>Läuft der Installer erhoben, starten Programme trotzdem ohne Adminrechte als der angemeldete Benutzer –
/// mit dem Token der Shell (CreateProcessWithTokenW).</summary>
public static class UserProcess
{
    /// <summary>
    /// The TOKEN_ELEVATION_TYPE value for a full elevated token, compared with
    /// ShellToken.ElevationType.
    /// </summary>
    private const int TokenElevationTypeFull = 2;
    private const uint HANDLE_FLAG_INHERIT = 0x1;
    private const int STARTF_USESHOWWINDOW = 0x1;
    private const int STARTF_USESTDHANDLES = 0x100;
    private const int SW_HIDE = 0;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint WAIT_TIMEOUT = 258;

    /// <summary>
    /// The shell route is used only on Windows when this process is elevated with a full token; otherwise the
    /// normal runner starts the program directly.
    /// </summary>
    private static bool ViaShell => OperatingSystem.IsWindows() && Elevation.IsPrivileged && ShellToken.ElevationType() == TokenElevationTypeFull;

    /// <summary>
    /// The route is chosen again on each call. The shell route fills in a five-minute timeout when
    /// none is given, while the other route passes the null through.
    /// </summary>
    public static Task<ProcessResult> RunAsync(string file, IReadOnlyList<string> args, CancellationToken ct,
        IDictionary<string, string>? environment = null, TimeSpan? timeout = null, bool visible = false)
        => ViaShell
            ? RunWindowsAsync(file, args, environment, timeout ?? TimeSpan.FromMinutes(5), visible, ct)
            : ProcessRunner.RunAsync(file, args, ct, environment, timeout, TimeSpan.FromSeconds(3));

    // Prüft, dass Shell und eigener Prozess dasselbe Konto meinen.
    public static void EnsureSameUser()
    {
        // Fetching the shell token runs the account comparison in ShellToken.OpenPrimary and
        // throws on a mismatch. The token itself is dropped right away, and when not elevated
        // nothing is checked.
        if (ViaShell) ShellToken.OpenPrimary().Dispose();
    }

    /// <summary>
    /// The blocking wait loop runs on the thread pool. A token that is already cancelled yields a
    /// cancelled task without starting anything.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Task<ProcessResult> RunWindowsAsync(string file, IReadOnlyList<string> args,
        IDictionary<string, string>? environment, TimeSpan timeout, bool visible, CancellationToken ct)
        => Task.Run(() => RunAsShellUser(file, args, environment, timeout, visible, ct), ct);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static unsafe ProcessResult RunAsShellUser(string file, IReadOnlyList<string> args,
        IDictionary<string, string>? environment, TimeSpan timeout, bool visible, CancellationToken ct)
    {
        // The primary token is disposed when this method returns, after the child has been started
        // with it.
        using var token = ShellToken.OpenPrimary();
        // The command line is built as a writable buffer ending in a null character and pinned
        // below, since the API takes a mutable command line.
        var command = (ProcessRunner.JoinWindowsArguments([file, .. args]) + "\0").ToCharArray();
        // The child starts in the user's profile folder, not in the installer's working directory.
        var cwd = (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\0").ToCharArray();

        var environmentBlock = IntPtr.Zero;
        var stdoutRead = IntPtr.Zero; var stdoutWrite = IntPtr.Zero;
        var stderrRead = IntPtr.Zero; var stderrWrite = IntPtr.Zero;
        var stdin = IntPtr.Zero; var stdinWrite = IntPtr.Zero;
        var pi = new PROCESS_INFORMATION();
        try
        {
            // Built first, so the finally frees it on every path, including a failed start.
            environmentBlock = EnvironmentBlock(token, environment);
            var sa = new SECURITY_ATTRIBUTES { nLength = sizeof(SECURITY_ATTRIBUTES), bInheritHandle = 1 };
            Pipe(&sa, out stdoutRead, out stdoutWrite);
            Pipe(&sa, out stderrRead, out stderrWrite);
            Pipe(&sa, out stdin, out stdinWrite);
            // The parent's ends of the pipes must not be inherited. Otherwise the child would hold
            // its own pipes open and the reads below would never see end-of-file.
            SetHandleInformation(stdoutRead, HANDLE_FLAG_INHERIT, 0);
            SetHandleInformation(stderrRead, HANDLE_FLAG_INHERIT, 0);
            SetHandleInformation(stdinWrite, HANDLE_FLAG_INHERIT, 0);

            // The pipe ends are always handed over. The hide flag is added only when visible is
            // false, while CREATE_NO_WINDOW below is passed in both cases.
            var si = new STARTUPINFO
            {
                cb = sizeof(STARTUPINFO),
                dwFlags = STARTF_USESTDHANDLES | (visible ? 0 : STARTF_USESHOWWINDOW),
                wShowWindow = SW_HIDE,
                hStdInput = stdin, hStdOutput = stdoutWrite, hStdError = stderrWrite,
            };
            bool ok;
            // fixed pins both buffers while the API reads them. CREATE_UNICODE_ENVIRONMENT matches
            // the UTF-16 block built by EnvironmentBlock.
            fixed (char* c = command, w = cwd)
                ok = CreateProcessWithTokenW(token, 0, IntPtr.Zero, c,
                    CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, environmentBlock, w, &si, &pi);
            if (!ok)
            {
                var code = Marshal.GetLastPInvokeError();
                // 1058: der Dienst „Sekundäre Anmeldung“ ist deaktiviert.
                var dienst = code == 1058 ? " (der Windows-Dienst „Sekundäre Anmeldung“ ist deaktiviert)" : "";
                throw new UserStartException($"{Path.GetFileName(file)} lässt sich ohne Adminrechte nicht starten{dienst}: {new Win32Exception(code).Message}");
            }
        }
        catch
        {
            // The parent's read ends are only closed here on failure, because on success they pass
            // to the readers below.
            CloseIfOpen(ref stdoutRead); CloseIfOpen(ref stderrRead);
            throw;
        }
        finally
        {
            if (environmentBlock != IntPtr.Zero) Marshal.FreeHGlobal(environmentBlock);
            // Closing the child's ends in the parent lets ReadToEnd finish once the child exits.
            // Closing the stdin write end means the child reads end-of-file at once.
            CloseIfOpen(ref stdoutWrite); CloseIfOpen(ref stderrWrite); CloseIfOpen(ref stdin); CloseIfOpen(ref stdinWrite);
        }

        // StreamReader räumt den Handle auf; SafeFileHandle umschließt ihn sofort.
        using var process = new SafeProcessHandle(pi.hProcess, ownsHandle: true);
        // The thread handle is not needed; only the process handle is kept for waiting and for
        // reading the exit code.
        Native.CloseHandle(pi.hThread);
        using var stdout = new StreamReader(new FileStream(new SafeFileHandle(stdoutRead, ownsHandle: true), FileAccess.Read, 4096, false), System.Text.Encoding.UTF8);
        using var stderr = new StreamReader(new FileStream(new SafeFileHandle(stderrRead, ownsHandle: true), FileAccess.Read, 4096, false), System.Text.Encoding.UTF8);
        // Both streams are drained at the same time, so a child that fills one pipe does not block
        // while the other is being read.
        var collectOut = Task.Run(() => stdout.ReadToEnd());
        var collectErr = Task.Run(() => stderr.ReadToEnd());

        var deadline = DateTime.UtcNow + timeout;
        // Polls every 200 ms so cancellation and the deadline are noticed. Any result other than
        // WAIT_TIMEOUT ends the loop.
        while (WaitForSingleObject(process.DangerousGetHandle(), 200u) == WAIT_TIMEOUT)
        {
            if (ct.IsCancellationRequested || DateTime.UtcNow >= deadline)
            {
                // TerminateProcess allein lässt weitergestartete Prozesse unberührt. Den Kindbaum erst über
                // System.Diagnostics zu beenden, spart fragile Snapshot-P/Invokes.
                try
                {
                    using var tree = Process.GetProcessById(pi.dwProcessId); tree.Kill(entireProcessTree: true);
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception or AggregateException)
                { TerminateProcess(process.DangerousGetHandle(), 1); }
                // Cancellation takes precedence and surfaces as OperationCanceledException. Only a
                // plain timeout becomes an InstallerException.
                ct.ThrowIfCancellationRequested();
                throw new InstallerException($"{file} hat nicht rechtzeitig geantwortet");
            }
        }
        // The unsigned exit code is cast to int, so large NTSTATUS codes turn negative; for
        // example, 0xC0000005 reads as -1073741819.
        GetExitCodeProcess(process.DangerousGetHandle(), out var exit);
        // Output that has not finished within three seconds is reported as an empty string rather
        // than blocking the result.
        Task.WaitAll([collectOut, collectErr], TimeSpan.FromSeconds(3));
        return new ProcessResult((int)exit, collectOut.IsCompletedSuccessfully ? collectOut.Result : "", collectErr.IsCompletedSuccessfully ? collectErr.Result : "");
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static unsafe void Pipe(SECURITY_ATTRIBUTES* sa, out IntPtr read, out IntPtr write)
    {
        // A buffer size of 0 asks CreatePipe for its default buffer size.
        if (!CreatePipe(out read, out write, sa, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    /// <summary>Block of the user's environment with the extra variables merged in
    /// (keys case-insensitive).</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IntPtr EnvironmentBlock(SafeAccessTokenHandle token, IDictionary<string, string>? extra)
    {
        // false means the block holds only the user's own variables, without the installer's
        // environment.
        if (!CreateEnvironmentBlock(out var block, token, false))
            throw new InstallerException("Umgebung des Benutzers nicht lesbar: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        // The dictionary ignores case, so an extra key such as "path" replaces the user's "Path"
        // instead of adding a second entry.
        var variables = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The block is UTF-16; ANSI decoding would
            // break accents in names and paths.
            for (var p = block; Marshal.PtrToStringUni(p) is { Length: > 0 } entry; p += (entry.Length + 1) * 2)
            {
                // The search starts at index 1 so that a name beginning with '=' keeps it. For
                // "=C:=C:\x", the key is "=C:".
                var split = entry.IndexOf('=', 1);
                if (split > 0) variables[entry[..split]] = entry[(split + 1)..];
            }
        }
        finally { DestroyEnvironmentBlock(block); }
        // Extra variables win over the user's values.
        foreach (var (k, v) in extra ?? new Dictionary<string, string>()) variables[k] = v;
        // Each entry becomes "key=value\0", and a final "\0" ends the block. The caller releases
        // it with FreeHGlobal.
        return Marshal.StringToHGlobalUni(string.Concat(variables.Select(kv => $"{kv.Key}={kv.Value}\0")) + "\0");
    }

    /// <summary>
    /// The handle is zeroed after closing, so the catch and finally above can both call this
    /// without closing a handle twice.
    /// </summary>
    internal static void CloseIfOpen(ref IntPtr h) { if (h != IntPtr.Zero) Native.CloseHandle(h); h = IntPtr.Zero; }
}

/// <summary>Shell-Token für ohne Adminrechte gestartete Kindprozesse.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class ShellToken
{
    private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;
    private const uint TOKEN_DUPLICATE = 0x0002;
    private const uint TOKEN_QUERY = 0x0008;
    private const uint TOKEN_ADJUST_DEFAULT = 0x0080;
    private const uint TOKEN_ADJUST_SESSIONID = 0x0100;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    /// <summary>
    /// Information class 18 of GetTokenInformation; 2 and 1 below are the impersonation level and
    /// the primary token type for DuplicateTokenEx.
    /// </summary>
    private const int TokenElevationType = 18;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;

    /// <summary>TOKEN_ELEVATION_TYPE: 1 default, 2 full (already elevated), 3 limited; 0 if unreadable.</summary>
    public static int ElevationType()
    {
        // Returns 0 when the own token cannot be opened or read. Callers then treat the process as
        // not fully elevated.
        if (!Native.OpenProcessToken(Native.GetCurrentProcess(), TOKEN_QUERY, out var token)) return 0;
        using (token)
            return Native.GetTokenInformation(token, TokenElevationType, out var type, sizeof(int), out _) ? type : 0;
    }

    /// <summary>The user's own default logon token, duplicated so that it may
    /// serve as the primary token of a new process.</summary>
    public static SafeAccessTokenHandle OpenPrimary()
    {
        // There is no shell window when no desktop session runs this process, for example under a
        // service.
        var shell = Native.GetShellWindow();
        if (shell == IntPtr.Zero) throw new InstallerException(
            "Keine angemeldete Sitzung mit Desktop gefunden – bitte angemeldet und ohne Adminrechte starten.");
        Native.GetWindowThreadProcessId(shell, out var pid);
        // Limited query rights are enough to open the token of the shell's process.
        var process = Native.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) throw new InstallerException("Shell der Sitzung nicht erreichbar: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
        try
        {
            if (!Native.OpenProcessToken(process, TOKEN_DUPLICATE | TOKEN_ASSIGN_PRIMARY | TOKEN_QUERY, out var shellToken))
                throw new InstallerException("Token der Shell nicht lesbar: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            using (shellToken)
            {
                if (!Native.OpenProcessToken(Native.GetCurrentProcess(), TOKEN_QUERY, out var own)) throw new Win32Exception(Marshal.GetLastWin32Error());
                using (own)
                {
                    // Compares the two string SIDs exactly. A mismatch means elevation came from a
                    // different account, and the extra argument carries exit code 2.
                    if (!string.Equals(UserSid(shellToken), UserSid(own), StringComparison.Ordinal))
                        // Eigener Exit-Code 2, getrennt vom allgemeinen Fehler 1.
                        throw new InstallerException("Der Installer läuft unter einem anderen Konto als der angemeldete Benutzer " +
                            "(Adminrechte mit fremdem Kennwort). Programme und Claude-Plugins des Benutzers gehören in dessen " +
                            "Profil: bitte ohne Adminrechte über die Befehlszeile installieren: belbetec-installer installiere <produkt>",
                            2);
                }
                // Duplicated as a primary token so it can be passed to CreateProcessWithTokenW.
                // The caller owns and disposes the returned handle.
                if (!Native.DuplicateTokenEx(shellToken, TOKEN_DUPLICATE | TOKEN_ASSIGN_PRIMARY | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID,
                        IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var primary))
                    throw new InstallerException("Token der Shell nicht nutzbar: " + new Win32Exception(Marshal.GetLastWin32Error()).Message);
                return primary;
            }
        }
        finally { Native.CloseHandle(process); }
    }

    private static string UserSid(SafeAccessTokenHandle token)
    {
        // A first call with no buffer only asks for the needed size. A real failure surfaces in
        // the second call below.
        Native.GetTokenInformation(token, 1 /*TokenUser*/, IntPtr.Zero, 0, out var size);
        var info = Marshal.AllocHGlobal(size);
        try
        {
            if (!Native.GetTokenInformation(token, 1, info, size, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // TOKEN_USER starts with a pointer to the SID, which is read here and converted to its
            // string form.
            if (!Native.ConvertSidToStringSidW(Marshal.ReadIntPtr(info), out var sid))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try { return Marshal.PtrToStringUni(sid)!; }
            finally { Native.LocalFree(sid); }
        }
        finally { Marshal.FreeHGlobal(info); }
    }
}
