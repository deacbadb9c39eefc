/*
 * Works out, after the game closes right after starting, which likely causes apply, and shows them
 * in a dialog. Diagnose runs five independent checks into one list of findings: the crashing
 * module from a Windows crash record, DLLs missing from the import graph, the folder path, a write
 * test, and compatibility-mode registry flags. Show turns those findings into numbered text, a
 * copyable report and a row of download links. It returns whether the user chose to try again.
 * Findings keep the order the checks ran in, and the link row depends on that order.
 */
using System.Text;

namespace CylaRen;

/// <summary>When the game closes right after starting, look at the PC and explain what is wrong - in plain English, with the fix and the Discord button.
/// Reads the PE import table directly (no extra NuGet), walks the DLLs the game imports, and blames the crashing module (nvd3dum.dll = graphics driver, rtsshooks.dll = MSI Afterburner, ...). Apart from a short write test in the game folder, nothing is downloaded or changed.</summary>
internal static class CrashHelp
{
    /// <summary>
    /// Key is a short fixed tag such as "gpu" or "directx" that identifies the cause in reports and
    /// lookups. LinkText and Url are set only when a download helps, and Show builds at most one
    /// link per distinct Url.
    /// </summary>
    internal sealed record Finding(string Key, string Title, string Fix, string LinkText = null, string Url = null);

    /// <summary>
    /// Used both by the DirectX finding and by Show's fallback link when nothing was found but the
    /// game keeps closing.
    /// </summary>
    const string DirectXUrl = "https://www.microsoft.com/en-us/download/details.aspx?id=8109";
    const string VcRedistUrl = "https://aka.ms/vs/17/release/vc_redist.x86.exe";

    /// <summary>Crashing DLL name fragment -&gt; culprit group.</summary>
    static readonly (string Frag, string Who)[] Blame = {
        ("nvd3dum","gpu"), ("nvwgf","gpu"), ("nvldumd","gpu"), ("atidxx","gpu"), ("aticfx","gpu"),
        ("amdxx","gpu"), ("atiumd","gpu"), ("igdumd","gpu"), ("igd9","gpu"), ("igdusc","gpu"),
        ("d3d9","gpu"), ("d3d8","gpu"),
        ("rtsshooks","overlay"), ("gameoverlayrenderer","overlay"), ("discordhook","overlay"),
        ("graphics-hook","overlay"), ("nvspcap","overlay"), ("overwolf","overlay"), ("medal","overlay"),
        ("action_x86","overlay"),
        ("ijl15","game"), ("azureoverlay","game"), ("client.dll","game"), ("widget","game"),
        ("fensaro_","game"),
    };

    /// <summary>
    /// Each check has its own try so a failing registry, file or parse step costs only that check's
    /// findings. The crash object is read by reflection, so the anonymous object from
    /// CrashInfo.Find or null both work.
    /// </summary>
    public static List<Finding> Diagnose(string gameRoot, string gameExe, object crash)
    {
        var f = new List<Finding>();
        try { CheckBlamedModule(crash, f); } catch { }
        try { CheckMissingDlls(gameRoot, gameExe, f); } catch { }
        try { CheckPath(gameRoot, f); } catch { }
        try { CheckWritable(gameRoot, f); } catch { }
        try { CheckCompat(Path.Combine(gameRoot, gameExe), f); } catch { }
        return f;
    }

