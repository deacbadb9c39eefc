using System.Reflection;
using System.Runtime.CompilerServices;

// The tests share the launcher's folder, one set of open forms and one X display: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CylaRen.Tests;

internal static class TestEnv
{
    /// <summary>
    /// Runs before any launcher type is touched: the per-user files (accounts, the Defender list)
    /// go to a folder of this run, never the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        // Awaits in the launcher's code resume on the test's own context, as no message loop runs here.
        WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    /// <summary>The repository's top folder.</summary>
    public static readonly string Top = FindTop(AppContext.BaseDirectory);

    private static string FindTop(string dir) => File.Exists(Path.Combine(dir, "stubs", "site", "site.py")) ? dir : FindTop(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    /// <summary>Builds the game stand-in as MSK.exe in <paramref name="folder"/>.</summary>
    public static void BuildGame(string folder)
    {
        using var cc = System.Diagnostics.Process.Start("cc", $"-o \"{folder}/MSK.exe\" \"{Top}/stubs/game/msk.c\"")!;
        cc.WaitForExit();
        Assert.Equal(0, cc.ExitCode);
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fensaro-tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A click as the control itself raises it.</summary>
    public static void Click(Control control) => Call(control, typeof(Control), "OnClick", EventArgs.Empty);

    /// <summary>A private member of the launcher, called as the program itself calls it.</summary>
    public static object? Call(object target, Type type, string method, params object?[] args) =>
        type.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    /// <summary>
    /// Runs <paramref name="act"/> on the launcher's dialog once its modal loop shows it, so a test
    /// can read it and click a button as a person would.
    /// </summary>
    public static void WhenDialogShows(Action<AzDialog> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<AzDialog>().FirstOrDefault(f => f.Visible) is not { } dialog) return;
            timer.Dispose();
            // A failing step closes the dialog, so the test fails on its assertions instead of hanging.
            try { act(dialog); } catch { dialog.Close(); }
        };
        timer.Start();
    }

    public static void ClickButton(Control form, string text) => Click(form.Controls.OfType<AzButton>().First(b => b.Text == text));

    public static void Paint(Control control)
    {
        using var bitmap = new Bitmap(control.Width, control.Height);
        using var g = Graphics.FromImage(bitmap);
        Call(control, typeof(Control), "OnPaint", new PaintEventArgs(g, control.ClientRectangle));
    }

    /// <summary>A left click at (x, y), through the same mouse events a real click raises.</summary>
    public static void ClickAt(Control control, int x, int y)
    {
        Paint(control);
        var e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
        Call(control, typeof(Control), "OnMouseMove", e);
        Call(control, typeof(Control), "OnMouseUp", e);
    }
}
