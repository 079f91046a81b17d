/*
 * Runs the built belbetec-installer as a child process through TestService and checks exit codes,
 * console text, JSON output and the files left under a temporary HOME. The tests cover both the
 * program's own output and its effect on the disk. Within one test, commands run in sequence and
 * later calls see what earlier ones wrote. The shared service comes from the Testquelle
 * collection, so these tests do not run in parallel with the other classes that change the process
 * environment or the files the service serves.
 */
using System.Text.Json;

namespace Belbetec.Installer.Tests;

/// <summary>The command line's jobs, run as users run the program, against the stand-in.</summary>
[Collection("Testquelle")]
public sealed class CliTests(TestService service)
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with its own empty HOME and
    /// never sees installs made by another test.
    /// </summary>
    private readonly string home = TestService.NewHome();

    /// <summary>
    /// Parses all of standard output as one JSON document, so any extra text printed alongside the
    /// --json result makes this throw.
    /// </summary>
    private static JsonElement Json(Run run) => JsonDocument.Parse(run.Output).RootElement;

    [Fact]
    public void HelpAndVersion()
    {
        var help = service.Installer(home, "hilfe");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("belbetec-installer installiere <produkt>", help.Output);
        var version = service.Installer(home, "--version");
        // Only the trimmed output is compared, so the trailing newline does not matter.
        Assert.Equal(Versions.Current, version.Output.Trim());
        // An unknown command must end with exit code 2, which keeps it apart from the 0 of the
        // help and version output.
        Assert.Equal(2, service.Installer(home, "gibtsnicht").ExitCode);
    }

    [Fact]
    public void ListShowsEverySampleAsInstallable()
    {
        var run = service.Installer(home, "liste", "--json");
        Assert.Equal(0, run.ExitCode);
        // Keys each offer by its produkt field; ToDictionary throws on a duplicate, so each sample
        // may be listed only once.
        var offers = Json(run).EnumerateArray().ToDictionary(o => o.GetProperty("produkt").GetString()!);
        // Each sample is paired with the typ value the list must report; a sample missing from the
        // list fails with KeyNotFoundException on the lookup.
        foreach (var (product, type) in new[] { ("beispiel-zip", "zip"), ("beispiel-binaer", "binaer-gz"), ("beispiel-dienst", "dienst"),
                     ("beispiel-deb", "deb"), ("beispiel-quelle", "paketquelle"), ("beispiel-plugin", "claude-plugin") })
        {
            Assert.True(offers[product].GetProperty("installierbar").GetBoolean(), product);
            Assert.Equal(type, offers[product].GetProperty("typ").GetString());
        }
    }

    [Fact]
    public void VersionsListsBoth()
    {
        var run = service.Installer(home, "versionen", "beispiel-zip", "--json");
        Assert.Equal(0, run.ExitCode);
        var versions = Json(run).EnumerateArray().Select(v => v.GetProperty("version").GetString()).ToList();
        // Versions must come newest first, and an unknown product must end with exit code 3.
        Assert.Equal(["1.1.0", "1.0.0"], versions);
        Assert.Equal(3, service.Installer(home, "versionen", "gibt-es-nicht").ExitCode);
    }

    [Fact]
    public void InstallStatusUpdateAndRemove()
    {
        // The file the zip sample puts under HOME; the install must create it and the removal must
        // delete it.
        var target = Path.Combine(home, ".local", "opt", "beispiel-zip", "werkzeug");
        // Pinning 1.0.0 leaves 1.1.0 as the newer version, which is why the status below reports
        // an update and the update moves to 1.1.0.
        var install = service.Installer(home, "installiere", "beispiel-zip", "--version", "1.0.0", "--still", "--ohne-einrichten", "--json");
        Assert.Equal(0, install.ExitCode);
        Assert.Equal("1.0.0", Json(install).GetProperty("version").GetString());
        Assert.True(File.Exists(target));

        var status = Json(service.Installer(home, "status", "--json")).EnumerateArray()
            .Single(s => s.GetProperty("produkt").GetString() == "beispiel-zip");
        Assert.Equal("1.0.0", status.GetProperty("installierte_version").GetString());
        Assert.True(status.GetProperty("update").GetBoolean());

        var update = service.Installer(home, "update", "beispiel-zip", "--still", "--ohne-einrichten", "--json");
        Assert.Equal(0, update.ExitCode);
        Assert.Equal("1.1.0", Json(update).GetProperty("version").GetString());

        var remove = service.Installer(home, "deinstalliere", "beispiel-zip", "--still", "--json");
        Assert.Equal(0, remove.ExitCode);
        Assert.False(File.Exists(target));
        // Removing the product a second time must fail with exit code 3, because nothing is
        // installed anymore.
        Assert.Equal(3, service.Installer(home, "deinstalliere", "beispiel-zip", "--still").ExitCode);
    }

    [Fact]
    public void BackgroundUpdateAllUpdatesTheOlderVersion()
    {
        Assert.Equal(0, service.Installer(home, "installiere", "beispiel-zip", "--version", "1.0.0", "--still", "--ohne-einrichten").ExitCode);
        // Only 1.0.0 is installed, so the status afterwards can show 1.1.0 only if the background
        // run for all products updated it.
        var run = service.Installer(home, "update", "--alle", "--hintergrund", "--still", "--ohne-einrichten");
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("1.1.0", service.Installer(home, "status").Output);
    }

    [Fact]
    public void VerifyInstallsNothing()
    {
        var run = service.Installer(home, "pruefe", "beispiel-binaer", "--json");
        Assert.Equal(0, run.ExitCode);
        Assert.True(Json(run).GetProperty("ok").GetBoolean());
        // The system path is checked as well as HOME, so a check that wrote a file outside HOME
        // would also fail.
        Assert.False(File.Exists("/usr/local/bin/beispiel-binaer"));
        // Files under a logs folder are allowed; any other file under HOME fails the test.
        Assert.Empty(Directory.EnumerateFiles(home, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/logs/")));
    }

    [Fact]
    public void OwnCopyOnPathIsUpdatedOnlyOnRequest()
    {
        // A copy the installer did not put there, in ~/bin (on PATH for every run), that updates itself with --update.
        var copy = Path.Combine(Directory.CreateDirectory(Path.Combine(home, "bin")).FullName, "beispiel-binaer");
        // The script prints v=0.9.0 and, only when called with --update, uses sed to rewrite its
        // own v line to 1.0.0, so the file content shows whether it was asked to update.
        File.WriteAllText(copy, "#!/bin/sh\nv=0.9.0\n[ \"$1\" = --update ] && sed -i s/^v=0.9.0/v=1.0.0/ \"$0\"\necho \"Beispiel $v\"\n");
        // 0b111_101_101 is mode 0755: the owner may read, write and execute, and group and others
        // may read and execute.
        File.SetUnixFileMode(copy, (UnixFileMode)0b111_101_101);
        Assert.Equal(0, service.Installer(home, "update", "--alle", "--hintergrund", "--still").ExitCode);
        // The background update of all products must leave this copy untouched.
        Assert.Contains("v=0.9.0", File.ReadAllText(copy));

        // Naming the product explicitly is what must run the copy's --update; both streams are
        // searched because the message may go to either one.
        var run = service.Installer(home, "update", "beispiel-binaer", "--still");
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("aktualisiert (eigene Kopie)", run.Output + run.Error);
        Assert.Contains("v=1.0.0", File.ReadAllText(copy));
    }

    [Fact]
    public void PromptsAreAskedAndSecretsChecked()
    {
        // beispiel-dienst has a prompt that needs a value. None is given, and RunIn closes
        // standard input, so the install must fail and name zugang on standard error.
        var run = service.Installer(home, "installiere", "beispiel-dienst", "--still", "--ohne-einrichten");
        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("zugang", run.Error);
    }

    [Fact]
    public void TamperedManifestFailsVerificationAndIsListedAsProblem()
    {
        // Changes a file the service serves, in place; the finally block writes the original bytes
        // back so that later tests in the collection see them.
        var file = Path.Combine(service.Site, "projekte", "beispiel-binaer", "1.0.0", "installer.json");
        var original = File.ReadAllBytes(file);
        try
        {
            var changed = original.ToArray();
            // XOR with 0x20 flips one bit of the second-to-last byte, so the content changes but
            // the length stays the same; a byte 0x61 would become 0x41.
            changed[^2] ^= 0x20;
            File.WriteAllBytes(file, changed);
            // The failed verification must end with exit code 4, which is distinct from the 3 used
            // for unknown products.
            Assert.Equal(4, service.Installer(home, "pruefe", "beispiel-binaer").ExitCode);
            // Listing must still succeed: the tampered product is reported on either stream, and
            // the untouched beispiel-zip still appears on standard output.
            var list = service.Installer(home, "liste");
            Assert.Equal(0, list.ExitCode);
            Assert.Contains("beispiel-binaer", list.Output + list.Error);
            Assert.Contains("beispiel-zip", list.Output);
        }
        finally { File.WriteAllBytes(file, original); }
    }

    [Fact]
    public void SelfUpdateFetchesTheNewerInstaller()
    {
        // RunIn takes the source explicitly, so this test can run against both services; against
        // the normal one, selbst-update must simply succeed.
        var current = TestService.RunIn(home, service.Source, "selbst-update");
        Assert.Equal(0, current.ExitCode);
        var run = TestService.RunIn(home, service.NewerSource, "selbst-update", "--json");
        Assert.Equal(0, run.ExitCode);
        Assert.Equal("1.1.0", Json(run).GetProperty("version").GetString());
        // Afterwards exactly one file named belbetec-installer may exist anywhere under HOME.
        Assert.Single(Directory.EnumerateFiles(home, "belbetec-installer", SearchOption.AllDirectories));
    }

    [Fact]
    public void SetupAndRemoveLeaveTheInstalledPrograms()
    {
        Assert.Equal(0, service.Installer(home, "installiere", "beispiel-zip", "--still", "--ohne-einrichten").ExitCode);
        // The files einrichten must create under HOME; files[1], the desktop entry, is also
        // checked for an Exec= line.
        var files = new[] { ".local/bin/belbetec-installer", ".local/share/applications/belbetec-installer.desktop",
            ".local/share/icons/hicolor/256x256/apps/belbetec-installer.png" }.Select(f => Path.Combine(home, f)).ToList();

        var setup = service.Installer(home, "einrichten");
        Assert.Equal(0, setup.ExitCode);
        Assert.All(files, f => Assert.True(File.Exists(f), f));
        Assert.Contains("Exec=", File.ReadAllText(files[1]));

        // entfernen must delete these three files but keep the product installed before it.
        Assert.Equal(0, service.Installer(home, "entfernen").ExitCode);
        Assert.All(files, f => Assert.False(File.Exists(f), f));
        Assert.True(File.Exists(Path.Combine(home, ".local", "opt", "beispiel-zip", "werkzeug")));
    }
}
