using System;
using System.Diagnostics;
using System.IO;

namespace CylaRen;

/// <summary>
/// Self-update logic for the launcher executable. Lives apart from <see cref="MainForm"/> so the
/// orchestration code (which talks to winforms controls and HTTP) stays separate from the
/// file plumbing (copy files, swap exe, spawn helper, restart).
///
/// The actual file swap is done by a small batch script spawned BEFORE the running process exits:
/// the script waits for the current PID to be gone, retries the copy until it succeeds, swaps
/// in the new exe, and re-launches it. This keeps the launcher exe locked while it's running while
/// still allowing a clean restart with the new build.
/// </summary>
internal static class LauncherUpdater
{
    /// <summary>The exe name on disk, regardless of what the website calls the latest binary.</summary>
    public const string StandardName = "FensaRo Launcher.exe";

    /// <summary>
    /// Spawns a hidden <c>cmd.exe</c> that waits for the current launcher PID to disappear, copies
    /// <paramref name="newExePath"/> over the exe under its standard name, and launches that new exe.
    /// Returns immediately — caller is expected to call <see cref="Application.Exit"/> right after.
    /// </summary>
    public static void LaunchSwapAndRestart(string oldExePath, string newExePath)
    {
        // oldExePath must include a directory part.
        var exeDir = Path.GetDirectoryName(oldExePath)!;
        var desiredStandardPath = Path.Combine(exeDir, StandardName);

        // The script writes the new content to the standard name. If the running exe has another
        // name, that old file is deleted afterwards and the desktop shortcut is pointed at the new one.
        var oldIsNonStandard = !string.Equals(
            Path.GetFullPath(desiredStandardPath),
            Path.GetFullPath(oldExePath),
            StringComparison.OrdinalIgnoreCase);
        // This fixed shortcut name is only rewritten when the running exe is not at the standard
        // path.
        var desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FensaRo Launcher.lnk");

        // The PID is written into the script. If it is still listed after about 30 one-second
        // checks, the script jumps to giveup, which skips the copy and the restart.
        var pid = Environment.ProcessId;
        var tempDir = Path.GetTempPath();
        // The GUID in the name keeps concurrent updates from overwriting each other's script. The
        // script deletes itself on both the success and giveup paths.
        var scriptPath = Path.Combine(tempDir, $"evlevik-update-{Guid.NewGuid():N}.bat");

        // Script behaviour:
        //   1) wait for our exact PID to exit (tasklist filter, capped at ~30 s)
        //   2) copy new content over <standard>.exe (retry up to ~15 s in case AV is scanning)
        //   3) delete the downloaded new exe
        //   4) if the old name was non-standard, delete the old exe and refresh the desktop
        //      shortcut (the shortcut path still points to the previous name)
        //   5) start the new launcher in its folder
        //   6) self-delete
        var script =
            "@echo off\n" +
            // The file is written as UTF-8; cmd reads the lines after this one in that code page,
            // so paths with non-English characters stay intact.
            "chcp 65001 >nul\n" +
            "setlocal enabledelayedexpansion\n" +
            $"set \"PID={pid}\"\n" +
            $"set \"OLDEXE={oldExePath}\"\n" +
            $"set \"NEWEXE={newExePath}\"\n" +
            $"set \"TARGET={desiredStandardPath}\"\n" +
            $"set \"TARGETDIR={Path.GetDirectoryName(desiredStandardPath)}\"\n" +
            $"set \"LNK={desktopLnk}\"\n" +
            "\n" +
            "set /a tries=0\n" +
            ":waitloop\n" +
            "tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul\n" +
            "if not errorlevel 1 (\n" +
            "    set /a tries+=1\n" +
            "    if !tries! GEQ 30 goto giveup\n" +
            "    timeout /t 1 /nobreak >nul\n" +
            "    goto waitloop\n" +
            ")\n" +
            "\n" +
            "set /a tries=0\n" +
            ":copyloop\n" +
            "copy /y \"%NEWEXE%\" \"%TARGET%\" >nul 2>&1\n" +
            "if errorlevel 1 (\n" +
            "    set /a tries+=1\n" +
            "    if !tries! GEQ 15 goto giveup\n" +
            "    timeout /t 1 /nobreak >nul\n" +
            "    goto copyloop\n" +
            ")\n" +
            "\n" +
            "del \"%NEWEXE%\" >nul 2>&1\n" +
            $"if \"{(oldIsNonStandard ? "1" : "0")}\"==\"1\" (\n" +
            "    del \"%OLDEXE%\" >nul 2>&1\n" +
            "    powershell -NoProfile -WindowStyle Hidden -Command \"$s=(New-Object -ComObject WScript.Shell).CreateShortcut($env:LNK); $s.TargetPath=$env:TARGET; $s.WorkingDirectory=(Split-Path $env:TARGET); $s.Save()\" >nul 2>&1\n" +
            ")\n" +
            "start \"\" /d \"%TARGETDIR%\" \"%TARGET%\"\n" +
            "\n" +
            ":giveup\n" +
            "(goto) 2>nul & del \"%~f0\"";

        File.WriteAllText(scriptPath, script);
        // With UseShellExecute false, CreateNoWindow hides the console; WindowStyle alone would
        // not.
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"" + scriptPath + "\"",
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            UseShellExecute = false,
        };
        // The helper is not awaited. The caller must exit promptly so the PID wait ends; otherwise
        // the script gives up and the old exe stays in place.
        Process.Start(psi);
    }
}
