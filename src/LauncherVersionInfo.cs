using System;

namespace CylaRen
{
    /// <summary>
    /// Lightweight record to hold launcher version information.
    /// </summary>
    /// <param name="Version">The announced launcher version</param>
    /// <param name="Url">Download URL</param>
    /// <param name="Sha256">SHA256 hash</param>
    internal sealed record LauncherVersionInfo(string Version, string Url, string Sha256);
}
