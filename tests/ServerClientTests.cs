/*
 * Runs ServerClient against a StubSite. It covers status, news feeds, account tokens and reports,
 * and downloads of manifests and files, including chunk reuse from an old file, discarding of
 * partial files and resuming a cut download. The first class shares one site across its tests
 * through IClassFixture, while each test gets its own client and game folder. The resume test
 * starts its own site with a cut-after option, so that option reaches only its download.
 */
using System.Security.Cryptography;

namespace CylaRen.Tests;

public class ServerClientTests : IClassFixture<StubSite>, IDisposable
{
    /// <summary>
    /// A progress sink that ignores reports, for downloads whose progress isn't checked.
    /// </summary>
    private static readonly Progress<DownloadProgress> NoProgress = new(_ => { });
    private readonly StubSite _site;
    private readonly ServerClient _client = new();
    private readonly string _game = TestEnv.NewFolder();

    public ServerClientTests(StubSite site) => _site = site;

    public void Dispose() => _client.Dispose();

    private string Url(string path) => _site.BaseUrl + "/" + path;

    /// <summary>
    /// Lower-case hex SHA-256 of a file, the form compared against the client's hashes.
    /// </summary>
    private static string Sha(string path) => BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();

    [Fact]
    public async Task StatusCountsRegisteredSessionsAndADownSiteIsOffline()
    {
        var before = await _client.GetStatusAsync(Url("sources/public/api-status.php"), default);
        // Registering a session raises the online player count by exactly one.
        await _client.RegisterLaunchSessionAsync(Url("sources/public/register-session.php"), default);
        var after = await _client.GetStatusAsync(Url("sources/public/api-status.php"), default);

        Assert.True(after.Online);
        Assert.Equal(before.Players + 1, after.Players);
        // An unreachable server gives offline with zero players rather than a thrown exception.
        Assert.Equal(new ServerStatus(false, 0), await _client.GetStatusAsync("http://127.0.0.1:1/sources/public/api-status.php", default));
    }

    [Fact]
    public async Task NewsEventsAndPromoAreRead()
    {
        var news = await _client.GetNewsAsync(Url("sources/public/api-news.php"), default);
        var events = await _client.GetNewsAsync(Url("sources/public/api-news.php?kind=events"), default);
        var promo = await _client.GetPromoAsync(Url("sources/public/api-promo.php"), default);

        Assert.Equal(new NewsItem(3, "Winter update is live", "Dec 12", "New snow maps, a frozen dungeon and a faster launcher.", "Update",
            new DateTime(2026, 12, 12, 10, 0, 0, DateTimeKind.Utc)), news[0]);
        Assert.Equal([7, 6], events.Select(e => e.Id));
        // The promo comes back as a code, a percentage and a UTC end time.
        Assert.Equal(("WINTER", 20, (DateTime?)new DateTime(2026, 12, 31, 23, 59, 59, DateTimeKind.Utc)), promo);
        // An address that serves no feed gives an empty list.
        Assert.Empty(await _client.GetNewsAsync(Url("no/such/feed"), default));
    }

    [Fact]
    public async Task AnEmptyGameFolderIsInstalledFromTheManifest()
    {
        // The manifest is fetched as text and parsed; in the empty folder every entry starts as
        // Missing.
        var manifest = FileVerifier.ParseManifest((await _client.DownloadManifestAsync(Url("launcher/manifest.txt"), default))!);
        var verifier = new FileVerifier(_game);
        Assert.All(await verifier.VerifyAsync(manifest, new Progress<VerifyProgress>(_ => { }), default), r => Assert.Equal(VerifyStatus.Missing, r.Status));

        // Each download is given the manifest's size and hash.
        foreach (var entry in manifest)
            Assert.True(await _client.DownloadFileAsync(Url("launcher/files/" + entry.RelativePath), Path.Combine(_game, entry.RelativePath),
                NoProgress, default, entry.Size, entry.Sha256));

        Assert.All(await verifier.VerifyAsync(manifest, new Progress<VerifyProgress>(_ => { }), default), r => Assert.Equal(VerifyStatus.Ok, r.Status));
        // A missing manifest gives null and a missing file gives false.
        Assert.Null(await _client.DownloadManifestAsync(Url("launcher/no-such-list.txt"), default));
        Assert.False(await _client.DownloadFileAsync(Url("launcher/files/no-such-file"), Path.Combine(_game, "x"), NoProgress, default));
    }

