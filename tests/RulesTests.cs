/*
 * Covers small static rules: how InstallFolder classifies a path, formats sizes and picks a target
 * folder, how ChunkList hashes and parses chunk lists, and how SafeDns matches host names.
 */
namespace CylaRen.Tests;

public class RulesTests
{
    [Fact]
    public void InstallFolderTellsOkTempNonEnglishAndOneDriveApart()
    {
        Assert.Equal(InstallFolder.Kind.Ok, InstallFolder.Check("/srv/games/FensaRo"));
        Assert.Equal(InstallFolder.Kind.Temp, InstallFolder.Check(Path.Combine(Path.GetTempPath(), "FensaRo")));
        Assert.Equal(InstallFolder.Kind.NonEnglish, InstallFolder.Check("/srv/Jeux/Téléchargés"));
        Assert.Equal(InstallFolder.Kind.OneDrive, InstallFolder.Check(@"C:\Users\Ann\OneDrive - Work\FensaRo"));
        // OneDriveCommercial is process-wide, so it is cleared again after the check.
        Environment.SetEnvironmentVariable("OneDriveCommercial", "/srv/sync");
        Assert.Equal(InstallFolder.Kind.OneDrive, InstallFolder.Check("/srv/sync"));
        Environment.SetEnvironmentVariable("OneDriveCommercial", null);
    }

    [Fact]
    public void GbAndPickTarget()
    {
        Assert.Equal("1.0 GB", InstallFolder.Gb(1L << 30));
        // Sizes get one decimal place: 22011707392 bytes divided by 2^30 is exactly 20.5.
        Assert.Equal("20.5 GB", InstallFolder.Gb(22011707392));
        var target = InstallFolder.PickTarget(0, "/srv/games/FensaRo");
        Assert.NotNull(target);
        Assert.Equal("FensaRo", Path.GetFileName(target));
        // Passing the picked target back in gives null, and so does a first argument of
        // long.MaxValue / 2.
        Assert.Null(InstallFolder.PickTarget(0, target!));
        Assert.Null(InstallFolder.PickTarget(long.MaxValue / 2, "/srv/games/FensaRo"));
    }

    [Fact]
    public void ChunkListsParseOnlyWhenTheyMatchTheFile()
    {
        var data = new byte[10];
        var h = ChunkList.Hash(data, 4);
        const string sha = "ABCDEF";
        Assert.Equal("df3f619804a92fdb4057192dc43dd748", h);
        // The second argument caps the bytes hashed, so the two trailing 9s past the first four
        // bytes leave the hash unchanged.
        Assert.Equal(ChunkList.Hash(new byte[4], 4), ChunkList.Hash([0, 0, 0, 0, 9, 9], 4));

        // The text gives the file hash, the size and the chunk size, then one hash per chunk. The
        // file hash matches regardless of case, blank lines are skipped and hashes come back
        // lower-case; ten bytes in 4-byte chunks needs three hashes.
        var info = ChunkList.Parse($"abcdef\r\n10\r\n4\r\n{h.ToUpperInvariant()}\r\n{h}\r\n\r\n{h}\r\n", sha, 10)!;
        Assert.Equal((10L, 4L), (info.Size, info.ChunkSize));
        Assert.Equal([h, h, h], info.Hashes);

        Assert.Null(ChunkList.Parse(null, sha, 10));
        // Parse rejects two hashes for three chunks, a different file hash, a size other than 10
        // and a chunk size of 0.
        Assert.Null(ChunkList.Parse($"abcdef\n10\n4\n{h}\n{h}\n", sha, 10));
        Assert.Null(ChunkList.Parse($"other\n10\n4\n{h}\n{h}\n{h}\n", sha, 10));
        Assert.Null(ChunkList.Parse($"abcdef\n11\n4\n{h}\n{h}\n{h}\n", sha, 10));
        Assert.Null(ChunkList.Parse($"abcdef\n10\n0\n{h}\n", sha, 10));
    }

    [Fact]
    public void OwnDomainsMatchWholeNamesAndBrowserLinksStayWithoutABackupDomain()
    {
        // IsUnder ignores case and accepts the domain or any subdomain, but not a name that only
        // ends in its letters or extends it.
        Assert.True(SafeDns.IsUnder("FensaRo.example", "fensaro.example"));
        Assert.True(SafeDns.IsUnder("files.fensaro.example", "fensaro.example"));
        Assert.False(SafeDns.IsUnder("xfensaro.example", "fensaro.example"));
        Assert.False(SafeDns.IsUnder("fensaro.example.evil", "fensaro.example"));
        Assert.Equal("https://fensaro.example/?page=news&id=3", SafeDns.BrowserUrl("https://fensaro.example/?page=news&id=3"));
    }
}
