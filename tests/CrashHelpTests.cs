/*
 * Exercises CrashHelp.Diagnose and CrashHelp.Show against game folders built on disk.
 * GameWithImports writes empty core files and a minimal PE32 MSK.exe whose import table lists the
 * given names, so each test controls the imports that Diagnose reads. The dialog test answers
 * CrashHelp's dialog through TestEnv.WhenDialogShows before it calls Show.
 */
using System.Text;

namespace CylaRen.Tests;

public class CrashHelpTests
{
    private static readonly string[] CoreFiles = ["Gr2D_DX9.dll", "d3dx9_31.dll", "Sound_DX8.dll", "ResMan.dll", "PCOM.dll", "NameSpace.dll", "Shape2D.dll", "Canvas.dll", "ZLZ.dll"];

    /// <summary>A game folder whose MSK.exe is a small PE32 file importing <paramref name="imports"/>.</summary>
    private static string GameWithImports(params string[] imports)
    {
        var root = TestEnv.NewFolder();
        // The core files only need to exist here; their content stays empty.
        foreach (var core in CoreFiles) File.WriteAllText(Path.Combine(root, core), "");
        var b = new byte[0x400];
        void U16(int at, int v) => BitConverter.GetBytes((ushort)v).CopyTo(b, at);
        void U32(int at, uint v) => BitConverter.GetBytes(v).CopyTo(b, at);
        // The PE header sits at 0x40. The optional header starts 24 bytes after it, past the
        // signature and file header. The single section header follows the 0xE0-byte optional
        // header, at 0x138.
        const int pe = 0x40, opt = pe + 24, section = opt + 0xE0;
        // Offset 0x3C holds the file offset of the PE header, as the PE format requires.
        U32(0x3C, pe);
        U32(pe, 0x00004550);
        U16(pe + 6, 1);                // one section
        U16(pe + 20, 0xE0);            // size of the PE32 optional header
        U16(opt, 0x10B);
        // Data directories start 96 bytes into a PE32 optional header; entry 1, 8 bytes further
        // in, is the import table.
        U32(opt + 96 + 8, 0x1000);     // import table RVA
        U32(section + 8, 0x200);       // virtual size
        U32(section + 12, 0x1000);     // virtual address
        U32(section + 16, 0x200);      // raw size
        // The section maps RVA 0x1000 to file offset 0x200, so RVA r sits at file offset r -
        // 0x1000 + 0x200. The import descriptors therefore start at file offset 0x200.
        U32(section + 20, 0x200);      // raw offset
        // Each import gets a 20-byte descriptor whose name RVA is at offset 12, with the name at
        // RVA 0x1100 + 0x20 per index. For two imports the names land at file offsets 0x300 and
        // 0x320, and the zeroed descriptor after the last one ends the list.
        for (int i = 0, name = 0x1100; i < imports.Length; i++, name += 0x20)
        {
            U32(0x200 + i * 20 + 12, (uint)name);
            Encoding.ASCII.GetBytes(imports[i]).CopyTo(b, name - 0x1000 + 0x200);
        }
        File.WriteAllBytes(Path.Combine(root, "MSK.exe"), b);
        return root;
    }

    [Fact]
    public void MissingImportsAreNamedAsDirectXVisualCOrOtherFiles()
    {
        // Each call is expected to give one finding. Its key tells the kind of file, and in the
        // first call the second import isn't named.
        var directx = CrashHelp.Diagnose(GameWithImports("d3d9.dll", "api-ms-win-crt-runtime-l1-1-0.dll"), "MSK.exe", null!);
        var vc = CrashHelp.Diagnose(GameWithImports("MSVCP140.dll"), "MSK.exe", null!);
        var other = CrashHelp.Diagnose(GameWithImports("foo.dll", "bar.dll"), "MSK.exe", null!);

        Assert.Equal([("directx", "DirectX files are missing: d3d9.dll")], directx.Select(f => (f.Key, f.Title)));
        Assert.Equal([("vcredist", "Visual C++ files are missing: MSVCP140.dll")], vc.Select(f => (f.Key, f.Title)));
        // Other names are listed in alphabetical order, so foo.dll, bar.dll comes out as bar.dll,
        // foo.dll.
        Assert.Equal([("dll", "Files are missing: bar.dll, foo.dll")], other.Select(f => (f.Key, f.Title)));
    }