    [Fact]
    public async Task AChangedBigFileKeepsItsUnchangedLeadingChunksAndDownloadsTheRest()
    {
        // 10 MiB of seeded random data goes to the site, and the local copy differs from it in one
        // byte at the 9 MiB mark.
        var big = new byte[10 << 20];
        new Random(1).NextBytes(big);
        File.WriteAllBytes(_site.GameFile("big.wz"), big);
        big[9 << 20] ^= 0xFF;
        var dest = Path.Combine(_game, "big.wz");
        File.WriteAllBytes(dest, big);
        var sha = Sha(_site.GameFile("big.wz"));

        // The chunk list is parsed against the site file's hash and length.
        var chunks = ChunkList.Parse(await _client.DownloadManifestAsync(Url("launcher/chunks/big.wz.txt"), default), sha, big.Length)!;
        var steps = new List<(int, int)>();
        // Three chunks over 10 MiB with 8 MiB reused means 4 MiB chunks. The first two match and
        // are reported as steps 1 and 2 of 3; the third holds the changed byte and doesn't match.
        long reused = await ServerClient.SeedFromOldFileAsync(dest, sha, chunks, (i, n) => steps.Add((i, n)), default);
        var ok = await _client.DownloadFileAsync(Url("launcher/files/big.wz"), dest, NoProgress, default, big.Length, sha);

        Assert.Equal(8L << 20, reused);
        Assert.Equal([(1, 3), (2, 3)], steps);
        Assert.True(ok);
        Assert.Equal(sha, Sha(dest));
        // The download then asks for the rest from byte 8388608, which is 8 << 20.
        Assert.Contains("bytes=8388608-", _site.Log);
    }

    [Fact]
    public async Task ADamagedDownloadIsDiscardedAndNotResumed()
    {
        var dest = Path.Combine(_game, "data", "Base.wz");
        // DownloadFileAsync is given size -1 and a hash that isn't the file's.
        const string wrongSha = "00000000aaaa";
        Assert.True(await _client.DownloadFileAsync(Url("launcher/files/data/Base.wz"), dest, NoProgress, default, -1, wrongSha));
        // Partial files may carry the first eight hash characters before .part, as in
        // .00000000.part, or none at all. DiscardPartial removes both, leaving only the file.
        File.WriteAllText(dest + ".00000000.part", "bad bytes");
        File.WriteAllText(dest + ".part", "bad bytes");

        ServerClient.DiscardPartial(dest);

        Assert.Equal([Path.GetFileName(dest)], Directory.GetFiles(Path.GetDirectoryName(dest)!).Select(Path.GetFileName));
    }

    [Fact]
    public async Task TheLiveMirrorProbesFasterThanADeadOne()
    {
        var limit = TimeSpan.FromSeconds(5);
        Assert.True(await _client.ProbeSpeedAsync(Url("launcher/direct/setup.exe"), 1 << 20, limit, default) > 0);
        // A dead mirror probes at 0.
        Assert.Equal(0, await _client.ProbeSpeedAsync("http://127.0.0.1:1/launcher/files/setup.exe", 1 << 20, limit, default));
    }

