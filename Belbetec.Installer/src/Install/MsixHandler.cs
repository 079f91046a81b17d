/*
 * Adds an .msix for the current user by running Windows PowerShell's Add-AppxPackage without
 * elevation, logging its output and throwing on a non-zero exit code.
 */
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Install;

public sealed class MsixHandler : InstallHandler
{
    public override string Type => "msix";
    public override IReadOnlyCollection<string> Platforms { get; } = new[] { "windows" };
    public override IReadOnlyCollection<string> AllowedScopes { get; } = new[] { "benutzer" };
    public override bool VerifyFileSignature => true;

    public override async Task<InstallResult> InstallAsync(InstallContext ctx, CancellationToken ct)
    {
        // The file path reaches the script through an environment variable instead of being placed
        // into the command text, so characters in the path are not parsed as script;
        // ErrorActionPreference Stop turns a failed cmdlet into a non-zero exit code.
        var result = await ProcessRunner.RunAsync(
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                "$ErrorActionPreference = 'Stop'; Add-AppxPackage -Path $env:BELBETEC_INSTALLER_PAKET" },
            ct,
            new Dictionary<string, string> { ["BELBETEC_INSTALLER_PAKET"] = ctx.File });
        if (result.Combined.Length > 0) ctx.Log.Detail(result.Combined);
        if (result.ExitCode != 0)
            throw new InstallerException("Add-AppxPackage meldet einen Fehler: " + Elevation.Tail(result.Combined, 4), 1);
        return new InstallResult();
    }
}
