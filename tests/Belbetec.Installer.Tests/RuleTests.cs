/*
 * Calls installer library types directly in the test process, without the update service. It
 * checks how prompt values are resolved and validated, how the process runner returns output and
 * handles timeouts, that root scripts run through Elevation stop at the first failure, and which
 * platform is detected.
 */
using Belbetec.Installer.Install;
using Belbetec.Installer.Model;
using Belbetec.Installer.Platform;

namespace Belbetec.Installer.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Builds a package whose prompt list is the only field set; all other fields keep their
    /// defaults.
    /// </summary>
    private static Package WithPrompts(params Prompt[] prompts) => new() { Prompts = [.. prompts] };

    [Fact]
    public void PromptValuesTakeGivenThenDefaultAndCheckSecretsAndUrls()
    {
        var package = WithPrompts(
            new Prompt { Name = "ort", Title = "Ort", Default = "Wien" },
            new Prompt { Name = "code", Title = "Code", Kind = "geheim" });
        // A given value wins, and a missing one falls back to the prompt's Default, as ort shows.
        var values = PromptValues.Resolve(package, new Dictionary<string, string> { ["code"] = "abc-123" });
        Assert.Equal("Wien", values["ort"]);
        Assert.Equal("abc-123", values["code"]);

        // With no values given, the geheim prompt has no default, so resolution throws and the
        // message names code; a value containing a space and a semicolon is rejected as well.
        Assert.Contains("code", Assert.Throws<InstallerException>(() => PromptValues.Resolve(package, null)).Message);
        Assert.Throws<InstallerException>(() => PromptValues.Resolve(package, new Dictionary<string, string> { ["code"] = "a b;c" }));
        var url = WithPrompts(new Prompt { Name = "adresse", Title = "Adresse", Kind = "url" });
        // A plain http address given for a url prompt must be rejected.
        Assert.Throws<InstallerException>(() => PromptValues.Resolve(url, new Dictionary<string, string> { ["adresse"] = "http://example.invalid" }));
    }

    [Fact]
    public async Task ProcessRunnerReturnsBothStreamsAndEndsOnTimeout()
    {
        // The argument after the script text becomes $0 and the next one becomes $1, so the output
        // line joins eins from the arguments with zwei from the added environment variable. Exit
        // code 3 comes back in the result rather than as an exception.
        var result = await ProcessRunner.RunAsync("sh", ["-c", "echo $1 $WERT; echo fehler >&2; exit 3", "sh", "eins"], CancellationToken.None,
            new Dictionary<string, string> { ["WERT"] = "zwei" });
        Assert.Equal((3, "eins zwei", "fehler"), (result.ExitCode, result.Output.Trim(), result.Error.Trim()));
        // A 300 ms timeout on a 30 s sleep must surface as an InstallerException.
        await Assert.ThrowsAsync<InstallerException>(() =>
            ProcessRunner.RunAsync("sleep", ["30"], CancellationToken.None, timeout: TimeSpan.FromMilliseconds(300)));
    }

    [Fact]
    public async Task RootScriptStopsAtTheFirstFailingCommand()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The apostrophe in the file name makes the run depend on the argument reaching touch
        // intact.
        var marker = Path.Combine(dir, "it's here");
        await new Elevation(true).RunRootScriptAsync(new RootScript().Run("touch", marker).Run("true"), dir, CancellationToken.None);
        Assert.True(File.Exists(marker));
        File.Delete(marker);
        // Because false fails first, touch must not run, so the marker stays absent.
        await Assert.ThrowsAsync<InstallerException>(() =>
            new Elevation(true).RunRootScriptAsync(new RootScript().Run("false").Run("touch", marker), dir, CancellationToken.None));
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public void PlatformIsThisLinux()
    {
        var platform = PlatformInfo.Current;
        Assert.Equal(("linux", Platforms.Linux), (platform.Os, platform.Platform));
        // Only x64 and arm64 are accepted as the architecture.
        Assert.Contains(platform.Arch, new[] { "x64", "arm64" });
    }
}
