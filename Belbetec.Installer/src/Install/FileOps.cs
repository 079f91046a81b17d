using System.IO.Compression;

namespace Belbetec.Installer.Install;

/// <summary>Datei- und Archivoperationen für die Handler.</summary>
public static class FileOps
{
    /// <summary>Packt ein Archiv aus. Pfade außerhalb des Ziels (.. , absolute) werden als Fehler abgewiesen statt stillschweigend umgelenkt.</summary>
    public static void ExtractZip(string zipFile, string destination)
    {
        // The trailing separator keeps a sibling like "ziel2" from passing the prefix check
        // against "ziel", and lets an entry that resolves to the target root itself be rejected.
        var target = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipFile);
        foreach (var entry in archive.Entries)
        {
            // GetFullPath folds ".." segments, and Combine returns the entry's path unchanged when
            // it is absolute, so both kinds of escape surface here as a path outside target.
            var final = Path.GetFullPath(Path.Combine(target, entry.FullName));
            if (!final.StartsWith(target, StringComparison.Ordinal))
                throw new VerificationException($"Archiv enthält einen unerlaubten Pfad: {entry.FullName}");
            // Directory entries carry no data and end in a separator; extracting them as files
            // would fail, so they only get created.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(final);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // overwrite is false, so two entries with the same name, or a file already in the
            // destination, throw instead of silently replacing earlier content.
            entry.ExtractToFile(final, overwrite: false);
        }
    }

    /// <summary>Das Stammverzeichnis eines Entpackens: bei genau einem Ordner darin ist der Ordner gemeint, sonst null.</summary>
    public static string? SingleTopDirectory(string dir)
    {
        var entries = Directory.GetFileSystemEntries(dir);
        // Matches only a single entry that is a directory; a single file or any number of entries
        // other than one gives null.
        return entries is [{ } one] && Directory.Exists(one) ? one : null;
    }

    /// <summary>Entpackt eine .gz-Datei, höchstens <paramref name="maxBytes"/> Bytes (Schutz vor gepackten Bomben).</summary>
    public static async Task GunzipAsync(string source, string destination, long maxBytes, CancellationToken ct)
    {
        await using var input = File.OpenRead(source);
        await using var gz = new GZipStream(input, CompressionMode.Decompress);
        // CreateNew throws if destination already exists, so an earlier result is never
        // overwritten.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = await gz.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            // The limit is checked before writing, so the output never holds more than maxBytes;
            // exactly maxBytes is still allowed.
            if (total > maxBytes)
                throw new VerificationException("entpackte Datei ist zu groß");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
    }

    /// <summary>Tauscht eine Datei aus: alte Fassung weg, neue hin. Scheitert der Tausch an der neuen Datei (läuft sie gerade?), kommt die alte zurück.</summary>
    public static void ReplaceFile(string source, string target, Log log)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var old = target + ".alt";
        // A leftover .alt must go before the target can be renamed to it; if it is still locked,
        // the Move below throws and target stays untouched.
        TryDelete(old, log);                          // .alt vom letzten Mal kann jetzt frei sein
        if (File.Exists(target)) File.Move(target, old);
        try
        {
            File.Move(source, target);
        }
        catch
        {
            // Restores only while the old file is still parked and nothing took its place, so a
            // target that was moved in is never overwritten.
            if (File.Exists(old) && !File.Exists(target)) File.Move(old, target);  // Ursprungszustand zurück
            throw;
        }
        // The new file is already in place here, so a locked .alt is only logged and left for the
        // next run.
        TryDelete(old, log);
    }

    /// <summary>
    /// Copies instead of moving, so source stays usable; the previous folder waits as .alt until
    /// the copy is complete.
    /// </summary>
    public static void ReplaceDirectory(string source, string target, Log log)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var old = target + ".alt";
        if (Directory.Exists(old)) Directory.Delete(old, true);
        var hadOld = Directory.Exists(target);
        if (hadOld) Directory.Move(target, old);
        try
        {
            CopyDirectory(source, target);
        }
        catch
        {
            // The partial copy has to go first, otherwise the Move back onto target would fail
            // because target exists.
            if (Directory.Exists(target)) Directory.Delete(target, true);     // halb kopiert
            if (hadOld) Directory.Move(old, target);                          // Ursprungszustand zurück
            throw;
        }
        try
        {
            if (Directory.Exists(old)) Directory.Delete(old, true);           // .alt-Reste leben nicht ewig
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warning($"alter Stand {old} ließ sich nicht löschen: {ex.Message}");
        }
    }

    /// <summary>Wie <see cref="ReplaceDirectory"/>, nur per Umbenennen statt kopieren – das Quellverzeichnis wird danach nicht weiterverwendet.</summary>
    public static void ReplaceDirectoryByMove(string source, string target, Log log)
    {
        var old = target + ".alt";
        // Unlike in ReplaceFile, an .alt that cannot be deleted throws here before anything has
        // been moved.
        if (Directory.Exists(old)) Directory.Delete(old, true);           // Rest vom letzten Mal
        if (Directory.Exists(target)) Directory.Move(target, old);
        try
        {
            Directory.Move(source, target);
        }
        catch
        {
            // Ursprungszustand zurück
            if (Directory.Exists(old) && !Directory.Exists(target)) Directory.Move(old, target);
            throw;
        }
        try
        {
            if (Directory.Exists(old)) Directory.Delete(old, true);           // .alt-Reste leben nicht ewig
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Warning($"alter Stand {old} ließ sich nicht löschen: {ex.Message}");
        }
    }

    /// <summary>
    /// Throws if a file already exists in target; callers pass a freshly created or emptied target.
    /// </summary>
    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
    }

    private static void TryDelete(string file, Log log)
    {
        // Only IO and permission errors are swallowed; every other exception still reaches the
        // caller.
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { log.Detail($"{file} ließ sich nicht löschen (läuft das Programm noch?): {ex.Message}"); }
    }
}