    [Fact]
    public void TheCrashingModuleIsBlamedByTheFirstMatchingFragment()
    {
        var root = GameWithImports();
        // Blame passes an anonymous crash object holding only kind and module. It returns the key
        // of the one finding, or null when there is none.
        string? Blame(string module) => CrashHelp.Diagnose(root, "MSK.exe", new { kind = "crash", module }).SingleOrDefault()?.Key;

        Assert.Equal("gpu", Blame("nvd3dumx.dll"));
        Assert.Equal("overlay", Blame("RTSSHooks.dll"));
        Assert.Equal("gamefile", Blame("FensaRo_Net.dll"));
        // A module that matches no fragment gives no finding, and a hang with no module gives none
        // at all.
        Assert.Null(Blame("KERNELBASE.dll"));
        Assert.Empty(CrashHelp.Diagnose(root, "MSK.exe", new { kind = "hang" }));
    }

    [Fact]
    public void AnOddOrUnwritableFolderIsReported()
    {
        // The path adds OneDrive, a folder name with é and a 120-character segment under a folder
        // that nothing creates, so the core files are absent there too.
        var odd = Path.Combine(GameWithImports(), "OneDrive", "Jeux é", new string('x', 120));
        var findings = CrashHelp.Diagnose(odd, "MSK.exe", null!);

        // The directx finding from those absent files is filtered out. The path finding comes
        // before the write finding, and its title lists the three reasons in this order.
        Assert.Equal(["path", "write"], findings.Where(f => f.Key != "directx").Select(f => f.Key));
        Assert.Contains("it has special (non-English) characters, it is inside OneDrive, the path is very long", findings.Single(f => f.Key == "path").Title);
    }

    [Fact]
    public void TheDialogExplainsFindingsAFirstCloseAndRepeatedCloses()
    {
        // Text shows the dialog for the given findings and close count and clicks button. It
        // returns the text box and link texts joined by a bar, and passes Show's result out
        // through retry.
        string Text(List<CrashHelp.Finding> findings, int closes, string button, out bool retry)
        {
            string text = "";
            TestEnv.WhenDialogShows(d =>
            {
                text = d.Controls.OfType<TextBox>().Single().Text + "|" + string.Join(",", d.Controls.OfType<TextLink>().Select(l => l.Text));
                TestEnv.ClickButton(d, button);
            });
            retry = CrashHelp.Show(null!, findings, null!, closes, "https://discord.example", _ => { });
            return text;
        }

        // A finding's fix is printed under its numbered title, and its own link comes before Copy
        // details and Discord.
        var found = Text([new("directx", "DirectX files are missing: d3d9.dll", "Install it.", "Download DirectX", "https://dx.example")], 1, "Try again", out var retry);
        Assert.True(retry);
        Assert.Contains("found this:\r\n\r\n1. DirectX files are missing: d3d9.dll\r\n   Fix: Install it.", found);
        Assert.EndsWith("|Download DirectX,Copy details,Discord", found);

        // With no findings on the first close, the dialog gives a hint and no DirectX link.
        var first = Text([], 1, "Close", out retry);
        Assert.False(retry);
        Assert.Contains("it usually works the second time", first);
        Assert.EndsWith("|Copy details,Discord", first);

        // From the second close on, it speaks of the repeated closing and adds Download DirectX.
        var again = Text([], 2, "Close", out _);
        Assert.Contains("The game keeps closing right after starting.", again);
        Assert.EndsWith("|Download DirectX,Copy details,Discord", again);
    }
}
