/*
 * Keeps a list of named keys in a JSON file under the local application data folder, sealed with
 * Windows DPAPI so the same Windows account can read it back. Load checks for the file, unseals it
 * and deserializes it, and returns an empty list if any of these steps fails. Save serializes,
 * seals and writes, and leaves any existing file untouched when sealing fails. Protect and
 * Unprotect both go through Run, which pins the managed buffer for the native call and frees the
 * buffer that crypt32 returns.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CylaRen;

internal sealed record SavedAccount(string Name, string Key);

// Keyed accounts saved in this user's profile, encrypted to the Windows account.
internal static class AccountStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvleVik", "accounts.dat");

    public static List<SavedAccount> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            // Unprotect returns null when DPAPI refuses the data, for example when a different
            // Windows account wrote it.
            byte[]? data = Unprotect(File.ReadAllBytes(FilePath));
            if (data is null) return [];
            return JsonSerializer.Deserialize<List<SavedAccount>>(data) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public static void Save(List<SavedAccount> accounts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        byte[]? sealedData = Protect(JsonSerializer.SerializeToUtf8Bytes(accounts));
        // A failed seal writes nothing and reports nothing, so the previous file stays as it was.
        if (sealedData is not null) File.WriteAllBytes(FilePath, sealedData);
    }

    private static byte[]? Protect(byte[] data) => Run(data, protect: true);

    private static byte[]? Unprotect(byte[] data) => Run(data, protect: false);

    private static byte[]? Run(byte[] data, bool protect)
    {
        // Pinning stops the garbage collector from moving the array while crypt32 reads through
        // the raw pointer.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        DataBlob result = default;
        try
        {
            DataBlob input = new() { Size = data.Length, Data = pin.AddrOfPinnedObject() };
            bool ok = protect
                ? CryptProtectData(ref input, "EvleVik accounts", nint.Zero, nint.Zero, nint.Zero, UiForbidden, ref result)
                : CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, UiForbidden, ref result);
            if (!ok) return null;
            byte[] output = new byte[result.Size];
            Marshal.Copy(result.Data, output, 0, result.Size);
            return output;
        }
        finally
        {
            pin.Free();
            // crypt32 allocates the output buffer, so it is released with LocalFree. On failure
            // result keeps its default zero pointer and nothing is freed.
            if (result.Data != nint.Zero) LocalFree(result.Data);
        }
    }

    /// <summary>
    /// CRYPTPROTECT_UI_FORBIDDEN: the call fails instead of showing a prompt.
    /// </summary>
    private const int UiForbidden = 0x1;

    /// <summary>
    /// The field order must match the native DATA_BLOB, a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public nint Data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string description, nint entropy, nint reserved, nint prompt, int flags, ref DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob input, nint description, nint entropy, nint reserved, nint prompt, int flags, ref DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);
}
