/*
 * Immutable value records for a server's status and a download's byte counts.
 */
namespace CylaRen;

internal sealed record ServerStatus(bool Online, int Players);

internal sealed record DownloadProgress(long BytesDownloaded, long TotalBytes);
