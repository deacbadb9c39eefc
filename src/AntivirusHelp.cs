/*
 * Finds the installed antivirus products by running PowerShell against the SecurityCenter2 WMI
 * namespace, and caches the list for the rest of the process. Active narrows that list to the
 * products worth advising about. Show builds a message from Active, adding per-product steps from
 * Steps, and displays it in an AzDialog together with copy and open links. Show returns true only
 * when the user picks the retry button. When Defender is involved, that button first calls the
 * caller's exclusion callback.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;

namespace CylaRen;

// Finds the antivirus product(s) on this machine and writes specific instructions, because
// the real fix for a quarantined file lives in THAT product's own UI.
internal static class AntivirusHelp
{
    internal sealed record Product(string Name, bool Enabled);

    /// <summary>
    /// Set on the first Detect call and reused afterwards. A failed or timed-out query is cached
    /// too, as an empty list.
    /// </summary>
    private static List<Product>? _cache;

    // Every registered antivirus, via WMI.
    public static List<Product> Detect()
    {
        if (_cache is not null) return _cache;
        var found = new List<Product>();
        try
        {
            // Each output line has the form "displayName|productState", which the loop below
            // splits on the pipe.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -Command \"Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct | ForEach-Object { $_.displayName + '|' + $_.productState }\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc is not null)
            {
                // Stdout is read asynchronously before waiting, so a full pipe cannot stall the
                // child while WaitForExit blocks.
                var read = proc.StandardOutput.ReadToEndAsync();
                // The process gets 6 seconds to exit and the read then gets 1 more second.
                // Otherwise the process is killed and the list stays empty.
                if (proc.WaitForExit(6000) && read.Wait(1000))
                {
                    foreach (string line in read.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        string[] parts = line.Split('|');
                        // Lines without exactly one pipe, or with an empty name, are skipped.
                        if (parts.Length != 2 || parts[0].Length == 0) continue;
                        // productState bits 12-15: 0x1000 on means on-access protection is running
                        bool enabled = int.TryParse(parts[1], out int state) && ((state >> 12) & 0xF) == 0x1;
                        // Duplicate names keep the first entry, including its Enabled value.
                        if (!found.Exists(x => x.Name == parts[0]))
                            found.Add(new Product(parts[0], enabled));
                    }
                }
                else
                {
                    try { proc.Kill(); } catch { }
                }
            }
        }
        catch
        {
        }
        _cache = found;
        return found;
    }

    /// <summary>
    /// Case-insensitive substring match, so any name containing "Defender" qualifies.
    /// </summary>
    public static bool IsDefender(string name) =>
        name.Contains("Defender", StringComparison.OrdinalIgnoreCase);

    // What we actually recommend: enabled products, skipping Defender when a third-party
    // AV is present.
    public static List<Product> Active()
    {
        // Example: Defender off and Avast on gives [Avast]. Defender alone and on gives
        // [Defender], because the filtered list is empty and the fallback returns active.
        // Everything off gives every product except Defender, or just Defender if nothing else is
        // listed.
        List<Product> all = Detect();
        List<Product> active = all.Where(x => x.Enabled).ToList();
        if (active.Count == 0) active = all; // everything disabled: still give instructions
        List<Product> real = active.Where(x => !IsDefender(x.Name)).ToList();
        return real.Count > 0 ? real : active;
    }

    // Product display names, marking the ones that are turned off.
    public static string[] ReportNames() =>
        Detect().Select(x => x.Name + (x.Enabled ? "" : " (off)")).ToArray();

    private static string Steps(string name)
    {
        // The checks run in order on the lowercased name and the first substring match decides. A
        // name that matches none of them gets the generic steps at the end.
        string n = name.ToLowerInvariant();
        if (n.Contains("defender"))
            return "1. Click \"Add Defender exclusion & retry\" below (Windows asks for admin permission).\n" +
                   "2. If a file was already removed: Windows Security > Virus & threat protection > Protection history > " +
                   "pick the FensaRo file > Actions > Restore.";
        if (n.Contains("avast") || n.Contains("avg"))
            return $"1. Open {name} > Menu > Settings > General > Exceptions > Add exception, and add the game folder.\n" +
                   "2. Menu > Quarantine: select the FensaRo file and click Restore.";
        if (n.Contains("norton"))
            return $"1. Open Norton > Settings > Antivirus > Scans and Risks > Items to Exclude from Scans (and Auto-Protect) > " +
                   $"Configure > Add Folders, and add the game folder.\n2. Security > History > Quarantine: select the FensaRo file > Restore.";
        if (n.Contains("mcafee"))
            return "1. Open McAfee > My Protection > Real-Time Scanning > Excluded files > Add file, and add MSK.exe and setup.exe from the game folder.\n" +
                   "2. My Protection > Quarantined items: select the FensaRo file > Restore.";
        if (n.Contains("kaspersky"))
            return "1. Open Kaspersky > Settings > Security settings > Exclusions and actions on object detection > Manage exclusions > Add, and add the game folder.\n" +
                   "2. More tools > Quarantine: select the FensaRo file > Restore.";
        if (n.Contains("bitdefender"))
            return "1. Open Bitdefender > Protection > Antivirus > Settings > Manage exceptions > Add an exception, and add the game folder.\n" +
                   "2. Protection > Antivirus > Quarantine (Manage): select the FensaRo file > Restore.";
        if (n.Contains("eset"))
            return "1. Open ESET > Setup > Advanced setup > Detections > Exclusions > Performance exclusions > Edit > Add, and add the game folder.\n" +
                   "2. Tools > Quarantine: right-click the FensaRo file > Restore.";
        if (n.Contains("malwarebytes"))
            return "1. Open Malwarebytes > Settings > Allow List > Add > Allow a file or folder, and add the game folder.\n" +
                   "2. Detection History: select the FensaRo file > Restore.";
        if (n.Contains("avira"))
            return "1. Open Avira > Security > Virus Scan / Real-time protection settings > Exceptions, and add the game folder.\n" +
                   "2. Quarantine: select the FensaRo file > Restore.";
        if (n.Contains("trend"))
            return "1. Open Trend Micro > Settings (gear) > Exception Lists > Files/Folders > Add, and add the game folder.\n" +
                   "2. Security Report / Quarantine: restore the FensaRo file.";
        if (n.Contains("webroot"))
            return "1. Open Webroot > PC Security > Block/Allow Files: add MSK.exe and setup.exe as Allow.\n2. PC Security > Quarantine: restore the FensaRo file.";
        return $"1. Open {name} and find its exclusions (also called exceptions or allow list). Add the game folder.\n" +
               "2. Open its quarantine (or history) and restore the FensaRo file.";
    }

    // Shows the explanation. Returns true when the user wants to retry the launch.
    public static bool Show(IWin32Window? owner, string files, string gameRoot, Func<bool> addDefenderExclusion)
    {
        List<Product> products = Active();
        // An empty list also counts as Defender, so the exclusion button and the Windows Security
        // link appear when detection found nothing.
        bool hasDefender = products.Any(x => IsDefender(x.Name)) || products.Count == 0;

        // The explanation goes in a borderless text box.
        var sb = new StringBuilder();
        sb.Append(files).Append(" was removed or blocked by your antivirus right after it was written.\n\n");
        sb.Append("This is a false alarm: antivirus programs often flag game clients and their anticheat, because they ")
          .Append("hook into the game the same way cheats do. FensaRo files are safe.\n\n");
        sb.Append("Game folder:\n").Append(gameRoot).Append("\n\n");
        // With nothing detected, the message gives the Defender steps and then the generic steps
        // for any other product.
        if (products.Count == 0)
        {
            sb.Append("We couldn't see which antivirus you use.\n\n").Append(Steps("Windows Defender")).Append("\n\n");
            sb.Append("Another antivirus? ").Append(Steps("your antivirus"));
        }
        else
        {
            foreach (Product p in products)
                sb.Append("Detected: ").Append(p.Name).Append(p.Enabled ? "" : " (turned off)").Append('\n')
                  .Append(Steps(p.Name)).Append("\n\n");
        }
        sb.Append("\nThen click Retry. The launcher only downloads what's missing.");

        // Fixed size: longer text scrolls.
        using var form = new AzDialog("Blocked by antivirus", Theme.GShield, Theme.Amber, width: 560);
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Bg3,
            ForeColor = Theme.Text2,
            Font = Theme.Px(12.5f),
            Text = sb.ToString().Replace("\n", "\r\n"),
            Bounds = new Rectangle(30, 74, 500, 280),
            TabStop = false
        };
        // Paints a rounded panel, 10px wider and 8px taller on each side than the text box, behind
        // it on the form.
        form.Paint += (_, e) =>
        {
            using GraphicsPath path = UiPaint.RoundedRect(Rectangle.Inflate(box.Bounds, 10, 8), 10);
            using var fill = new SolidBrush(Theme.Bg3);
            e.Graphics.FillPath(fill, path);
        };
        form.Controls.Add(box);

        int y = box.Bottom + 18;
        bool retry = false;
        // The first button's label depends on hasDefender, and its click handler below branches on
        // the same flag.
        AzButton[] buttons = form.AddButtons(y, [hasDefender ? "Add exclusion & retry" : "Retry", "Close"]);
        buttons[0].Click += (_, _) =>
        {
            // When the exclusion callback returns false, the dialog stays open and retry stays
            // false.
            if (hasDefender && !addDefenderExclusion()) return;
            retry = true;
            form.Close();
        };
        buttons[1].Click += (_, _) => form.Close();

        // x is the left edge of the next link. Links sit on the button row, 9px below the top of
        // the buttons.
        int x = AzDialog.Pad;
        void Link(string label, Action act)
        {
            var link = new TextLink { Text = label, Font = Theme.Px(12.5f), ForeColor = Theme.Sky,
                                      Location = new Point(x, buttons[0].Top + 9) };
            link.Click += (_, _) => act();
            form.Controls.Add(link);
            // Each link moves x on by its preferred width plus a 14px gap.
            x += link.PreferredWidth + 14;
        }
        // Clipboard and shell failures are swallowed, so a link click never throws out of the
        // dialog.
        Link("Copy path", () => { try { Clipboard.SetText(gameRoot); } catch { } });
        Link("Open folder", () => { try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + gameRoot + "\"") { UseShellExecute = true }); } catch { } });
        if (hasDefender)
            Link("Windows Security", () => { try { Process.Start(new ProcessStartInfo("windowsdefender://threat") { UseShellExecute = true }); } catch { } });

        form.ShowFor(owner);
        // Only the first button's handler sets retry to true. Closing by any other route returns
        // false.
        return retry;
    }
}
