/*
 * Builds a borderless, rounded, dark modal dialog whose header (glyph tile and title) is painted
 * in OnPaint and whose body is stacked top to bottom by subclasses in their constructors. AddText,
 * AddCaption and AddRow share a running y offset passed by ref, and AddRow records divider
 * positions that OnPaintBackground draws. AddButtons must come last: it lays the buttons out right
 * to left below that offset and then sets the dialog's height, which triggers Resize to reshape
 * the rounded region. Esc, the close glyph and dragging the header are wired once in the
 * constructor.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace CylaRen;

/// <summary>
/// Borderless dark modal dialog: glyph frame + title header, content below, pill close
/// button, Esc closes — matching the launcher chrome.
/// Add content in the ctor (AddText/AddRow/AddButtons); AddButtons sizes the dialog's
/// height to fit the content (width fixed). Shown via ShowDialog(owner) so the
/// launcher stays visible behind it.
/// </summary>
internal class AzDialog : Form
{
    public const int Pad = 20, HeaderH = 66;

    private readonly string _glyph, _title;
    private readonly Color _accent;
    private readonly NavLink _close;
    /// <summary>
    /// Bottom y of each AddRow row, read by OnPaintBackground to draw a separator line just above
    /// it.
    /// </summary>
    private readonly List<int> _dividers = new();

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    public AzDialog(string title, string glyph, Color accent, int width = 420)
    {
        _title = title; _glyph = glyph; _accent = accent;
        Text = "FensaRo - " + title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Bg2;
        ForeColor = Theme.Text;
        Font = Theme.Px(13);
        KeyPreview = true;
        DoubleBuffered = true;
        // The height is provisional; AddButtons replaces it once the content height is known.
        ClientSize = new Size(width, 200);

        _close = new NavLink { Glyph = Theme.GClose, IconOnly = true, Size = new Size(28, 28) };
        // With the default width of 420 the close button sits at x 378, right of the area the
        // title is painted into.
        _close.Location = new Point(width - _close.Width - 14, 18);
        _close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        Controls.Add(_close);

        MouseDown += (_, e) =>
        {
            // Only presses inside the header band (y below HeaderH) are passed on through
            // ReleaseCapture and SendMessage; presses lower down are ignored here.
            if (e.Button == MouseButtons.Left && e.Y < HeaderH)
            { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
        };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        // Runs again when AddButtons changes the height, so the close button stays right-aligned
        // and the rounded Region matches the new size.
        Resize += (_, _) =>
        {
            _close.Left = ClientSize.Width - _close.Width - 14;
            using var p = UiPaint.RoundedRect(new Rectangle(0, 0, Width, Height), 14);
            Region = new Region(p);
        };
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // standalone dialog: float above the launcher; as an owned ShowDialog it
        // can't go TopMost (Windows forbids always-on-top owned windows)
        if (Owner == null) { TopMost = true; Activate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        Theme.Smooth(g);
        // The outline is drawn one pixel in from the right and bottom edges so those lines stay
        // inside the client area.
        using (Pen line = new(Theme.Border2))
        using (GraphicsPath border = UiPaint.RoundedRect(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1), 14))
            g.DrawPath(line, border);

        // header: glyph frame + title
        Rectangle gl = new(Pad, 18, 34, 34);
        using (GraphicsPath gp = UiPaint.RoundedRect(gl, 9))
        using (var fill = new SolidBrush(Color.FromArgb(36, _accent)))
            g.FillPath(fill, gp);
        using (Font gf = Theme.Icon(17))
            TextRenderer.DrawText(g, _glyph, gf, gl, _accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // The title spans from 12 past the glyph tile to 60 short of the right edge; at width 420
        // that is x 66, 306 wide, ending at 372, before the close button, with an ellipsis if it
        // is too long.
        using (Font tf = Theme.Heading(17))
            TextRenderer.DrawText(g, _title, tf, new Rectangle(gl.Right + 12, 18, ClientSize.Width - gl.Right - 60, 34),
                Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    protected internal Label AddText(string text, ref int y, Color? color = null, float size = 13, int gap = 10)
    {
        int w = ClientSize.Width - Pad * 2;
        // A zero height in MaximumSize caps only the width, so long text wraps at the padded width
        // (380 at width 420) and the label grows taller.
        var l = new Label
        {
            Text = text, ForeColor = color ?? Theme.Text2, Font = Theme.Px(size),
            BackColor = Color.Transparent, AutoSize = true, MaximumSize = new Size(w, 0), Location = new Point(Pad, y),
        };
        l.UseMnemonic = false; // render '&' literally
        Controls.Add(l);
        // Advances the caller's y past the wrapped label plus the gap, so the next Add call starts
        // below it.
        y += l.PreferredHeight + gap;
        return l;
    }

    protected internal Label AddCaption(string text, ref int y) =>
        AddText(text, ref y, Theme.Text2, 12f, 4);

    protected internal Rectangle AddRow(string label, ref int y, int height = 40)
    {
        int w = ClientSize.Width - Pad * 2;
        // The label fills only the left half of the row; the returned cell spans the full width so
        // the caller can place its own control in the right part.
        Controls.Add(new Label
        {
            Text = label, ForeColor = Theme.Text, Font = Theme.Px(13),
            BackColor = Color.Transparent, AutoSize = false,
            Bounds = new Rectangle(Pad, y, w / 2, height),
            TextAlign = ContentAlignment.MiddleLeft,
        });
        Rectangle cell = new(Pad, y, w, height);
        y += height;
        // Example: a 40-high row at y 68 moves y to 108 and stores 108; the divider is drawn at
        // 107.
        _dividers.Add(y);
        return cell;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        using Pen line = new(Color.FromArgb(24, 36, 60));
        foreach (int dy in _dividers)
            e.Graphics.DrawLine(line, Pad, dy - 1, ClientSize.Width - Pad, dy - 1);
    }

    protected internal AzButton[] AddButtons(int y, params string[] texts)
    {
        // The 8-pixel gap is added before the buttons, so the final height works out to the passed
        // y plus 64.
        y += 8;
        AzButton[] buttons = new AzButton[texts.Length];
        int right = ClientSize.Width - Pad;
        for (int i = 0; i < texts.Length; i++)
        {
            AzButton b = new() { Text = texts[i], Primary = i == 0, Height = 36 };
            b.Width = Math.Max(84, b.PreferredWidth());
            // Buttons are placed from the right, 8 apart, so the first (primary) button is
            // rightmost; at width 440 an 84-wide first button lands at x 336 and the next ends at
            // 328.
            right -= b.Width;
            b.Location = new Point(right, y);
            right -= 8;
            Controls.Add(b);
            buttons[i] = b;
        }
        // Sets the height even when no buttons are given, which fixes the dialog's size to the
        // content added so far.
        ClientSize = new Size(ClientSize.Width, y + 36 + Pad);
        if (buttons.Length > 0) AcceptButtonLike(buttons[0]);
        return buttons;
    }

    private void AcceptButtonLike(AzButton main)
    {
        // Only moves focus to the button when the dialog appears; it does not set the form's
        // AcceptButton.
        Shown += (_, _) => main.Focus();
    }

    /// <summary>
    /// Without an owner the dialog is shown ownerless, which lets OnShown make it topmost.
    /// </summary>
    public DialogResult ShowFor(IWin32Window? owner) =>
        owner == null ? ShowDialog() : ShowDialog(owner);
}
