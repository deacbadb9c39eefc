using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace CylaRen;

// Windows Defender folder exclusion for the game folder, added through an elevated PowerShell.
internal static class DefenderExclusion
{
    /// <summary>
    /// Folders this launcher has excluded, one a line. Defender's own list needs admin rights to
    /// read, so this is what the launcher remembers of its own work.
    /// </summary>
    private static readonly string ListPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FensaRo", "defender-exclusions.txt");

    public static bool IsAdded(string root)
    {
        try
        {
            var folder = Normalize(root);
            return File.Exists(ListPath)
                && File.ReadAllLines(ListPath).Any(l => string.Equals(l.Trim(), folder, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Asks Windows for admin rights once. <paramref name="reason"/> is a plain sentence for the
    /// user either way.
    /// </summary>
    public static bool TryAdd(string root, out string reason)
    {
        var folder = Normalize(root);
        var powershell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        if (!File.Exists(powershell))
        {
            reason = "PowerShell isn't available on this PC, so the exclusion couldn't be added. " +
                     "Add the game folder in Windows Security > Virus & threat protection > Exclusions instead.";
            return false;
        }
        // Single quotes are doubled inside the PowerShell string, and the script goes in encoded,
        // so no character of the path can end the string or the command line early.
        var script = "Add-MpPreference -ExclusionPath '" + folder.Replace("'", "''") + "'";
        var psi = new ProcessStartInfo(powershell,
            "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(psi);
            if (process is null || !process.WaitForExit(60000))
            {
                reason = "Windows Defender didn't answer in time. Try again, or add the folder in Windows Security.";
                return false;
            }
            if (process.ExitCode != 0)
            {
                reason = "Windows Defender didn't accept the exclusion. Another antivirus may be in charge, " +
                         "or your organisation manages Defender's settings.";
                return false;
            }
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) // ERROR_CANCELLED
        {
            reason = "The admin prompt was declined, so the exclusion wasn't added.";
            return false;
        }
        catch (Exception e)
        {
            reason = "The exclusion couldn't be added: " + e.Message;
            return false;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ListPath)!);
            if (!IsAdded(folder)) File.AppendAllLines(ListPath, [folder]);
        }
        catch { }
        reason = "Windows Defender no longer scans your game folder:\n" + folder;
        return true;
    }

    private static string Normalize(string root) => Path.GetFullPath(root).TrimEnd('\\', '/');
}
