using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Belbetec.Installer.Security;

/// <summary>
/// Authenticode-Prüfung unter Windows: die Signatur der Datei muss gültig sein und den Herausgeber nennen.
/// Andere Systeme kennen kein Authenticode; dort kehrt Verify einfach zurück.
/// </summary>
public static partial class Authenticode
{
    public static void Verify(string path, string publisher)
    {
        if (!OperatingSystem.IsWindows()) return;
        var result = WinVerify(path);
        if (result != 0)
            throw new VerificationException($"{Path.GetFileName(path)}: Authenticode-Signatur ungültig (0x{result:X8})");
        string? signer;
        try
        {
#pragma warning disable SYSLIB0057 // CreateFromSignedFile has no replacement in X509CertificateLoader
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            signer = cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            throw new VerificationException($"{Path.GetFileName(path)}: Signaturzertifikat nicht lesbar: {ex.Message}", ex);
        }
        if (signer != publisher)
            throw new VerificationException($"{Path.GetFileName(path)} ist von \"{signer}\" signiert, erwartet \"{publisher}\"");
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [SupportedOSPlatform("windows")]
    private static unsafe int WinVerify(string path)
    {
        fixed (char* file = path)
        {
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)sizeof(WINTRUST_FILE_INFO), pcwszFilePath = (IntPtr)file };
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)sizeof(WINTRUST_DATA),
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 1, // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = (IntPtr)(&fileInfo),
                dwStateAction = 1,       // WTD_STATEACTION_VERIFY
            };
            var action = GenericVerifyV2;
            var result = WinVerifyTrust(IntPtr.Zero, &action, &data);
            data.dwStateAction = 2;      // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, &action, &data);
            return result;
        }
    }

    [LibraryImport("wintrust.dll")]
    private static unsafe partial int WinVerifyTrust(IntPtr hwnd, Guid* action, WINTRUST_DATA* data);

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }
}