    static void CheckBlamedModule(object crash, List<Finding> list)
    {
        // A hang record or a null crash has no module property, so nothing is blamed in those
        // cases.
        var mod = crash?.GetType().GetProperty("module")?.GetValue(crash) as string;
        if (string.IsNullOrEmpty(mod)) return;
        var m = mod.ToLowerInvariant();
        // The first fragment in Blame order that the lowercased module contains decides the group.
        // For example "nvd3dumx.dll" contains "nvd3dum" and gives a "gpu" finding. Anything not in
        // the table is not blamed.
        foreach (var (frag, who) in Blame)
            if (m.Contains(frag))
            {
                if (who == "gpu") list.Add(new("gpu", $"Your graphics driver crashed ({mod})",
                    "Update your graphics driver from NVIDIA, AMD or Intel (not through Windows Update), then restart your PC. " +
                    "Laptop with two graphics chips? Try both: right-click the launcher > Run with graphics processor.",
                    "Driver help", "https://www.nvidia.com/Download/index.aspx"));
                else if (who == "overlay") list.Add(new("overlay", $"An overlay program crashed the game ({mod})",
                    "Turn off overlays for FensaRo: MSI Afterburner / RivaTuner, Steam, Discord, OBS game capture, NVIDIA / AMD overlay, Overwolf or Medal. " +
                    "Close them fully, then try again."));
                else list.Add(new("gamefile", $"A game file crashed ({mod})",
                    "This file may be damaged or blocked. Click Game settings > Verify files, then try again."));
                // Stopping at the first match keeps this check to at most one finding.
                return;
            }
    }

    static void CheckMissingDlls(string gameRoot, string gameExe, List<Finding> list)
    {
        // On 64-bit Windows, SystemX86 is the folder that holds 32-bit system DLLs. That matches
        // the x86 runtime the findings below tell the user to install.
        var sysDir = Environment.Is64BitOperatingSystem ? Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) : Environment.SystemDirectory;
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Case-insensitive and sorted, so the same DLL imported by several files is reported once,
        // and names appear alphabetically in the message.
        var missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        // Holds full paths already scanned. It stops import cycles from looping, and its size caps
        // the walk at 200 files.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        queue.Enqueue(Path.Combine(gameRoot, gameExe));

