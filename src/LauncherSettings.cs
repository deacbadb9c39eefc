using System;
using System.Collections.Generic;
using System.IO;

namespace CylaRen;

/// <summary>
/// What the launcher needs to talk to the website: server address, endpoints, file paths,
/// links and game file names, read from <c>LauncherConfig.ini</c> next to the exe.
/// </summary>
internal sealed class LauncherSettings
{
    /// <summary>
    /// Resolved against the exe folder, not the working directory, so a shortcut with a different
    /// start-in folder still reads the same file.
    /// </summary>
    private static string SettingsPath => Path.Combine(AppContext.BaseDirectory, "LauncherConfig.ini");

    /// <summary>
    /// Reads the INI file in the launcher folder. A missing file is created with the defaults.
    /// </summary>
    public static LauncherSettings Load()
    {
        var s = new LauncherSettings();
        var path = SettingsPath;

        // A missing file gets the built-in defaults written out and returned; nothing else is read
        // on this path.
        if (!File.Exists(path))
        {
            s.WriteDefaults(path);
            return s;
        }

        // Keys match case-insensitively, and a repeated key keeps its last value.
        var raw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var usedOldDefaults = false;
        foreach (var line in File.ReadAllLines(path))
        {
            var t = line.Trim();
            // Section headers are skipped, so all keys share one flat namespace; the same key
            // under two sections collides.
            if (t.Length == 0 || t.StartsWith('#') || t.StartsWith(';') || t.StartsWith('['))
                continue;
            var eq = t.IndexOf('=');
            // This drops lines with no '=' and lines that start with '=' (empty key). Only the
            // first '=' splits, so a value may itself contain '='.
            if (eq <= 0)
                continue;
            var key = t[..eq].Trim();
            var val = t[(eq + 1)..].Trim();
            // A value mentioning an old host is dropped, so that key keeps its default, and the
            // file is rewritten below.
            if (IsOldHost(val))
            {
                usedOldDefaults = true;
                continue;
            }
            raw[key] = val;
        }

        if (raw.TryGetValue("BaseUrl", out var baseUrl))
            s.BaseUrl = baseUrl.TrimEnd('/');
        if (raw.TryGetValue("StatusEndpoint", out var status))
            s.StatusEndpoint = status;
        if (raw.TryGetValue("RegisterSessionEndpoint", out var session))
            s.RegisterSessionEndpoint = session;
        if (raw.TryGetValue("VersionEndpoint", out var ver))
            s.VersionEndpoint = ver;
        if (raw.TryGetValue("NewsEndpoint", out var news))
            s.NewsEndpoint = news;
        if (raw.TryGetValue("AuthEndpoint", out var auth))
            s.AuthEndpoint = auth;
        if (raw.TryGetValue("ManifestUrl", out var mf))
            s.ManifestUrl = mf;
        if (raw.TryGetValue("FilesUrl", out var files))
            s.FilesUrl = files;
        if (raw.TryGetValue("DirectFilesUrl", out var direct))
            s.DirectFilesUrl = direct;
        if (raw.TryGetValue("MirrorsUrl", out var mirr))
            s.MirrorsUrl = mirr;
        if (raw.TryGetValue("DiscordUrl", out var disc))
            s.DiscordUrl = disc;
        if (raw.TryGetValue("VoteUrl", out var vote))
            s.VoteUrl = vote;
        if (raw.TryGetValue("GameExe", out var exe))
            s.GameExe = exe;
        if (raw.TryGetValue("GameConfigIni", out var ini))
            s.GameConfigIni = ini;
        if (raw.TryGetValue("AutoUpdate", out var au))
        {
            // "true" / "1" enable it; anything else disables it.
            s.AutoUpdate = au.Equals("true", StringComparison.OrdinalIgnoreCase) || au == "1";
        }

        // Non-numeric, zero or negative values keep the 30-second default.
        if (raw.TryGetValue("StatusPollSeconds", out var ps) && int.TryParse(ps, out var sec) && sec > 0)
            s.StatusPollSeconds = sec;

        // The template is built from the in-memory values, not the literal defaults, so values
        // read above are written back.
        if (usedOldDefaults)
        {
            // A failed backup does not stop the rewrite, and an earlier ".old" is overwritten.
            try { File.Copy(path, path + ".old", overwrite: true); }
            catch { /* ignore */ }
            s.WriteDefaults(path);
        }

        return s;
    }

