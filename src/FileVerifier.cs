using System.Security.Cryptography;

namespace CylaRen;

/// <summary>One line of the manifest: <c>relative/path|size|sha256</c>.</summary>
internal sealed record ManifestEntry(string RelativePath, long Size, string Sha256);

internal sealed record VerifyProgress(int Checked, int Total, string CurrentFile);

internal enum VerifyStatus { Ok, Missing, Changed }

internal sealed record VerifyResult(string RelativePath, VerifyStatus Status);

/// <summary>Compares the game folder with the server's manifest: size first, then SHA-256.</summary>
internal sealed class FileVerifier(string gameRoot)
{
    /// <summary>
    /// Blank lines, '#' comments and lines that are not path|size|sha256 are skipped.
    /// </summary>
    public static List<ManifestEntry> ParseManifest(string text)
    {
        var entries = new List<ManifestEntry>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var parts = line.Split('|');
            if (parts.Length != 3 || parts[0].Trim().Length == 0 || !long.TryParse(parts[1].Trim(), out long size)) continue;
            entries.Add(new ManifestEntry(parts[0].Trim(), size, parts[2].Trim().ToLowerInvariant()));
        }
        return entries;
    }

    /// <summary>
    /// Runs on the thread pool; progress is reported after each file.
    /// </summary>
    public Task<List<VerifyResult>> VerifyAsync(List<ManifestEntry> entries, IProgress<VerifyProgress> progress, CancellationToken ct)
        => Task.Run(() =>
        {
            var results = new List<VerifyResult>(entries.Count);
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                results.Add(new VerifyResult(entry.RelativePath, Check(entry)));
                progress.Report(new VerifyProgress(results.Count, entries.Count, entry.RelativePath));
            }
            return results;
        }, ct);

    private VerifyStatus Check(ManifestEntry entry)
    {
        var path = Path.Combine(gameRoot, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return VerifyStatus.Missing;
            // A different size is a changed file without reading it.
            if (info.Length != entry.Size) return VerifyStatus.Changed;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
            using var sha = SHA256.Create();
            return string.Equals(Convert.ToHexString(sha.ComputeHash(stream)), entry.Sha256, StringComparison.OrdinalIgnoreCase)
                ? VerifyStatus.Ok : VerifyStatus.Changed;
        }
        // A file deleted or locked while it was read counts as missing or changed.
        catch (FileNotFoundException) { return VerifyStatus.Missing; }
        catch (IOException) { return VerifyStatus.Changed; }
        catch (UnauthorizedAccessException) { return VerifyStatus.Changed; }
    }
}
