using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Belbetec.Installer.Security;

/// <summary>
/// Prüft die Ed25519-Signaturen (.sig: base64 über die genauen Bytes) gegen die angenommenen öffentlichen Schlüssel.
/// Ohne gültige Signatur wird nichts angenommen.
/// </summary>
public sealed class ManifestSignature(IEnumerable<string> publicKeys)
{
    private readonly List<Ed25519PublicKeyParameters> keys = publicKeys.Select(Key).ToList();

    /// <summary>Die Schlüssel aus BELBETEC_INSTALLER_SCHLUESSEL (base64, durch Kommas getrennt), sonst die eingebauten.</summary>
    public static ManifestSignature FromSettings() =>
        Environment.GetEnvironmentVariable("BELBETEC_INSTALLER_SCHLUESSEL") is { Length: > 0 } setting
            ? new ManifestSignature(setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            : new ManifestSignature(Defaults.ManifestKeys);

    private static Ed25519PublicKeyParameters Key(string text)
    {
        try
        {
            var bytes = Convert.FromBase64String(text.Trim());
            if (bytes.Length != Ed25519PublicKeyParameters.KeySize) throw new FormatException();
            return new Ed25519PublicKeyParameters(bytes);
        }
        catch (FormatException)
        {
            throw new InstallerException($"öffentlicher Schlüssel \"{text}\" ist kein Ed25519-Schlüssel (base64, 32 Bytes)");
        }
    }

    /// <summary>true, wenn einer der Schlüssel <paramref name="signatureText"/> als Signatur genau dieser Bytes bestätigt.</summary>
    public bool Verify(byte[] data, string signatureText)
    {
        byte[] signature;
        try { signature = Convert.FromBase64String(signatureText.Trim()); }
        catch (FormatException) { return false; }
        if (signature.Length != Ed25519PrivateKeyParameters.SignatureSize) return false;
        foreach (var key in keys)
        {
            var signer = new Ed25519Signer();
            signer.Init(false, key);
            signer.BlockUpdate(data, 0, data.Length);
            if (signer.VerifySignature(signature)) return true;
        }
        return false;
    }
}
