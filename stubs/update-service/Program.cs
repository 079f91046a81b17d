// Stand-in: the test update service ("Testquelle"). It plays updates.belbetec.com, which can't be had
// here, on http://127.0.0.1:<port>/ with the paths of shared/PROJECT.md. Everything it serves is
// computed at start from the files next to this one:
//   releases/<projekt>/<version>/  installer.json and the release files; a folder named *.zip, *.gz or
//                                  *.deb is packed into that file; releases/<projekt>/*.png is the icon
//   apt/                           *.deb folders, published as a flat apt repository (Packages, Release,
//                                  InRelease signed with the TEST OpenPGP key keys/paketquelle-test.asc)
//   installer/<version>/<os>-<arch>/<name>  the installer's own versions: installer/update.json names the
//                                  newest only with --neuer-installer, else the one before it
//   keys/manifest-test.key         the TEST Ed25519 key that signs every installer.json and update.json
// Usage: dotnet run --project stubs/update-service -- <port> [--neuer-installer]
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Aufruf: dotnet run --project stubs/update-service -- <port> [--neuer-installer]");
    return 2;
}
var newerInstaller = args.Contains("--neuer-installer");
var here = new[] { SourceFolder(), Path.Combine("stubs", "update-service"), "." }
    .First(d => Directory.Exists(Path.Combine(d, "releases")));
// What it serves is laid out under one folder per port, built anew at each start.
var site = Path.Combine(Path.GetTempPath(), $"belbetec-testquelle-{port}");
if (Directory.Exists(site)) Directory.Delete(site, true);
Directory.CreateDirectory(site);
var gnupg = Directory.CreateTempSubdirectory("belbetec-testquelle-gpg-").FullName;
var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

// The Ed25519 test key: the first line of the key file that is not a comment is its base64 seed.
var seed = File.ReadLines(Path.Combine(here, "keys", "manifest-test.key")).First(l => l.Trim() is { Length: > 0 } t && !t.StartsWith('#'));
var signingKey = new Ed25519PrivateKeyParameters(Convert.FromBase64String(seed.Trim()));
var publicKey = Convert.ToBase64String(signingKey.GeneratePublicKey().GetEncoded());

// The sample releases: each version folder published with its filled-in, signed installer.json.
var catalog = new List<object>();
var products = new List<string>();
foreach (var projectDir in Directory.GetDirectories(Path.Combine(here, "releases")).Order(StringComparer.Ordinal))
{
    var project = Path.GetFileName(projectDir);
    var versions = Directory.GetDirectories(projectDir).Select(Path.GetFileName).OfType<string>()
        .OrderByDescending(Version.Parse).ToList();
    var releases = new List<object>();
    JsonObject? newest = null;
    foreach (var version in versions)
    {
        var folder = $"projekte/{project}/{version}";
        var dest = Path.Combine(site, folder);
        Publish(Path.Combine(projectDir, version), dest);
        var manifest = JsonNode.Parse(File.ReadAllBytes(Path.Combine(dest, "installer.json")))!.AsObject();
        foreach (var package in manifest["pakete"]!.AsArray())
        {
            Fill(package!, dest);
            foreach (var extra in package!["weitere_dateien"]?.AsArray() ?? new JsonArray()) Fill(extra!, dest);
        }
        var bytes = Encoding.UTF8.GetBytes(manifest.ToJsonString(options) + "\n");
        File.WriteAllBytes(Path.Combine(dest, "installer.json"), bytes);
        File.WriteAllText(Path.Combine(dest, "installer.json.sig"), Sign(bytes));
        newest ??= manifest;
        releases.Add(new
        {
            version,
            veroeffentlicht = new DateTimeOffset(Directory.GetLastWriteTimeUtc(Path.Combine(projectDir, version))),
            url = folder + "/",
            latest = version == versions[0],
            entwurf = false,
            dateien = Directory.GetFiles(dest).Order(StringComparer.Ordinal).Select(f => new
            {
                name = Path.GetFileName(f),
                groesse = new FileInfo(f).Length,
                sha256 = Sha256(File.ReadAllBytes(f)),
                pruefung = new { status = "ok" },
                url = $"{folder}/{Path.GetFileName(f)}",
            }).ToList(),
        });
    }
    if (newest is null) continue;
    var icon = Directory.GetFiles(projectDir, "*.png").Select(Path.GetFileName).FirstOrDefault();
    if (icon is not null) Write($"projekte/{project}/{icon}", File.ReadAllBytes(Path.Combine(projectDir, icon)));
    var name = newest["name"]!.GetValue<string>();
    var platforms = newest["pakete"]!.AsArray().Select(p => new
    {
        os = p!["os"]!.GetValue<string>(), arch = p["arch"]!.GetValue<string>(), typ = p["typ"]!.GetValue<string>(),
    }).Distinct().ToList();
    WriteJson($"projekte/{project}.json", new { name = project, titel = name, latest = versions[0], versionen = releases });
    catalog.Add(new { name = project, projekt = project, version = versions[0], anzeigename = name, icon, plattformen = platforms });
    products.Add($"{project} ({string.Join(", ", platforms.Select(p => p.typ).Distinct())}): {string.Join(", ", versions)}");
}
WriteJson("katalog.json", catalog);

