using System.Text.RegularExpressions;
using Belbetec.Installer.Model;

namespace Belbetec.Installer.Install;

public static partial class PromptValues
{
    /// <summary>
    /// Die Antworten auf die Abfragen des Pakets, wie die Schritte sie sehen: die angegebene, sonst die Vorgabe.
    /// Eine leere Angabe zählt als nicht angegeben.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Resolve(Package package, IReadOnlyDictionary<string, string>? values)
    {
        var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var prompt in package.Prompts ?? [])
        {
            var value = values?.GetValueOrDefault(prompt.Name) is { Length: > 0 } given ? given : prompt.Default;
            if (string.IsNullOrEmpty(value))
                throw new InstallerException($"Angabe „{prompt.Title}“ ({prompt.Name}) fehlt – mit --still bitte als --wert {prompt.Name}=… mitgeben", 2);
            if (prompt.IsSecret && !SecretText().IsMatch(value))
                throw new InstallerException($"„{prompt.Title}“ enthält Zeichen, die nicht erlaubt sind (Buchstaben, Ziffern und . _ ~ + / = : -, höchstens 500)", 2);
            if (prompt.Kind == "url" && !(Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps))
                throw new InstallerException($"„{prompt.Title}“ muss eine Adresse mit https:// sein", 2);
            resolved[prompt.Name] = value;
        }
        return resolved;
    }

    // Formprüfung für geheime Eingaben.
    [GeneratedRegex(@"^[A-Za-z0-9._~+/=:-]{1,500}$")]
    private static partial Regex SecretText();
}
