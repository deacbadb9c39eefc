// Stand-in for .NET's SocketsHttpHandler and SocketsHttpConnectionContext, which .NET Framework 4.8
// lacks. A plain HTTP/1.1 client: each request opens its own connection through ConnectCallback (plain
// TCP without one), adds TLS for https, is written with "Connection: close", and its response body is
// streamed as it arrives (Content-Length, chunked, or to the end of the stream). Redirects are followed.
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace System.Net.Http;

public sealed class SocketsHttpConnectionContext
{
    internal SocketsHttpConnectionContext(DnsEndPoint endPoint) => DnsEndPoint = endPoint;

    public DnsEndPoint DnsEndPoint { get; }
}

public sealed class SocketsHttpHandler : HttpMessageHandler
{
    /// <summary>
    /// Ten redirects at most here; the .NET handler follows up to 50 by default and can be told not
    /// to follow them at all.
    /// </summary>
    private const int MaxRedirects = 10;

    public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? ConnectCallback { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        for (int redirects = 0; ; redirects++)
        {
            var response = await SendOnceAsync(request, ct).ConfigureAwait(false);
            int code = (int)response.StatusCode;
            var location = response.Headers.Location;
            if (redirects == MaxRedirects || location == null || code is not (301 or 302 or 303 or 307 or 308))
                return response;
            response.Dispose();
            // 303, and 301/302 after a POST, continue as a GET without a body.
            bool keepMethod = code is 307 or 308 || (code is 301 or 302 && request.Method != HttpMethod.Post);
            var next = new HttpRequestMessage(keepMethod ? request.Method : HttpMethod.Get, new Uri(request.RequestUri!, location));
            if (keepMethod) next.Content = request.Content;
            // Every header is copied, Authorization included, which the .NET handler drops on a
            // redirect. An https to http redirect is also followed here, which .NET refuses.
            foreach (var header in request.Headers) next.Headers.TryAddWithoutValidation(header.Key, header.Value);
            request = next;
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        var stream = await ConnectAsync(uri, ct).ConfigureAwait(false);
        try
        {
            using (ct.Register(stream.Dispose))
            {
                if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    var ssl = new SslStream(stream, false);
                    stream = ssl;
                    await ssl.AuthenticateAsClientAsync(uri.IdnHost).ConfigureAwait(false);
                }
                byte[] body = request.Content == null ? [] : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                var head = new StringBuilder()
                    .Append(request.Method.Method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n")
                    .Append("Host: ").Append(uri.IsDefaultPort ? uri.IdnHost : uri.IdnHost + ":" + uri.Port).Append("\r\n")
                    .Append(request.Headers);
                if (request.Content != null)
                {
                    request.Content.Headers.ContentLength = body.Length;
                    head.Append(request.Content.Headers);
                }
                head.Append("Connection: close\r\n\r\n");
                var headBytes = Encoding.ASCII.GetBytes(head.ToString());
                await stream.WriteAsync(headBytes, 0, headBytes.Length, ct).ConfigureAwait(false);
                await stream.WriteAsync(body, 0, body.Length, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);

                var reader = new ResponseStream(stream);
                // Interim 1xx answers are skipped up to the final status line.
                while (true)
                {
                    var status = await reader.ReadLineAsync(ct).ConfigureAwait(false) ?? throw new HttpRequestException("The server closed the connection without an answer.");
                    var parts = status.Split(' ');
                    if (parts.Length < 2 || !parts[0].StartsWith("HTTP/") || !int.TryParse(parts[1], out int code))
                        throw new HttpRequestException("Not an HTTP answer: " + status);
                    var headers = new List<KeyValuePair<string, string>>();
                    for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync(ct).ConfigureAwait(false));)
                    {
                        int colon = line!.IndexOf(':');
                        if (colon > 0) headers.Add(new(line[..colon].Trim(), line[(colon + 1)..].Trim()));
                    }
                    if (code < 200) continue;
                    return Answer(request, reader, code, parts.Length > 2 ? string.Join(" ", parts.Skip(2)) : "", headers);
                }
            }
        }
        catch (Exception e)
        {
            stream.Dispose();
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            throw e is HttpRequestException ? e : new HttpRequestException(e.Message, e);
        }
    }

    private static HttpResponseMessage Answer(HttpRequestMessage request, ResponseStream body, int code, string reason,
        List<KeyValuePair<string, string>> headers)
    {
        bool chunked = headers.Exists(h => h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                                           && h.Value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0);
        var lengthHeader = headers.Find(h => h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)).Value;
        long length = request.Method == HttpMethod.Head || code is 204 or 304 ? 0
            : !chunked && long.TryParse(lengthHeader, out var n) ? n : -1;
        body.Start(length, chunked && length != 0);
        var response = new HttpResponseMessage((HttpStatusCode)code)
        {
            ReasonPhrase = reason, RequestMessage = request, Content = new StreamContent(body),
        };
        foreach (var h in headers)
            if (!h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !response.Headers.TryAddWithoutValidation(h.Key, h.Value))
                response.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
        return response;
    }

    private async Task<Stream> ConnectAsync(Uri uri, CancellationToken ct)
    {
        if (ConnectCallback != null)
            return await ConnectCallback(new SocketsHttpConnectionContext(new DnsEndPoint(uri.IdnHost, uri.Port)), ct).ConfigureAwait(false);
        // No proxy is ever used here; the .NET handler goes through the system proxy by default.
        var tcp = new TcpClient();
        try
        {
            using (ct.Register(tcp.Dispose)) await tcp.ConnectAsync(uri.IdnHost, uri.Port).ConfigureAwait(false);
            return tcp.GetStream();
        }
        catch
        {
            tcp.Dispose();
            ct.ThrowIfCancellationRequested();
            throw;
        }
    }

    /// <summary>
    /// Reads the status line and headers, then only the body: up to its length, through its
    /// chunks, or to the end of the connection. Disposing it closes the connection.
    /// </summary>
    private sealed class ResponseStream(Stream inner) : Stream
    {
        private readonly byte[] _buffer = new byte[65536];
        private int _pos, _len;
        // Bytes left in the body or in the current chunk; -1 reads to the end of the connection.
        private long _left = -1;
        private bool _chunked, _inChunk, _done;

        internal void Start(long length, bool chunked)
        {
            _chunked = chunked;
            _left = chunked ? 0 : length;
            _done = length == 0;
        }

        private async Task<bool> FillAsync(CancellationToken ct)
        {
            _pos = 0;
            using (ct.Register(inner.Dispose))
            {
                try { _len = await inner.ReadAsync(_buffer, 0, _buffer.Length, ct).ConfigureAwait(false); }
                catch when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            }
            return _len > 0;
        }

        internal async Task<string?> ReadLineAsync(CancellationToken ct)
        {
            var line = new StringBuilder();
            while (true)
            {
                if (_pos == _len && !await FillAsync(ct).ConfigureAwait(false)) return line.Length > 0 ? line.ToString() : null;
                char c = (char)_buffer[_pos++];
                if (c == '\n') return line.ToString().TrimEnd('\r');
                line.Append(c);
            }
        }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        {
            if (_done || count == 0) return 0;
            if (_chunked && _left == 0)
            {
                // The CRLF that closes the previous chunk comes before the next size line.
                if (_inChunk) await ReadLineAsync(ct).ConfigureAwait(false);
                var size = await ReadLineAsync(ct).ConfigureAwait(false) ?? throw new IOException("The connection closed inside a chunked body.");
                _left = Convert.ToInt64(size.Split(';')[0].Trim(), 16);
                _inChunk = true;
                if (_left == 0) { _done = true; return 0; }
            }
            if (_pos == _len && !await FillAsync(ct).ConfigureAwait(false))
            {
                if (_left > 0) throw new IOException("The connection closed before the whole body arrived.");
                _done = true;
                return 0;
            }
            int n = Math.Min(count, _len - _pos);
            if (_left >= 0) n = (int)Math.Min(n, _left);
            Buffer.BlockCopy(_buffer, _pos, buffer, offset, n);
            _pos += n;
            if (_left > 0 && (_left -= n) == 0 && !_chunked) _done = true;
            return n;
        }

        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, default).GetAwaiter().GetResult();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
