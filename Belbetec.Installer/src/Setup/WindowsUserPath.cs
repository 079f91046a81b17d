using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Belbetec.Installer.Setup;

/// Der PATH des Benutzers unter Windows: Einträge für einen Ordner ergänzen und wieder entfernen.
public static partial class WindowsUserPath
{

    [SupportedOSPlatform("windows")]
    public static bool Add(string dir, RegistryKey? environment = null) => Change(dir, environment, WithEntry);

    /// Entfernt den Eintrag des Ordners aus dem PATH des Benutzers; seine anderen Einträge bleiben. Gibt <c>false</c>, wenn er darin nicht vorkam.
    [SupportedOSPlatform("windows")]
    public static bool Remove(string dir, RegistryKey? environment = null) => Change(dir, environment, WithoutEntry);

    /// Der PATH um den Eintrag ergänzt (am Ende, mit Trenner dazwischen); <c>null</c>, wenn er schon darin vorkommt — dann bleibt alles unberührt.
    public static string? WithEntry(string current, string dir)
    {
        // Checking first keeps an existing entry in its position and spelling, and a null result
        // tells Change to leave the registry untouched.
        if (Contains(current, dir))
        {
            return null;
        }
        // An empty or blank PATH is replaced by the folder alone, avoiding a leading separator.
        if (string.IsNullOrWhiteSpace(current))
        {
            return dir;
        }
        // Example: "C:\a;" plus "C:\b" gives "C:\a;C:\b", not "C:\a;;C:\b".
        return current.EndsWith(';') ? current + dir : current + ";" + dir;
    }

    /// Der PATH um den Eintrag bereinigt — die anderen bleiben wörtlich wie bestehend; <c>null</c>, wenn der Eintrag nicht darin vorkommt.
    public static string? WithoutEntry(string current, string dir)
    {
        if (!Contains(current, dir))
        {
            return null;
        }
        // Every matching spelling is dropped, so duplicates such as "C:\x" and "C:\x\" all
        // disappear; the empty pieces and the remaining entries stay as written.
        return string.Join(';', current.Split(';').Where(e => !Same(e, dir)));
    }

    private static bool Contains(string current, string dir) =>
        !string.IsNullOrEmpty(current) && current.Split(';').Any(e => Same(e, dir));

    /// Vergleicht ohne Anführungszeichen und Endtrenner, mit aufgelösten Umgebungsvariablen und ohne Groß-/Kleinschreibung: <c>C:\x</c>, <c>C:\x\</c> und <c>"C:\x"</c> meinen denselben Ordner.
    private static bool Same(string entry, string dir) =>
        string.Equals(Normalize(entry), Normalize(dir), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The entry is trimmed, then its quotes are removed, then %VAR% is expanded, and only then are
    /// trailing slashes cut, so "%HOME%\" compares equal to its expanded form.
    /// </summary>
    private static string Normalize(string entry) =>
        Environment.ExpandEnvironmentVariables(entry.Trim().Trim('"')).TrimEnd('\\', '/');

    /// Die Änderung von HKEY_CURRENT_USER\Environment\Path. Der Typ des Werts bleibt erhalten (REG_EXPAND_SZ mit %VAR% darf nicht zu REG_SZ werden), die anderen Einträge bleiben unverändert.
    [SupportedOSPlatform("windows")]
    private static bool Change(string dir, RegistryKey? environment, Func<string, string, string?> change)
    {
        // A ';' would split the folder into two entries, and a '"' would not survive Normalize, so
        // such a folder could not be removed again.
        if (dir.Contains(';') || dir.Contains('"'))
        {
            throw new InstallerException($"Ordner lässt sich nicht in den PATH eintragen: {dir}");
        }
        // A key passed in by the caller stays open and gets no broadcast; only the key opened here
        // is disposed and announced.
        bool ownKey = environment is null;
        RegistryKey key = environment ?? Registry.CurrentUser.CreateSubKey("Environment");
        try
        {
            // Reading unexpanded keeps %VAR% tokens literal, so writing the value back does not
            // freeze their current values.
            object? raw = key.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A value of another registry type, such as binary or multi-string, is left alone
            // instead of being overwritten.
            if (raw is not null and not string)
            {
                throw new InstallerException($"Der PATH des Benutzers hat eine unerwartete Art ({key.GetValueKind("Path")}); er bleibt unverändert.");
            }
            string current = (string?)raw ?? "";

            string? updated = change(current, dir);
            if (updated is null)
            {
                return false;
            }
            // An empty result, which happens when the folder was the only entry, removes the value
            // instead of storing an empty Path.
            if (updated.Length == 0)
            {
                key.DeleteValue("Path", throwOnMissingValue: false);
            }
            else
            {
                // A new value becomes REG_EXPAND_SZ; an existing REG_SZ stays REG_SZ, and every
                // other kind is written as REG_EXPAND_SZ.
                RegistryValueKind kind = raw is null
                    ? RegistryValueKind.ExpandString
                    : key.GetValueKind("Path");
                key.SetValue("Path", updated, kind is RegistryValueKind.String ? RegistryValueKind.String : RegistryValueKind.ExpandString);
            }

            if (ownKey)
            {
                Broadcast();
            }
            return true;
        }
        finally
        {
            if (ownKey)
            {
                key.Dispose();
            }
        }
    }

    /// Teilt allen Fenstern mit, dass die Umgebung neu eingelesen werden soll. Neue Fenster sehen den neuen PATH.
    [SupportedOSPlatform("windows")]
    private static void Broadcast() => SendMessageTimeoutW(
        new IntPtr(0xffff), 0x001A, IntPtr.Zero, "Environment",
        0x0002, 2000, out _);

    /// <summary>
    /// Broadcast sends HWND_BROADCAST (0xffff) with WM_SETTINGCHANGE (0x001A) and SMTO_ABORTIFHUNG,
    /// waiting up to 2000 ms per window so a hung window cannot block the installer.
    /// </summary>
    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint SendMessageTimeoutW(
        nint hWnd, uint msg, nint wParam, string lParam,
        uint flags, uint timeout, out nint result);
}