// The package source: the test OpenPGP key in a temporary GNUPGHOME, its public key under keys/, and
// a flat apt repository under apt/ whose InRelease it signs.
Run("gpg", "--batch", "--import", Path.Combine(here, "keys", "paketquelle-test.asc"));
var fingerprint = Encoding.UTF8.GetString(Run("gpg", "--batch", "--with-colons", "--list-secret-keys"))
    .Split('\n').First(l => l.StartsWith("fpr:")).Split(':')[9];
Write("keys/belbetec-archive-keyring.gpg", Run("gpg", "--batch", "--export", fingerprint));
Write("keys/belbetec-repo.asc", Run("gpg", "--batch", "--armor", "--export", fingerprint));
var apt = Path.Combine(site, "apt");
Publish(Path.Combine(here, "apt"), apt);
var packages = new StringBuilder();
foreach (var deb in Directory.GetFiles(apt, "*.deb").Order(StringComparer.Ordinal))
    packages.Append(Encoding.UTF8.GetString(Run("dpkg-deb", "-f", deb)).TrimEnd('\n'))
        .Append($"\nFilename: ./{Path.GetFileName(deb)}\nSize: {new FileInfo(deb).Length}\nSHA256: {Sha256(File.ReadAllBytes(deb))}\n\n");
var index = Write("apt/Packages", Encoding.UTF8.GetBytes(packages.ToString()));
var packed = new MemoryStream();
using (var gz = new GZipStream(packed, CompressionLevel.Optimal)) gz.Write(index);
var indexGz = Write("apt/Packages.gz", packed.ToArray());
Write("apt/Release", Encoding.UTF8.GetBytes(
    "Origin: belbetec Testquelle\nLabel: belbetec Testquelle (Stand-in)\n" +
    $"Date: {DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss 'UTC'", CultureInfo.InvariantCulture)}\n" +
    $"SHA256:\n {Sha256(index)} {index.Length} Packages\n {Sha256(indexGz)} {indexGz.Length} Packages.gz\n"));
Run("gpg", "--batch", "--yes", "--local-user", fingerprint, "--clearsign", "-o", Path.Combine(apt, "InRelease"), Path.Combine(apt, "Release"));
Run("gpg", "--batch", "--yes", "--local-user", fingerprint, "--armor", "--detach-sign", "-o", Path.Combine(apt, "Release.gpg"), Path.Combine(apt, "Release"));
Run("gpgconf", "--kill", "gpg-agent");
Directory.Delete(gnupg, true);

// The installer's own versions: with --neuer-installer the newest under installer/, else the one
// before it (the version the installer itself has, so it finds nothing newer).
var installerDirs = Directory.GetDirectories(Path.Combine(here, "installer"))
    .OrderByDescending(d => Version.Parse(Path.GetFileName(d))).ToList();
var versionDir = installerDirs.ElementAtOrDefault(newerInstaller ? 0 : 1);
var installerText = "keiner";
if (versionDir is not null)
{
    var version = Path.GetFileName(versionDir);
    var files = new List<object>();
    foreach (var platformDir in Directory.GetDirectories(versionDir).Order(StringComparer.Ordinal))
        foreach (var file in Directory.GetFiles(platformDir))
        {
            var data = Write($"installer/{version}/{Path.GetFileName(file)}", File.ReadAllBytes(file));
            var osArch = Path.GetFileName(platformDir).Split('-');
            files.Add(new { os = osArch[0], arch = osArch[1], name = Path.GetFileName(file), sha256 = Sha256(data), size = data.LongLength });
        }
    var update = WriteJson("installer/update.json", new
    {
        product = "belbetec-installer", version,
        date = Directory.GetLastWriteTimeUtc(versionDir).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), files,
    });
    Write("installer/update.json.sig", Encoding.ASCII.GetBytes(Sign(update)));
    installerText = newerInstaller ? version : $"{version} (der neuere {Path.GetFileName(installerDirs[0])} nur mit --neuer-installer)";
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"""
    Testquelle (Stand-in des Update-Dienstes) auf http://127.0.0.1:{port}/ – Inhalt in {site}
      BELBETEC_INSTALLER_QUELLE=http://127.0.0.1:{port}/
      BELBETEC_INSTALLER_SCHLUESSEL={publicKey}
      Paketquelle apt/, Schlüssel {fingerprint}
      Installer in installer/update.json: {installerText}
      Produkte:
        {string.Join("\n    ", products)}
    """);
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