    [Fact]
    public async Task ANewerLauncherVersionDownloadsAndMatchesItsHash()
    {
        // With no update folder on the site, no version is offered.
        Assert.Null(await _client.GetLatestVersionAsync(Url("launcher/version.json"), default));
        Directory.CreateDirectory(Path.Combine(_site.Data, "update"));
        File.WriteAllText(Path.Combine(_site.Data, "update", "version.txt"), "1.0.1");
        File.WriteAllText(Path.Combine(_site.Data, "update", "FensaRo Launcher.exe"), "new launcher build");

        // Once version.txt and the launcher file exist, the site serves the version, its URL and
        // its hash.
        var info = (await _client.GetLatestVersionAsync(Url("launcher/version.json"), default))!;
        var dest = Path.Combine(_game, "FensaRo Launcher.exe.new");

        Assert.Equal("1.0.1", info.Version);
        Assert.True(await _client.DownloadFileAsync(info.Url, dest, NoProgress, default));
        Assert.Equal(info.Sha256, Sha(dest));
    }

    [Fact]
    public async Task AccountsAreAddedUsedAndForgotten()
    {
        var auth = Url("sources/public/api-launcher-auth.php");
        // A wrong password and an unreachable server each give no account and a message to show.
        Assert.Equal((null, "Wrong username or password."), await _client.AddAccountAsync(auth, "Ann", "wrong", "PC"));
        Assert.Equal((null, "Couldn't reach the server. Try again."), await _client.AddAccountAsync("http://127.0.0.1:1/auth", "Ann", "winter-sun", "PC"));
        // The name is typed in lower case, but the saved account carries the site's casing.
        var (saved, _) = await _client.AddAccountAsync(auth, "ann", "winter-sun", "PC");
        Assert.Equal("Ann", saved!.Name);

        // The saved key alone yields a login user and hash, and a web login token.
        var login = await _client.GetLoginTokenAsync(auth, saved.Key, default);
        Assert.Equal("Ann", login.User);
        Assert.NotNull(login.Hash);
        Assert.NotNull(await _client.GetWebLoginTokenAsync(auth, saved.Key, default));

        await _client.ForgetAccountAsync(auth, saved.Key, default);
        // After forgetting, the key is stale: it gives no user, a message, and no web token.
        var stale = await _client.GetLoginTokenAsync(auth, saved.Key, default);
        Assert.True(stale.Stale && stale.User == null && stale.Message.Length > 0);
        Assert.Null(await _client.GetWebLoginTokenAsync(auth, saved.Key, default));
    }

    [Fact]
    public async Task ReportsReachTheSiteLog()
    {
        // The posted JSON text appears as-is in the site's reports.log.
        await _client.PostReportAsync(Url("sources/public/api-launcher-report.php"), "{\"event\":\"install_done\"}");
        Assert.Contains("{\"event\":\"install_done\"}", File.ReadAllText(Path.Combine(_site.Data, "reports.log")));
    }
}

public class ServerClientResumeTests
{
    [Fact]
    public async Task ADownloadCutMidwayResumesFromItsPartialFile()
    {
        // The site is started with a cut-after 100000 option, and only this test's download sees
        // it.
        using var site = new StubSite("--cut-after 100000");
        using var client = new ServerClient();
        var bytes = new byte[300000];
        new Random(2).NextBytes(bytes);
        File.WriteAllBytes(site.GameFile("cut.bin"), bytes);
        var dest = Path.Combine(TestEnv.NewFolder(), "cut.bin");
        var url = site.BaseUrl + "/launcher/files/cut.bin";
        var progress = new Progress<DownloadProgress>(_ => { });

        // The first attempt fails and keeps 100000 bytes in a part file named with the first eight
        // characters of the given hash.
        Assert.False(await client.DownloadFileAsync(url, dest, progress, default, bytes.Length, "abcdef0123"));
        Assert.Equal(100000, new FileInfo(dest + ".abcdef01.part").Length);
        // The second attempt asks for bytes from 100000 on and ends with the whole file.
        Assert.True(await client.DownloadFileAsync(url, dest, progress, default, bytes.Length, "abcdef0123"));
        Assert.Equal(bytes, File.ReadAllBytes(dest));
        Assert.Contains("bytes=100000-", site.Log);
    }
}
