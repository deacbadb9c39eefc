/*
 * Copies the stub site's sample data into a fresh folder, starts the Python stub server on it, and
 * reads its first output line as the base URL. Disposing kills the server.
 */
using System.Diagnostics;

namespace CylaRen.Tests;

/// <summary>The stub website on a free loopback port, serving a fresh copy of its sample data.</summary>
public sealed class StubSite : IDisposable
{
    private readonly Process _process;

    public string Data { get; } = TestEnv.NewFolder();
    public string BaseUrl { get; }

    public StubSite() : this("") { }

    internal StubSite(string arguments)
    {
        var top = TestEnv.Top;
        foreach (var file in Directory.GetFiles(Path.Combine(top, "stubs", "site", "data"), "*", SearchOption.AllDirectories))
        {
            // Keeps the path below the data folder, e.g. ".../data/game-files/a.txt" becomes
            // "game-files/a.txt" under Data.
            var copy = Path.Combine(Data, file.Substring(Path.Combine(top, "stubs", "site", "data").Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{top}/stubs/site/site.py\" --data \"{Data}\" {arguments}")
        {
            UseShellExecute = false, RedirectStandardOutput = true,
        })!;
        // Blocks until the server prints its first line.
        BaseUrl = _process.StandardOutput.ReadLine()!.Replace("listening on ", "");
    }

    public string GameFile(string relative) => Path.Combine(Data, "game-files", relative);

    public string Log => File.ReadAllText(Path.Combine(Data, "site.log"));

    public void Dispose()
    {
        // Kill can throw if the server already exited; ignoring that lets the handle still be
        // released.
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}