    /// <summary>Any old estate hostname / IP is treated as stale.</summary>
    private static bool IsOldHost(string value)
    {
        // This is a case-insensitive substring match, so a host counts anywhere in the value,
        // including inside a URL with a port or path.
        foreach (var h in OldHosts)
            if (value.Contains(h, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static readonly string[] OldHosts =
    {
        "legacy-one.example",      // old default domain
        "legacy-two.example", // old domain
        "203.0.113.10", "203.0.113.11", "203.0.113.12", "203.0.113.13" // old IPs
    };

    // Addresses (derived URLs use BaseUrl + these paths)

    /// <summary>Site origin, e.g. <c>https://fensaro.com</c> in INI.</summary>
    public string BaseUrl { get; private set; } = "https://fensaro.com";
    /// <summary>
    /// Endpoint paths are relative to BaseUrl. A leading '/' is removed when they are joined.
    /// </summary>
    public string StatusEndpoint { get; private set; } = "sources/public/api-status.php";
    public string RegisterSessionEndpoint { get; private set; } = "sources/public/register-session.php";
    public string VersionEndpoint { get; private set; } = "launcher/version.json";
    public string NewsEndpoint { get; private set; } = "sources/public/api-news.php";
    public string AuthEndpoint { get; private set; } = "sources/public/api-launcher-auth.php";
    public string ManifestUrl { get; private set; } = "launcher/manifest.txt";
    public string FilesUrl { get; private set; } = "launcher/files";
    public string DirectFilesUrl { get; private set; } = "launcher/direct";
    public string MirrorsUrl { get; private set; } = "launcher/mirrors.txt";
    public string DiscordUrl { get; private set; } = "https://discord.gg/example-invite";
    public string VoteUrl { get; private set; } = "https://fensaro.com/?base=main&page=vote";
    public string GameExe { get; private set; } = "MSK.exe";
    public string GameConfigIni { get; private set; } = "Kaotic.ini";
    public int StatusPollSeconds { get; private set; } = 30;
    public bool AutoUpdate { get; private set; } = true;

    /// <summary>Server status endpoint.</summary>
    public string StatusUrl => BaseUrl + "/" + StatusEndpoint.TrimStart('/');

    /// <summary>Where the game registers that it is starting (usually <c>sources/public/register-session.php</c>).</summary>
    public string RegisterSessionUrl => BaseUrl + "/" + RegisterSessionEndpoint.TrimStart('/');

    /// <summary>Download list of the current version.</summary>
    public string VersionUrl => BaseUrl + "/" + VersionEndpoint.TrimStart('/');

    /// <summary>Launcher news (JSON).</summary>
    public string NewsUrl => BaseUrl + "/" + NewsEndpoint.TrimStart('/');

    /// <summary>Events tab stream (same web API as news, <c>?kind=events</c>).</summary>
    public string EventsUrl => NewsUrl + "?kind=events";

    /// <summary>Launcher auth/pending-codes endpoint.</summary>
    public string AuthUrl => BaseUrl + "/" + AuthEndpoint.TrimStart('/');

    /// <summary>Page for one news post on the site (for example <c>?base=main&amp;page=news&amp;id=3</c>).</summary>
    public string NewsPageUrl(int id) => $"{BaseUrl}/?base=main&page=news&id={id}";

    /// <summary>Page for one event on the site.</summary>
    public string EventPageUrl(int id) => $"{BaseUrl}/?base=main&page=events&id={id}";

    /// <summary>News index page.</summary>
    public string AllNewsUrl => BaseUrl + "/?base=main&page=news";

    /// <summary>Events index page.</summary>
    public string AllEventsUrl => BaseUrl + "/?base=main&page=events";

    /// <summary>Full URL of <c>manifest.txt</c> (<c>LIST</c> from the server).</summary>
    public string FullManifestUrl => BaseUrl + "/" + ManifestUrl.TrimStart('/');

    /// <summary>Full URL of <c>mirrors.txt</c> — optional secondary download roots (Drive fallback).</summary>
    public string FullMirrorsUrl => BaseUrl + "/" + MirrorsUrl.TrimStart('/');

    /// <summary>URL for one file in <c>LIST</c> under <paramref name="folder"/> (relative to site, or absolute if folder starts with http:// or https://).</summary>
    public string FileUrl(string folder, string relativePath)
    {
        string root;
        // Absolute folders bypass BaseUrl, so files can come from another server.
        if (folder.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            folder.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            root = folder.TrimEnd('/');
        else
            root = BaseUrl + "/" + folder.Trim('/');
        // Backslashes become '/', each segment is percent-escaped, and the escaped separators are
        // put back. For example "data\my file.pak" becomes "data/my%20file.pak".
        var tail = Uri.EscapeDataString(relativePath.Replace('\\', '/')).Replace("%2F", "/");
        return root + "/" + tail;
    }

    /// <summary>Writes the current settings as a template to the INI, so the folder has something explicit next to the exe.</summary>
    private void WriteDefaults(string path)
    {
        // The file uses "\n" line endings, which ReadAllLines in Load accepts.
        var text = $"[Server]\n" +
                   $"BaseUrl={BaseUrl}\n" +
                   $"StatusEndpoint={StatusEndpoint}\n" +
                   $"RegisterSessionEndpoint={RegisterSessionEndpoint}\n" +
                   $"VersionEndpoint={VersionEndpoint}\n" +
                   $"NewsEndpoint={NewsEndpoint}\n" +
                   $"AuthEndpoint={AuthEndpoint}\n" +
                   $"ManifestUrl={ManifestUrl}\n" +
                   $"FilesUrl={FilesUrl}\n" +
                   $"DirectFilesUrl={DirectFilesUrl}\n" +
                   $"MirrorsUrl={MirrorsUrl}\n\n" +
                   $"[Links]\n" +
                   $"DiscordUrl={DiscordUrl}\n" +
                   $"VoteUrl={VoteUrl}\n\n" +
                   $"[Game]\n" +
                   $"GameExe={GameExe}\n" +
                   $"GameConfigIni={GameConfigIni}\n\n" +
                   $"[Launcher]\n" +
                   $"StatusPollSeconds={StatusPollSeconds}\n" +
                   $"AutoUpdate={(AutoUpdate ? "true" : "false")}";
        // A failed write, for example in a read-only folder, is swallowed, and the caller still
        // uses the in-memory values.
        try { File.WriteAllText(path, text); } catch { /* ignore */ }
    }
}