// Answers one request with the file at its path below the site, or 404.
void Serve(HttpListenerContext context)
{
    var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
    var file = Path.GetFullPath(Path.Combine(site, path));
    var found = file.StartsWith(site + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file);
    try
    {
        context.Response.StatusCode = found ? 200 : 404;
        if (found)
        {
            var data = File.ReadAllBytes(file);
            context.Response.ContentType = file.EndsWith(".json") ? "application/json" : "application/octet-stream";
            context.Response.ContentLength64 = data.Length;
            if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(data);
        }
        context.Response.Close();
    }
    catch (Exception e) when (e is HttpListenerException or IOException) { }
    Console.WriteLine($"{context.Request.HttpMethod} /{path} {context.Response.StatusCode}");
}

// Copies a release folder into dest; a folder named *.zip, *.gz (holding one file) or *.deb becomes that file.
void Publish(string source, string dest)
{
    Directory.CreateDirectory(dest);
    foreach (var entry in Directory.GetFileSystemEntries(source))
    {
        var target = Path.Combine(dest, Path.GetFileName(entry));
        if (File.Exists(entry)) File.Copy(entry, target);
        else if (entry.EndsWith(".zip")) Zip(entry, target);
        else if (entry.EndsWith(".gz"))
        {
            using var input = File.OpenRead(Directory.GetFiles(entry).Single());
            using var gz = new GZipStream(File.Create(target), CompressionLevel.Optimal);
            input.CopyTo(gz);
        }
        else if (entry.EndsWith(".deb")) Run("dpkg-deb", "--root-owner-group", "--build", entry, target);
    }
}

// A zip with fixed times and the files' Unix modes (so programs stay executable when unpacked).
void Zip(string folder, string target)
{
    using var zip = ZipFile.Open(target, ZipArchiveMode.Create);
    foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
    {
        var entry = zip.CreateEntry(Path.GetRelativePath(folder, file).Replace('\\', '/'));
        entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        entry.ExternalAttributes = (0x8000 | (int)File.GetUnixFileMode(file)) << 16;
        using var input = File.OpenRead(file);
        using var output = entry.Open();
        input.CopyTo(output);
    }
}

// The signed manifest names the size and SHA-256 of the file it names in "datei".
void Fill(JsonNode node, string dest)
{
    if (node["datei"]?.GetValue<string>() is not { } name) return;
    var data = File.ReadAllBytes(Path.Combine(dest, name));
    node["sha256"] = Sha256(data);
    node["groesse"] = data.LongLength;
}

string Sign(byte[] data)
{
    var signer = new Ed25519Signer();
    signer.Init(true, signingKey);
    signer.BlockUpdate(data, 0, data.Length);
    return Convert.ToBase64String(signer.GenerateSignature());
}

byte[] Write(string relative, byte[] data)
{
    var path = Path.Combine(site, relative);
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, data);
    return data;
}

byte[] WriteJson(string relative, object value) => Write(relative, JsonSerializer.SerializeToUtf8Bytes(value, options));

// Runs a tool (gpg in the temporary GNUPGHOME, dpkg-deb with fixed times) and returns its output.
byte[] Run(string file, params string[] arguments)
{
    var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var argument in arguments) start.ArgumentList.Add(argument);
    start.Environment["GNUPGHOME"] = gnupg;
    start.Environment["SOURCE_DATE_EPOCH"] = "1767225600";
    using var process = Process.Start(start)!;
    var error = process.StandardError.ReadToEndAsync();
    var output = new MemoryStream();
    process.StandardOutput.BaseStream.CopyTo(output);
    process.WaitForExit();
    if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {string.Join(' ', arguments)}: {error.Result}");
    return output.ToArray();
}

static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file) ?? ".";