        // BFS over the import graph: the EXE's DLLs, and the DLLs they import in turn.
        while (queue.Count > 0 && seen.Count < 200)
        {
            var file = queue.Dequeue();
            // The same DLL can be queued by several importers, so repeats are dropped here rather
            // than on enqueue.
            if (!seen.Add(file)) continue;
            foreach (var imp in Imports(file))
            {
                var lower = imp.ToLowerInvariant();
                // Names starting with api-ms- or ext-ms- are API-set names that do not exist as
                // files, so Resolve would wrongly report them missing.
                if (lower.StartsWith("api-ms-") || lower.StartsWith("ext-ms-") || lower.EndsWith(".aes")) continue;
                // Resolve checks the game folder first, so a game-local copy wins over a system
                // one.
                var found = Resolve(imp, gameRoot, sysDir, winDir);
                if (found == null) missing.Add(imp);
                else if (string.Equals(Path.GetDirectoryName(found)?.TrimEnd('\\'), gameRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    queue.Enqueue(found); // the game's own DLLs get scanned too; system ones are assumed fine
            }
        }

        // The game also loads core DLLs on its own with LoadLibrary instead of importing them -so a missing one never crashes the loader but still closes the game before the window appears
        foreach (var core in new[] { "Gr2D_DX9.dll", "d3dx9_31.dll", "Sound_DX8.dll", "ResMan.dll", "PCOM.dll", "NameSpace.dll", "Shape2D.dll", "Canvas.dll", "ZLZ.dll" })
        {
            // Looked up as Windows would load it: d3dx9_31.dll comes with the DirectX runtime and
            // lives in the system folder, not the game folder.
            var path = Resolve(core, gameRoot, sysDir, winDir);
            // Core DLLs get only one level of import checking. seen.Add skips a DLL the import
            // walk above already scanned.
            if (path == null) missing.Add(core);
            else if (seen.Add(path))
                foreach (var imp in Imports(path))
                    if (!imp.StartsWith("api-ms-", StringComparison.OrdinalIgnoreCase) && Resolve(imp, gameRoot, sysDir, winDir) == null) missing.Add(imp);
        }
        // With nothing missing, this check adds no finding at all.
        if (missing.Count == 0) return;

        // Every finding from this check lists all missing names, not just the ones that triggered
        // it.
        var missingNames = string.Join(", ", missing);
        // This is a prefix test on the DLL name. "d3dx9_31.dll" starts with "d3d" and triggers the
        // DirectX finding, and "MSVCP140.dll" starts with "msvc" and triggers the Visual C++
        // finding. Both can be added together.
        bool any(string[] parts) => missing.Any(x => parts.Any(p => x.StartsWith(p, StringComparison.OrdinalIgnoreCase)));
        if (any(new[] { "d3d", "dinput", "dsound", "d3dx" }))
            list.Add(new("directx", $"DirectX files are missing: {missingNames}",
                "Install the DirectX End-User Runtime (the June 2010 package, safe on Windows 10/11), restart your PC, then try again.",
                "Download DirectX", DirectXUrl));
        if (any(new[] { "msvc", "vcruntime", "mfc" }))
            list.Add(new("vcredist", $"Visual C++ files are missing: {missingNames}",
                "Install the Microsoft Visual C++ Redistributable (x86 - the 32-bit one, even on 64-bit Windows), then try again.",
                "Download Visual C++ (x86)", VcRedistUrl));
        // The generic missing-files finding appears only when neither runtime category matched.
        if (!list.Any(f => f.Key is "directx" or "vcredist"))
            list.Add(new("dll", $"Files are missing: {missingNames}",
                "Your antivirus may have removed them. Click Game settings > Verify files, then try again."));
    }

    /// <summary>PE import table, read by hand: DLL names of the file's imports. Empty if the file can't be read.</summary>
    internal static List<string> Imports(string file)
    {
        var result = new List<string>();
        try
        {
            // The whole file is loaded. Any read past the end throws, and the catch below then
            // returns whatever names were collected so far.
            var b = File.ReadAllBytes(file);
            // Offset 0x3C of the DOS header holds the file offset of the PE signature.
            var pe = BitConverter.ToInt32(b, 0x3C);                 // offset of the "PE\0\0" signature
            if (BitConverter.ToUInt32(b, pe) != 0x00004550) return result;
            // The COFF header follows the 4-byte signature. NumberOfSections is at its offset 2
            // and SizeOfOptionalHeader at offset 16.
            int nsec = BitConverter.ToUInt16(b, pe + 6);
            int opt = BitConverter.ToUInt16(b, pe + 20);
            var optStart = pe + 24;
            // Magic 0x20B marks a PE32+ (64-bit) optional header. Its data directories begin at
            // 112 instead of 96, and each entry is 8 bytes.
            var pe64 = BitConverter.ToUInt16(b, optStart) == 0x20B;
            var dataDirs = optStart + (pe64 ? 112 : 96);
            // data directory 1 = import table
            var importRva = BitConverter.ToUInt32(b, dataDirs + 8);
            // An RVA of zero means the file imports nothing.
            if (importRva == 0) return result;
            // Section headers follow the optional header, whose size comes from the COFF header.
            var secs = optStart + opt;                              // section header table
            // Converts an RVA to a file offset through the section covering it, or returns -1 if
            // no section does.
            int Off(uint rva)
            {
                for (var i = 0; i < nsec; i++)
                {
                    // Each section header is 40 bytes, with VirtualSize at 8, VirtualAddress at
                    // 12, SizeOfRawData at 16 and PointerToRawData at 20.
                    var s = secs + i * 40;
                    var va = BitConverter.ToUInt32(b, s + 12);
                    var vsz = BitConverter.ToUInt32(b, s + 8);
                    var raw = BitConverter.ToUInt32(b, s + 20);
                    var rawSz = BitConverter.ToUInt32(b, s + 16);
                    // For example, RVA 0x2010 in a section with VirtualAddress 0x2000 and raw data
                    // at 0x400 maps to file offset 0x410.
                    if (rva >= va && rva < va + Math.Max(vsz, rawSz)) return (int)(rva - va + raw);
                }
                return -1;
            }
            var count = 0;
            // Import descriptors are 20 bytes each. The walk stops at a zero Name field, at the
            // end of the file, or after 256 entries.
            for (var off = Off(importRva); off > 0 && off + 20 <= b.Length && count < 256; off += 20, count++)
            {
                // The Name field at offset 12 is the RVA of the imported DLL's NUL-terminated
                // name.
                var nameRva = BitConverter.ToUInt32(b, off + 12);
                if (nameRva == 0) break;
                var n = Off(nameRva);
                // A descriptor whose name can't be mapped is skipped rather than ending the walk.
                if (n < 0) continue;
                // The name runs to the first NUL byte, capped at 260 bytes.
                var e = n; while (e < b.Length && b[e] != 0 && e - n < 260) e++;
                result.Add(Encoding.ASCII.GetString(b, n, e - n));
            }
        }
        catch { }
        return result;
    }

    /// <summary>Where Windows would look for a DLL while loading the game: the game folder and the system folders. Null = not found (the game would crash).</summary>
    static string Resolve(string dll, string gameRoot, string sysDir, string winDir)
    {
        // The search order is game folder, then 32-bit system folder, then Windows folder. The
        // first existing file's full path is returned.
        foreach (var dir in new[] { gameRoot, sysDir, winDir })
        {
            var p = Path.Combine(dir, dll);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    static void CheckPath(string gameRoot, List<Finding> list)
    {
        var why = new List<string>();
        // Any character above 126 falls outside printable ASCII, so a folder name with "é" counts.
        if (gameRoot.Any(c => c > 126)) why.Add("it has special (non-English) characters");
        if (gameRoot.Contains("OneDrive", StringComparison.OrdinalIgnoreCase)) why.Add("it is inside OneDrive");
        if (gameRoot.Length > 120) why.Add("the path is very long");
        // All reasons found are joined into a single finding.
        if (why.Count > 0)
            list.Add(new("path", $"The game folder location can break the game ({string.Join(", ", why)})",
                $"Move the whole game folder to a plain place like C:\\FensaRo (with the launcher closed), then start the launcher from there.\nNow: {gameRoot}"));
    }

    static void CheckWritable(string gameRoot, List<Finding> list)
    {
        // Adding the process ID keeps two launchers from racing on the same probe file.
        var probe = Path.Combine(gameRoot, ".writetest-" + Environment.ProcessId);
        // A failure in either the write or the delete produces the finding.
        try { File.WriteAllText(probe, "x"); File.Delete(probe); }
        catch { list.Add(new("write", "The game can't write to its own folder", "Windows or your antivirus (Controlled folder access) blocks the game folder. Move the folder to C:\\FensaRo, or allow the launcher and MSK.exe under Windows Security > Ransomware protection.")); }
    }

    static void CheckCompat(string exePath, List<Finding> list)
    {
        // The value name is the full EXE path, checked under the current user first and then the
        // machine. The first non-blank value adds the finding and ends the check.
        foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        using (var key = root.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
            if (key?.GetValue(exePath) is string flags && flags.Trim().Length > 0)
            {
                list.Add(new("compat", $"Compatibility mode is turned on for MSK.exe ({flags.Trim()})",
                    "Right-click MSK.exe in the game folder > Properties > Compatibility, untick everything, then try again."));
                return;
            }
    }

    /// <summary>Key and title of each finding, for a report.</summary>
    public static object ReportData(List<Finding> f) => f.Select(x => $"{x.Key}: {x.Title}").ToArray();

    /// <summary>
    /// Returns true only if "Try again" was clicked. Closing the dialog any other way leaves it
    /// false.
    /// </summary>
    public static bool Show(IWin32Window owner, List<Finding> findings, object crash, int closesInARow, string discordUrl, Action<string> openUrl)
    {
        var lines = new StringBuilder();
        // There are three texts: the numbered findings; a first-start note when nothing was found
        // and closesInARow is at most 1; or a fixed checklist when nothing was found but the game
        // keeps closing.
        if (findings.Count > 0)
        {
            lines.Append("The game closed right after starting. We checked your PC and found ").Append(findings.Count == 1 ? "this:" : "these problems:").Append("\n\n");
            var n = 1;
            // Line breaks in a fix are indented so multi-line fixes, like the path finding's
            // "Now:" line, stay under their number.
            foreach (var f in findings) lines.Append(n++).Append(". ").Append(f.Title).Append("\n   Fix: ").Append(f.Fix.Replace("\n", "\n   ")).Append("\n\n");
        }
        else if (closesInARow <= 1)
            lines.Append("The game closed right after starting.\n\nThis sometimes happens on the first start (Windows or your antivirus " +
                         "checks the game files). Click Try again - it usually works the second time.\n\n");
        else
            lines.Append("The game keeps closing right after starting. We found no missing files on your PC, so try these in order:\n\n")
                 .Append("1. Install the DirectX End-User Runtime (June 2010) and restart your PC.\n")
                 .Append("2. Update your graphics driver from NVIDIA, AMD or Intel.\n")
                 .Append("3. Close overlays: MSI Afterburner / RivaTuner, Steam, Discord, OBS, Overwolf, Medal.\n")
                 .Append("4. Right-click the launcher > Run as administrator.\n")
                 .Append("5. Move the game folder to C:\\FensaRo.\n\n");
        lines.Append("Still closing? Click Copy details and send it to us in Discord.");

        // For the copy / report button
        var details = new StringBuilder("FensaRo crash details\n");
        details.Append("Windows ").Append(Environment.OSVersion.Version).Append(", closes in a row: ").Append(closesInARow).Append('\n');
        // Dumps every property of the crash object, for example kind, module, code and address for
        // a crash record.
        if (crash != null) foreach (var pr in crash.GetType().GetProperties()) details.Append(pr.Name).Append(": ").Append(pr.GetValue(crash)).Append('\n');
        foreach (var f in findings) details.Append("- ").Append(f.Key).Append(": ").Append(f.Title).Append('\n');

        // Disposed in the finally block whether the dialog closes normally or throws.
        var form = new AzDialog("Game closed", Theme.GWarn, Theme.Amber, 580);
        try
        {
            // Scrollable text so a long list still fits the screen on small/high-DPI monitors
            var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                                    BackColor = Theme.Bg3, ForeColor = Theme.Text2, Font = Theme.Px(12.5f),
                                    Text = lines.ToString().Replace("\n", "\r\n"),
                                    Bounds = new Rectangle(30, 74, 520, 280), TabStop = false };
            form.Paint += (_, e) =>
            {
                // Draws a rounded panel 10 by 8 pixels larger than the text box around it.
                using var glass = UiPaint.RoundedRect(Rectangle.Inflate(box.Bounds, 10, 8), 10);
                using var bg = new SolidBrush(Theme.Bg3);          // matches the TextBox's own flat colour so its border doesn't stand out
                e.Graphics.FillPath(bg, glass);
            };
            form.Controls.Add(box);
            // Set by the "Try again" handler and read after ShowFor returns.
            var retry = false;
            var btns = form.AddButtons(box.Bottom + 18, new[] { "Try again", "Close" });
            btns[0].Click += (_, _) => { retry = true; form.Close(); };
            btns[1].Click += (_, _) => form.Close();

            // Link row next to the buttons: the right download link for whatever was found, plus copy/Discord
            var x = AzDialog.Pad;
            void Link(string label, Action act)
            {
                var l = new TextLink { Text = label, Font = Theme.Px(12.5f), ForeColor = Theme.Sky, Location = new Point(x, btns[0].Top + 9) };
                l.Click += (_, _) => act();
                form.Controls.Add(l); x += l.PreferredWidth + 14;
            }
            // One link per distinct URL, at most two
            foreach (var f in findings.Where(f => f.Url != null).GroupBy(f => f.Url).Select(g => g.First()).Take(2))
                Link(f.LinkText ?? "Download", () => openUrl(f.Url));
            // The fallback checklist starts with DirectX, so it gets that download link.
            if (findings.Count == 0 && closesInARow > 1)
                Link("Download DirectX", () => openUrl(DirectXUrl));
            // A clipboard failure is ignored so the dialog stays usable.
            Link("Copy details", () => { try { Clipboard.SetText(details.ToString()); } catch { } });
            Link("Discord", () => openUrl(discordUrl));

            form.ShowFor(owner);
            return retry;
        }
        finally { form.Dispose(); }
    }
}
