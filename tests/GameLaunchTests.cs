/*
 * Drives MainForm through reflection to launch the game that TestEnv.BuildGame builds and to check
 * when Play is re-enabled. It also checks crash diagnosis on a folder with no crash record. The
 * first two tests write LauncherConfig.ini and other files into the test's base directory, which
 * other test classes also use, and delete them in finally blocks.
 */
namespace CylaRen.Tests;

public class GameLaunchTests
{
    [Fact]
    public async Task PlayAsAnAccountHandsTheLoginToTheGameWithItsOwnIniAndPutsTheMainIniBack()
    {
        using var site = new StubSite();
        var root = AppContext.BaseDirectory;
        // MSK.log is read after the launch for the login line the game wrote.
        var files = new[] { "LauncherConfig.ini", "Kaotic.ini", "MSK.exe", "MSK.log" }.Select(f => Path.Combine(root, f)).ToArray();
        try
        {
            File.WriteAllText(files[0], "[Server]\nBaseUrl=" + site.BaseUrl);
            File.WriteAllText(files[1], "[Config]\nWidth=1024\nHeight=720");
            TestEnv.BuildGame(root);
            Environment.SetEnvironmentVariable("MSK_SECONDS", "1");
            using var client = new ServerClient();
            var (ann, _) = await client.AddAccountAsync(site.BaseUrl + "/sources/public/api-launcher-auth.php", "Ann", "winter-sun", "PC");
            // The account's own ini lives under the local application data folder and is named by
            // the lower-cased account name.
            var annIni = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvleVik", "accountini", "ann.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(annIni)!);
            File.WriteAllText(annIni, "[Config]\nWidth=1280\nHeight=1024");

            using var form = new MainForm();
            TestEnv.Call(form, typeof(MainForm), "SetPlayEnabled", true);
            // LaunchGameAsync is private and returns Task<bool>; it is called for the account that
            // AddAccountAsync returned.
            var started = await (Task<bool>)TestEnv.Call(form, typeof(MainForm), "LaunchGameAsync", ann)!;

            Assert.True(started);
            // The log shows the login name, a 32-hex-digit hash and the account ini's 1280x1024
            // size, so that ini stood in Kaotic.ini's place while the game ran. Afterwards the
            // main 1024x720 content is back and no auto-login file remains.
            Assert.Matches(@"login: Ann [0-9a-f]{32}, Width=1280 Height=1024", File.ReadAllText(files[3]));
            Assert.False(File.Exists(Path.Combine(root, "AzureAutoLogin.tmp")));
            Assert.Equal("[Config]\nWidth=1024\nHeight=720", File.ReadAllText(files[1]));
            // The launch also registered a session with the site.
            Assert.Contains("register-session.php", site.Log);
        }
        finally
        {
            foreach (var file in files) File.Delete(file);
        }
    }

    [Fact]
    public void BringingTheLauncherBackEnablesPlayOnlyInTheReadyState()
    {
        var ini = Path.Combine(AppContext.BaseDirectory, "LauncherConfig.ini");
        try
        {
            File.WriteAllText(ini, "[Server]\nBaseUrl=http://127.0.0.1:1");
            using var form = new MainForm();
            object? Field(string name) => typeof(MainForm).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(form);
            bool PlayEnabledAfterShowMe()
            {
                // Sends ShowMeMessage straight to WndProc, then returns the _filesVerified field.
                TestEnv.Call(form, typeof(MainForm), "WndProc", Message.Create(nint.Zero, (int)MainForm.ShowMeMessage, nint.Zero, nint.Zero));
                return (bool)Field("_filesVerified")!;
            }

            // The start's check can't reach the server; its UI updates arrive through this thread's messages.
            form.Show();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var title = (Label)Field("_verifyTitle")!;
            while ((title.Text != "Can't reach the server." && clock.ElapsedMilliseconds < 30000) || clock.ElapsedMilliseconds < 1000) Application.DoEvents();
            Assert.Equal("Can't reach the server.", title.Text);
            // After a failed check, bringing the launcher back leaves _filesVerified false.
            Assert.False(PlayEnabledAfterShowMe());

            // Ready, then Play pressed: the launcher brought back offers Play again.
            TestEnv.Call(form, typeof(MainForm), "SetReadyMode", true, "✔ Ready to play!");
            TestEnv.Call(form, typeof(MainForm), "SetPlayEnabled", false);
            Assert.True(PlayEnabledAfterShowMe());
        }
        finally
        {
            File.Delete(ini);
        }
    }

    [Fact]
    public void AnEarlyExitOnTheStandInsFolderFindsNoCrashRecordAndNamesTheMissingCoreFiles()
    {
        var root = TestEnv.NewFolder();
        TestEnv.BuildGame(root);
        File.WriteAllText(Path.Combine(root, "Gr2D_DX9.dll"), "not a PE file");

        // Find gets 120 as its second argument. The test expects no record and passes the null
        // result on to Diagnose.
        var crash = CrashInfo.Find("MSK.exe", 120);
        var findings = CrashHelp.Diagnose(root, "MSK.exe", crash);

        Assert.Null(crash);
        var finding = Assert.Single(findings);
        Assert.Equal("directx", finding.Key);
        // Eight core files are named in case-insensitive alphabetical order. Gr2D_DX9.dll, written
        // here with non-PE content, is not among them.
        Assert.Equal("DirectX files are missing: Canvas.dll, d3dx9_31.dll, NameSpace.dll, PCOM.dll, ResMan.dll, Shape2D.dll, Sound_DX8.dll, ZLZ.dll", finding.Title);
    }
}
