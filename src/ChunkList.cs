using System.Security.Cryptography;

namespace CylaRen;

/// <summary>Per-chunk hash list from a chunk.txt: whole-file sha256, file size, chunk size, then one hash per chunk.</summary>
internal static class ChunkList
{
    /// <param name="text">Contents of a chunk.txt file, or null.</param>
    /// <param name="expectSha">sha256 the whole file should hash to; line 1 must match it.</param>
    /// <param name="expectSize">Expected file size; line 2 must match it.</param>
    /// <returns>Null if the text is missing, malformed, or internally inconsistent.</returns>
    public static Info? Parse(string? text, string expectSha, long expectSize)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // CRs are stripped and blank lines dropped, so CRLF files and a trailing newline parse the
        // same.
        var lines = text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 4) return null;
        if (!string.Equals(lines[0].Trim(), expectSha, StringComparison.OrdinalIgnoreCase)) return null;
        if (!long.TryParse(lines[1], out long size) || size != expectSize) return null;
        if (!long.TryParse(lines[2], out long chunk) || chunk <= 0) return null;
        var hashes = new List<string>();
        // Hashes are lowercased to match Hash's output with ordinal comparison.
        for (int i = 3; i < lines.Length; i++) hashes.Add(lines[i].Trim().ToLowerInvariant());
        // The count must be ceil(size/chunk): size 10 with chunk 4 needs 3 hashes.
        if (hashes.Count != (int)((size + chunk - 1) / chunk)) return null;
        return new Info(lines[0].Trim(), size, chunk, hashes);
    }

    /// <summary>Leading 32 hex chars (16 bytes) of sha256.</summary>
    public static string Hash(byte[] buf, int len) => Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, len))).ToLowerInvariant()[..32];

    /// <param name="Hashes">Per-ChunkSize chunk hashes, in file order, length ceil(Size/ChunkSize).</param>
    public sealed record Info(string Sha256, long Size, long ChunkSize, List<string> Hashes);
}
