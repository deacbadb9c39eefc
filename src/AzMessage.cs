/*
 * Builds a message box on top of AzDialog: the kind selects the header glyph and accent colour,
 * the text goes in one wrapped label, and every button records its index in Choice before closing.
 * Show builds, runs and disposes the dialog and returns Choice; Ask reduces that to whether the
 * first button was picked.
 */
namespace CylaRen;

internal sealed class AzMessage : AzDialog
{
    /// <summary>
    /// Stays -1 when the dialog is closed with Esc or the close glyph, since only the buttons set
    /// it.
    /// </summary>
    public int Choice { get; private set; } = -1;    // index of clicked button

    private AzMessage(string title, string text, AzKind kind, string[] buttons)
        : base(title, Glyph(kind), Accent(kind), 440)
    {
        int y = HeaderH + 2;
        AddText(text, ref y, Theme.Text, 13.5f, 6);
        var btns = AddButtons(y, buttons.Length == 0 ? new[] { "OK" } : buttons);
        for (int i = 0; i < btns.Length; i++)
        {
            // Copies the loop index so each click handler keeps its own button number.
            int idx = i;
            btns[i].Click += (_, _) => { Choice = idx; DialogResult = DialogResult.OK; Close(); };
        }
    }

    public static string Glyph(AzKind k) => k switch
    {
        AzKind.Warning => Theme.GWarn,
        AzKind.Error => Theme.GError,
        AzKind.Success => Theme.GCheck,
        _ => Theme.GInfo,
    };

    /// <summary>
    /// Info, Question and any other value fall to the default arm and use the sky accent and info
    /// glyph.
    /// </summary>
    public static Color Accent(AzKind k) => k switch
    {
        AzKind.Warning => Theme.Amber,
        AzKind.Error => Theme.Red,
        AzKind.Success => Theme.Green,
        _ => Theme.Sky,
    };

    /// <summary>
    /// In-launcher modal. Returns the 0-based index of the chosen button (-1 if none).
    /// </summary>
    public static int Show(IWin32Window? owner, string title, string text, AzKind kind,
                           params string[] buttons)
    {
        using var dlg = new AzMessage(title, text, kind, buttons);
        dlg.ShowFor(owner);
        return dlg.Choice;
    }

    /// <summary>Yes/No style confirm. Returns true when the first button was chosen.</summary>
    public static bool Ask(IWin32Window? owner, string title, string text, string yes, string no,
                           AzKind kind = AzKind.Question) =>
        Show(owner, title, text, kind, yes, no) == 0;
}

internal enum AzKind { Info, Question, Warning, Error, Success }
