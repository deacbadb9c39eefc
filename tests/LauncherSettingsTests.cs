/*
 * Checks how LauncherSettings.Load reads, fills in and rewrites LauncherConfig.ini in the test's
 * base directory, and how FileUrl builds download URLs. Each test deletes the file when done.
 */
namespace CylaRen.Tests;

public class LauncherSettingsTests
{
    private static readonly string Ini = Path.Combine(AppContext.BaseDirectory, "LauncherConfig.ini");

    [Fact]
    public void AMissingFileIsWrittenWithTheDefaultsAndValuesAreReadBack()
    {
        File.Delete(Ini);
        var defaults = LauncherSettings.Load();
        Assert.Contains("BaseUrl=https://fensaro.com", File.ReadAllText(Ini));
        Assert.Equal("https://fensaro.com/sources/public/api-status.php", defaults.StatusUrl);

        // Spaces around = and the BaseUrl's trailing slash are dropped before joining. Lines
        // starting with #, and lines with no key or no =, are skipped, and a poll interval of 0
        // falls back to 30.
        File.WriteAllText(Ini, "[Server]\nBaseUrl = http://127.0.0.1:8080/\n# StatusPollSeconds=1\nStatusPollSeconds=0\nAutoUpdate=1\nNewsEndpoint=/news.php\n=x\nbroken");
        var s = LauncherSettings.Load();

        Assert.Equal("http://127.0.0.1:8080/news.php?kind=events", s.EventsUrl);
        Assert.Equal(30, s.StatusPollSeconds);
        Assert.True(s.AutoUpdate);
        File.Delete(Ini);
    }

    [Fact]
    public void AValueNamingAnOldHostIsDroppedAndTheFileRewrittenKeepingTheOldOne()
    {
        // Load drops the host that BaseUrl names, while the relative AuthEndpoint and GameExe
        // survive the rewrite.
        const string old = "[Server]\nBaseUrl=http://legacy-one.example/\nAuthEndpoint=auth.php\nGameExe=Other.exe\nVoteUrl=http://203.0.113.11/vote";
        File.WriteAllText(Ini, old);

        var s = LauncherSettings.Load();

        Assert.Equal("https://fensaro.com", s.BaseUrl);
        Assert.Equal("Other.exe", s.GameExe);
        // The file as it was is kept beside it with .old appended, and a second Load joins
        // auth.php onto the default base.
        Assert.Equal(old, File.ReadAllText(Ini + ".old"));
        Assert.Contains("GameExe=Other.exe", File.ReadAllText(Ini));
        Assert.Equal("https://fensaro.com/auth.php", LauncherSettings.Load().AuthUrl);
        Assert.DoesNotContain("legacy-one", File.ReadAllText(Ini));
        File.Delete(Ini);
        File.Delete(Ini + ".old");
    }

    [Fact]
    public void FileUrlJoinsRelativeAndAbsoluteFoldersAndEscapesEachSegment()
    {
        File.Delete(Ini);
        var s = LauncherSettings.Load();
        // A relative folder is joined to BaseUrl and backslashes become slashes. Each segment is
        // escaped, space as %20 and # as %23, while an absolute folder replaces the base.
        Assert.Equal("https://fensaro.com/launcher/files/data/my%20file%231.pak", s.FileUrl("/launcher/files/", "data\\my file#1.pak"));
        Assert.Equal("https://cdn.example/game/data/a.wz", s.FileUrl("https://cdn.example/game/", "data/a.wz"));
        File.Delete(Ini);
    }
}
