/*
 * Checks the signature and key code. ManifestSignature is tested with freshly generated Ed25519
 * key pairs from BouncyCastle. OpenPgpKey is tested with key files fetched from the running
 * service through UpdateService.
 */
using System.Text;
using Belbetec.Installer.Security;
using Belbetec.Installer.Service;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Belbetec.Installer.Tests;

[Collection("Testquelle")]
public sealed class SecurityTests(TestService service)
{
    /// <summary>
    /// Returns a base64 public key together with a function that signs bytes with the matching
    /// private key and returns the signature as base64.
    /// </summary>
    private static (string PublicKey, Func<byte[], string> Sign) NewKey()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        return (Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()), data =>
        {
            var signer = new Ed25519Signer();
            signer.Init(true, key);
            signer.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        });
    }

    [Fact]
    public void OnlyExactBytesSignedByAnAcceptedKeyVerify()
    {
        var (publicKey, sign) = NewKey();
        var (otherKey, signOther) = NewKey();
        var data = Encoding.UTF8.GetBytes("{\"produkt\":\"beispiel\"}");
        var signature = new ManifestSignature([publicKey]);

        // Whitespace around the signature text is accepted. One flipped bit in the data, a
        // signature made by another key, or text that is not base64 must each fail.
        Assert.True(signature.Verify(data, " " + sign(data) + "\n"));
        var changed = data.ToArray();
        changed[3] ^= 1;
        Assert.False(signature.Verify(changed, sign(data)));
        Assert.False(signature.Verify(data, signOther(data)));
        Assert.False(signature.Verify(data, "kein base64"));
        // A signature verifies if any accepted key made it, so adding the second key lets its
        // signature pass.
        Assert.True(new ManifestSignature([publicKey, otherKey]).Verify(data, signOther(data)));
    }

    [Fact]
    public async Task PackageSourceKeyMustHaveTheNamedFingerprint()
    {
        const string fingerprint = "87D1DFCD3E0197590BCD49963EDCD60006D48439";
        using var updates = new UpdateService(new Uri(service.Source));
        foreach (var path in new[] { "keys/belbetec-archive-keyring.gpg", "keys/belbetec-repo.asc" })
        {
            var data = await updates.GetBytesAsync(path, 256 * 1024, CancellationToken.None);
            // Both key files must yield the named fingerprint, and asking for a different
            // fingerprint must throw VerificationException.
            Assert.Equal(fingerprint, OpenPgpKey.Load(data, fingerprint).Fingerprint);
            Assert.Throws<VerificationException>(() => OpenPgpKey.Load(data, "0000000000000000000000000000000000000000"));
        }
    }
}
