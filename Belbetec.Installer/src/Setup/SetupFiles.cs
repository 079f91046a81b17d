using System.Security;

namespace Belbetec.Installer.Setup;

/// Reine Texte für die Zeitplanung der automatischen Aktualisierung — ohne Dateisystem oder Anwendungsebenenwissen.
public static class SetupFiles
{
    /// <summary>
    /// Shared by the Windows task and the systemd unit, so both schedulers start the same update
    /// run; each entry stays a separate argv word.
    /// </summary>
    public static readonly string[] UpdateArguments = ["update", "--alle", "--still", "--hintergrund"];

    /// <summary>
    /// The XML declaration says UTF-16, so whoever writes this text to a file for the task
    /// scheduler must encode it as UTF-16 to match. Every caller-supplied value goes through XmlEscape so
    /// characters such as &amp;, &lt; and quotes cannot break the markup.
    /// </summary>
    public static string WindowsTaskXml(string executable, string user, bool highest = true)
    {
        string arguments = string.Join(' ', UpdateArguments);

        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
            + "<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n"
            + "  <RegistrationInfo>\r\n"
            + "    <Author>belbetec Computer &amp; Software e.U.</Author>\r\n"
            + "    <Description>Hält die mit dem belbetec Installer installierten Programme aktuell.</Description>\r\n"
            + "    <URI>" + XmlEscape(@"\belbetec\belbetec Installer Update") + "</URI>\r\n  </RegistrationInfo>\r\n"
            + "  <Triggers>\r\n"
            + "    <CalendarTrigger>\r\n"
            + "      <StartBoundary>2026-01-01T12:00:00</StartBoundary>\r\n"
            + "      <RandomDelay>PT1H</RandomDelay>\r\n"
            + "      <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>\r\n"
            + "    </CalendarTrigger>\r\n  </Triggers>\r\n"
            + "  <Principals>\r\n"
            + "    <Principal id=\"Benutzer\">\r\n"
            + "      <UserId>" + XmlEscape(user) + "</UserId>\r\n"
            + "      <LogonType>InteractiveToken</LogonType>\r\n"
            + "      <RunLevel>" + (highest ? "HighestAvailable" : "LeastPrivilege") + "</RunLevel>\r\n    </Principal>\r\n  </Principals>\r\n"
            + "  <Settings>\r\n"
            + "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n"
            + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n"
            + "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n"
            + "    <StartWhenAvailable>true</StartWhenAvailable>\r\n"
            + "    <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>\r\n"
            + "    <ExecutionTimeLimit>PT2H</ExecutionTimeLimit>\r\n"
            + "    <Enabled>true</Enabled>\r\n  </Settings>\r\n"
            + "  <Actions Context=\"Benutzer\">\r\n"
            + "    <Exec>\r\n"
            + "      <Command>" + XmlEscape(executable) + "</Command>\r\n"
            + "      <Arguments>" + XmlEscape(arguments) + "</Arguments>\r\n    </Exec>\r\n  </Actions>\r\n</Task>";
    }

    /// Service für die Zeitplanung unter systemd.
    public static string SystemdService(string executable) =>
        "[Unit]\r\n"
        + "Description=belbetec Installer: installierte Programme aktualisieren\r\n"
        + "Wants=network-online.target\r\n"
        + "After=network-online.target\r\n\r\n"
        + "[Service]\r\n"
        + "Type=oneshot\r\n"
        + "ExecStart=" + SystemdQuote(executable) + " " + string.Join(' ', UpdateArguments) + "\r\n";

    /// <summary>
    /// SecurityElement.Escape replaces &amp;, &lt;, &gt;, quotes and apostrophes with entities; the
    /// ?? guarantees a string so the concatenation never receives null.
    /// </summary>
    private static string XmlEscape(string s) => SecurityElement.Escape(s) ?? "";

    /// Setzt einen argv-Eintrag für systemd in Anführungszeichen; Backslashes, Anführungszeichen und Prozentzeichen werden maskiert.
    public static string SystemdQuote(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("%", "%%") + "\"";
}
