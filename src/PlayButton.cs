/*
 * Draws a rounded Play button whose look, cursor and click handling all follow one Clickable flag.
 * Setting Clickable or calling SetMode repaints at once, and each mouse move stores the pointer
 * and repaints so the hover gradient and glyph track it. A click is raised only on a left-button
 * release inside the control while clickable.
 */
using System.Drawing.Drawing2D;

namespace CylaRen;

/// <summary>
/// Large drawn Play button. Clicks count only while Clickable is true.
/// </summary>
internal sealed class PlayButton : DrawnControl
{
    private bool _clickable;

    /// When false the cursor is the blocked sign rather than the hand
    public bool Clickable
    {
        get => _clickable;
        set { _clickable = value; Cursor = value ? Cursors.Hand : Cursors.No; Invalidate(); }
    }

    /// Big label
    public string Label { get; set; } = "Play";
    /// Icon font glyph in front of the label
    public string Glyph { get; set; } = Theme.GPlay;

    /// Change the big label and glyph in one repaint
    public void SetMode(string label, string glyph)
    {
        Label = label;
        Glyph = glyph;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        Mouse = e.Location;
        Cursor = _clickable ? Cursors.Hand : Cursors.No;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Checking the release point means dragging off the button before letting go cancels the
        // click.
        if (e.Button == MouseButtons.Left && _clickable && ClientRectangle.Contains(e.Location)) OnClick(EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        // Hover is read from Mouse.X being non-negative, and only counts while clickable.
        var hover = _clickable && Mouse.X >= 0;
        if (_clickable)
        {
            using var path = UiPaint.RoundedRect(r, 12);
            using var br = new LinearGradientBrush(r,
                hover ? Color.FromArgb(64, 152, 255) : Theme.AzureHi,
                hover ? Color.FromArgb(36, 128, 245) : Theme.Azure,
                LinearGradientMode.Vertical);
            g.FillPath(br, path);
            using var pen = new Pen(Color.FromArgb(110, 175, 255));
            g.DrawPath(pen, path);
        }
        else
        {
            Theme.Card(g, r, 12, Theme.Bg3, Theme.Border);
        }

        var col = _clickable ? Color.White : Theme.Text3;
        using var f = Theme.Heading(21);
        using var fi = Theme.Icon(17);
        var textW = Measure(g, Label, f);
        // Centres the 22 pixel glyph, a 6 pixel gap and the label; a width of 300 with a 100 pixel
        // label puts the glyph at x = 86.
        var x = (Width - textW - 28) / 2;
        // Only the default play glyph is swapped on hover; other glyphs set through SetMode stay
        // the same.
        Draw(g, hover && Glyph == Theme.GPlay ? "\uF5B0" : Glyph, fi,
             new Rectangle(x, 0, 22, Height), col, TextFormatFlags.VerticalCenter);
        Draw(g, Label, f, new Rectangle(x + 28, 0, textW + 4, Height - 2), col,
             TextFormatFlags.VerticalCenter);
    }
}
