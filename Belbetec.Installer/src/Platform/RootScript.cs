using System.Text;

namespace Belbetec.Installer.Platform;

/// <summary>Ein sh-Skript, das mit Adminrechten läuft: jeder Befehl einzeln gequotet, beim ersten
/// Fehler bricht es ab (set -e).</summary>
public sealed class RootScript
{
    private readonly StringBuilder text = new("set -e\n");

    public RootScript Run(string file, params string[] args) => Then([file, .. args]);

    public RootScript Then(List<string> command)
    {
        text.AppendJoin(' ', command.Select(Quote)).Append('\n');
        return this;
    }

    /// <summary>Single quotes keep every character literal; a quote inside becomes '\''.</summary>
    private static string Quote(string word) => "'" + word.Replace("'", "'\\''") + "'";

    public override string ToString() => text.ToString();
}
