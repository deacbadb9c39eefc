/*
 * Owner-drawn base control. Subclasses paint themselves and refill Hits during each paint. This
 * class records the pointer position and shows a hand cursor over any hit rectangle. It repaints
 * on every move or leave, and on a left-button release it runs the click of the last-added
 * rectangle that holds the point.
 */
namespace CylaRen;

/// <summary>Base for owner-drawn controls: tracks the mouse and dispatches clicks to painted hit areas.</summary>
internal abstract class DrawnControl : Control
{
    /// <summary>
    /// (-1,-1) marks the pointer as outside the control, so Over is false for any rectangle at
    /// non-negative coordinates.
    /// </summary>
    protected Point Mouse = new(-1, -1);
    /// <summary>
    /// Order matters: OnMouseUp searches from the end, so entries added later win where rectangles
    /// overlap.
    /// </summary>
    protected readonly List<(Rectangle Rect, Action Click)> Hits = [];

    protected DrawnControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Font = Theme.Px(13);
    }

    protected bool Over(Rectangle r) => r.Contains(Mouse);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Mouse = e.Location;
        Cursor = Hits.Exists(h => h.Rect.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        // Repaints on every move because hover looks are decided at paint time through Over
        // reading Mouse.
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        Mouse = new Point(-1, -1);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        // The search runs in reverse, so only the topmost (last-added) matching area fires, once
        // per release.
        for (int i = Hits.Count - 1; i >= 0; i--)
        {
            if (Hits[i].Rect.Contains(e.Location))
            {
                Hits[i].Click();
                return;
            }
        }
    }

    protected static void Draw(Graphics g, string text, Font f, Rectangle r, Color c,
        TextFormatFlags flags = TextFormatFlags.VerticalCenter)
    {
        // NoPrefix keeps '&' literal, and NoPadding makes text start exactly at the rectangle
        // edge.
        TextRenderer.DrawText(g, text, f, r, c, flags | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
    }

    protected static int Measure(Graphics g, string text, Font f) =>
        TextRenderer.MeasureText(g, text, f, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Width;
}
