namespace CylaRen;

// where should the client live? OneDrive locks/deletes game files and Program Files can't be written without admin.
internal static class InstallFolder
{
    public enum Kind { Ok, OneDrive, ProgramFiles, Temp, NonEnglish }

    public static string Explain(Kind k) => k switch
    {
        Kind.OneDrive => "The game folder is inside OneDrive. OneDrive tries to upload the 20 GB client and can lock or remove game files.",
        Kind.ProgramFiles => "The game folder is inside Program Files. Windows blocks updates there unless the launcher runs as admin.",
        Kind.Temp => "The game folder is inside a temporary folder that Windows may clean up.",
        Kind.NonEnglish => "The game folder name has special (non-English) characters. The game crashes in such folders.",
        _ => "",
    };

    public static Kind Check(string root)
    {
        // The trailing backslash makes the prefix tests match whole folder names only. Checks run
        // in order and the first match wins.
        string full = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        foreach (var v in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            var d = Environment.GetEnvironmentVariable(v);
            if (!string.IsNullOrEmpty(d) && full.StartsWith(d.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return Kind.OneDrive;
        }
        // This catches OneDrive folders the variables don't point at, e.g. "D:\OneDrive -
        // Work\Game".
        if (full.Contains("\\OneDrive", StringComparison.OrdinalIgnoreCase)) return Kind.OneDrive;
        foreach (var f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var d = Environment.GetFolderPath(f);
            if (!string.IsNullOrEmpty(d) && full.StartsWith(d.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return Kind.ProgramFiles;
        }
        var tmp = Path.GetTempPath();
        if (!string.IsNullOrEmpty(tmp) && full.StartsWith(tmp, StringComparison.OrdinalIgnoreCase)) return Kind.Temp;
        // Any char past 126 counts, anywhere in the path, including parent folders such as the
        // user name.
        foreach (var c in full) if (c > 126) return Kind.NonEnglish;
        return Kind.Ok;
    }

    public static long FreeBytes(string root)
    {
        // -1 means unknown, so callers must not read it as "no space".
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace; } catch { return -1; }
    }

    /// <summary>
    /// Binary units: 1073741824 -&gt; "1.0 GB".
    /// </summary>
    public static string Gb(long bytes) => $"{bytes / 1024d / 1024 / 1024:0.0} GB";

    // drives that already hold our launcher first (they win), then the first ready fixed drive with room, C: first, then by letter
    public static string? PickTarget(long need, string currentRoot)
    {
        string cur = Path.GetFullPath(currentRoot).TrimEnd('\\');
        var drives = DriveInfo.GetDrives()
            .Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch { return false; } });
        // Drives that already hold the launcher come first. Then the sort key is 0 for C, so C: comes
        // next and the rest follow by drive name.
        foreach (var d in drives.OrderBy(d => File.Exists(Path.Combine(d.RootDirectory.FullName, "FensaRo", "FensaRo Launcher.exe")) ? 0 : 1)
                     .ThenBy(d => !d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase) ? 1 : 0).ThenBy(d => d.Name))
        {
            var path = Path.Combine(d.RootDirectory.FullName, "FensaRo");
            if (string.Equals(path, cur, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                if (File.Exists(Path.Combine(path, "FensaRo Launcher.exe"))) return path; // a drive already holding FensaRo wins either way
                // Adds 1 GiB of headroom: a 20 GiB client needs 21 GiB free.
                if (d.AvailableFreeSpace >= need + (1L << 30)) return path;
            }
            catch { /* unreadable drive, skip it */ }
        }
        return null;
    }

    // copy the running exe to the new root, drop a desktop shortcut, start it there
    public static bool MoveLauncherTo(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var exe = Path.Combine(dir, "FensaRo Launcher.exe");
            // An exe already at the target is not replaced, so that copy is the one started.
            if (!File.Exists(exe)) File.Copy(Environment.ProcessPath!, exe);
            try
            {
                var lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FensaRo Launcher.lnk");
                var ps = new System.Diagnostics.ProcessStartInfo("powershell",
                    "-NoProfile -WindowStyle Hidden -Command \"$s=(New-Object -ComObject WScript.Shell).CreateShortcut($env:LNK); $s.TargetPath=$env:TARGET; $s.WorkingDirectory=(Split-Path $env:TARGET); $s.Save()\"")
                { CreateNoWindow = true, UseShellExecute = false };
                // The paths go in as environment variables, so quotes or '$' in them can't change
                // the script text.
                ps.Environment["LNK"] = lnk; ps.Environment["TARGET"] = exe;
                // Waits at most 8 s; a shortcut failure doesn't stop the move.
                System.Diagnostics.Process.Start(ps)?.WaitForExit(8000);
            }
            catch { }
            // True only means the new copy was started, not that it runs.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }
}
