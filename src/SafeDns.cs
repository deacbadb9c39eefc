using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace CylaRen;

/// <summary>
/// Connects to our own hosts through addresses looked up with DNS over HTTPS,
/// so local DNS tampering does not stop the launcher from reaching them.
/// Every other host connects the usual way.
/// </summary>
internal static class SafeDns
{
    private const string OwnDomain = "fensaro.example";

    /// Second domain for the project, empty while only the main one exists.
    public const string BackupDomain = "";
    // Fixed addresses added for our own domain when the lookups fail.
    private static readonly IPAddress[] KnownIps = [];
    private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, (IPAddress[] Ips, DateTime Until)> Cache = new();
    // Only for looking up names, it never touches our own downloads.
    private static readonly HttpClient DohHttp = new(new SocketsHttpHandler()) { Timeout = TimeSpan.FromSeconds(3) };

    public static HttpMessageHandler CreateHandler()
        => new DomainFallbackHandler(new SocketsHttpHandler { ConnectCallback = ConnectAsync });

    private static bool IsOwnHost(string host) => IsUnder(host, OwnDomain) || IsUnder(host, BackupDomain);

    /// <summary>
    /// The leading dot stops a name that only ends in the same letters from matching, for example
    /// xfensaro.example.
    /// </summary>
    internal static bool IsUnder(string host, string domain)
        => host.Equals(domain, StringComparison.OrdinalIgnoreCase)
           || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Moves links to our own site onto the backup domain once one is set.
    /// Every other URL stays as written.
    /// </summary>
    public static string BrowserUrl(string url)
    {
        if (BackupDomain.Length == 0 || !Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        // Only the bare domain and www move. Path, query and other subdomains stay as they are.
        if (!u.Host.Equals(OwnDomain, StringComparison.OrdinalIgnoreCase)
            && !u.Host.Equals("www." + OwnDomain, StringComparison.OrdinalIgnoreCase)) return url;
        return new UriBuilder(u) { Host = BackupDomain }.Uri.ToString();
    }

    private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        var host = ctx.DnsEndPoint.Host;
        var port = ctx.DnsEndPoint.Port;
        var ips = IsOwnHost(host) ? await ResolveAsync(host, ct).ConfigureAwait(false) : null;
        // Other hosts, and our hosts with no addresses, connect through the normal system lookup.
        if (ips is not { Length: > 0 })
            return await OpenAsync(new DnsEndPoint(host, port), ct).ConfigureAwait(false);

        Exception? last = null;
        foreach (var ip in ips)
        {
            try { return await OpenAsync(new IPEndPoint(ip, port), ct).ConfigureAwait(false); }
            catch (Exception ex) when (!ct.IsCancellationRequested) { last = ex; }
        }
        throw last ?? new HttpRequestException("Could not connect to " + host);
    }

    private static async Task<Stream> OpenAsync(EndPoint ep, CancellationToken ct)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(ep, ct).ConfigureAwait(false);
            // The stream owns the socket, so disposing the stream closes it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch { socket.Dispose(); throw; }
    }

    private static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct)
    {
        // Expired entries stay in the cache until a fresh answer overwrites them.
        if (Cache.TryGetValue(host, out var hit) && hit.Until > DateTime.UtcNow) return hit.Ips;

        // Ask two DNS over HTTPS resolvers in turn, then the system resolver.
        var ips = await DohAsync("https://1.1.1.1/dns-query?name=" + host + "&type=A", ct).ConfigureAwait(false)
               ?? await DohAsync("https://8.8.8.8/resolve?name=" + host + "&type=A", ct).ConfigureAwait(false);
        // The second resolver is asked only when the first gives no address.
        if (ips is null)
        {
            var all = new List<IPAddress>();
            // A failing system lookup leaves the list empty, and the caller then connects the
            // usual way.
            try { all.AddRange(await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct).ConfigureAwait(false)); }
            catch { }
            // Fixed addresses apply only to the bare domains, not to subdomains, and skip
            // duplicates.
            if (host.Equals(OwnDomain, StringComparison.OrdinalIgnoreCase) || host.Equals(BackupDomain, StringComparison.OrdinalIgnoreCase))
                all.AddRange(KnownIps.Where(k => !all.Contains(k)));
            // The fallback answer is not cached
            return all.ToArray();
        }
        // Only DNS over HTTPS answers are cached, for 10 minutes.
        Cache[host] = (ips, DateTime.UtcNow + CacheTime);
        return ips;
    }

    private static async Task<IPAddress[]?> DohAsync(string url, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Accept.ParseAdd("application/dns-json");
            using var resp = await DohHttp.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            using var json = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // No Answer section means no usable address, so the next resolver is tried.
            if (!json.RootElement.TryGetProperty("Answer", out var answers)) return null;
            var list = new List<IPAddress>();
            foreach (var a in answers.EnumerateArray())
            {
                // 1 is an A record. Skip CNAME and anything else in the chain.
                if (!(a.TryGetProperty("type", out var t) && t.GetInt32() == 1)) continue;
                if (IPAddress.TryParse(a.GetProperty("data").GetString(), out var ip)) list.Add(ip);
            }
            // Returns null rather than an empty array, so the next resolver is tried.
            return list.Count > 0 ? [.. list] : null;
        }
        catch { return null; } // resolver blocked or down, try the next one
    }

    /// <summary>
    /// A request to our own domain that fails is sent once more on the backup domain, when one is
    /// set. Every other request passes straight through.
    /// </summary>
    private sealed class DomainFallbackHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            try { return await base.SendAsync(request, ct).ConfigureAwait(false); }
            catch (HttpRequestException) when (!ct.IsCancellationRequested && BackupDomain.Length > 0 && IsUnder(uri.Host, OwnDomain))
            {
                // Subdomains keep their prefix: files.fensaro.example moves to files.<backup>.
                var host = uri.Host[..^OwnDomain.Length] + BackupDomain;
                var retry = new HttpRequestMessage(request.Method, new UriBuilder(uri) { Host = host }.Uri) { Content = request.Content };
                foreach (var header in request.Headers) retry.Headers.TryAddWithoutValidation(header.Key, header.Value);
                return await base.SendAsync(retry, ct).ConfigureAwait(false);
            }
        }
    }
}
