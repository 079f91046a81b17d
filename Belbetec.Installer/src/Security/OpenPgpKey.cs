using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Belbetec.Installer.Security;

/// <summary>
/// Der OpenPGP-Schlüssel einer Paketquelle, nur angenommen mit dem Fingerabdruck, den das signierte Manifest nennt.
/// </summary>
public sealed class OpenPgpKey
{
    private OpenPgpKey(string fingerprint, byte[] keyring, string armored)
    {
        Fingerprint = fingerprint;
        Keyring = keyring;
        Armored = armored;
    }

    /// <summary>40 Hex-Zeichen, groß geschrieben.</summary>
    public string Fingerprint { get; }

    /// <summary>Der Schlüssel als binärer OpenPGP-Schlüsselbund (was apt unter signed-by erwartet).</summary>
    public byte[] Keyring { get; }

    /// <summary>Der öffentliche Schlüssel in ASCII-Armor (für rpm und pacman).</summary>
    public string Armored { get; }

    /// <summary>
    /// Liest einen öffentlichen Schlüssel (binär oder ASCII-Armor) und behält nur den Schlüsselbund, dessen Hauptschlüssel
    /// den Fingerabdruck <paramref name="fingerprint"/> hat; sonst VerificationException.
    /// </summary>
    public static OpenPgpKey Load(byte[] data, string fingerprint)
    {
        PgpPublicKeyRingBundle bundle;
        try
        {
            using var input = PgpUtilities.GetDecoderStream(new MemoryStream(data));
            bundle = new PgpPublicKeyRingBundle(input);
        }
        catch (Exception ex) when (ex is IOException or PgpException)
        {
            throw new VerificationException($"Schlüssel der Paketquelle ist kein OpenPGP-Schlüssel: {ex.Message}", ex);
        }
        foreach (PgpPublicKeyRing ring in bundle.GetKeyRings())
        {
            var found = Convert.ToHexString(ring.GetPublicKey().GetFingerprint());
            if (!string.Equals(found, fingerprint, StringComparison.OrdinalIgnoreCase)) continue;
            var keyring = ring.GetEncoded();
            var armored = new MemoryStream();
            using (var armor = new ArmoredOutputStream(armored)) ring.Encode(armor);
            return new OpenPgpKey(found, keyring, System.Text.Encoding.ASCII.GetString(armored.ToArray()));
        }
        throw new VerificationException($"Schlüssel der Paketquelle hat nicht den Fingerabdruck {fingerprint}");
    }
}
