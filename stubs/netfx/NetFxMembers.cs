// Stand-in for the .NET members that .NET Framework 4.8 lacks and that the launcher calls:
// nint.Zero, StringSplitOptions.TrimEntries with Split(char, options), Application.SetHighDpiMode,
// Environment.TickCount64, Dns.GetHostAddressesAsync(host, family, ct) and
// HashAlgorithm.ComputeHashAsync. Polyfill covers the rest; this file only fills what it lacks.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace System.Windows.Forms
{
    /// <summary>.NET's DPI modes; .NET Framework sets the DPI mode in the app config instead.</summary>
    public enum HighDpiMode { SystemAware = 1, PerMonitorV2 = 3 }

    internal static class ApplicationMembers
    {
        extension(Application)
        {
            /// <summary>No-op: .NET Framework reads the DPI mode from the app config, not at run time.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace CylaRen
{
    internal static class NetFxMembers
    {
        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        /// <summary>.NET Framework's own Split throws on TrimEntries, so the options are applied here.</summary>
        public static string[] Split(this string text, char separator, StringSplitOptions options)
        {
            IEnumerable<string> parts = text.Split([separator]);
            if (((int)options & 2) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        extension(Environment)
        {
            public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }

        extension(Dns)
        {
            public static async Task<IPAddress[]> GetHostAddressesAsync(string host, AddressFamily family, CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                return (await Dns.GetHostAddressesAsync(host).ConfigureAwait(false)).Where(a => a.AddressFamily == family).ToArray();
            }
        }

        public static Task<byte[]> ComputeHashAsync(this HashAlgorithm algorithm, Stream stream, CancellationToken ct)
            => Task.Run(() =>
            {
                var buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    algorithm.TransformBlock(buffer, 0, read, null, 0);
                }
                algorithm.TransformFinalBlock(buffer, 0, 0);
                return algorithm.Hash;
            }, ct);
    }
}
