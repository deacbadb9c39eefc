/*
 * Shows one banner item at a time on a gradient card with clipped decorative circles. A WinForms
 * timer moves to the next item every 8 s, but only when there are several items and the pointer is
 * outside. Each paint draws the current item's tag badge, title, up to three subtitle lines,
 * action button and page dots, and rebuilds Hits. The whole-banner area goes first, so the button
 * and dots, added later, win the reverse search in DrawnControl. With no items a placeholder is
 * drawn.
 */
using System.Drawing.Drawing2D;

namespace CylaRen;

internal sealed record BannerItem(string Tag, string Title, string Sub, string Button, Action Open);

/// <summary>News banner that cycles through <see cref="BannerItem"/>s.</summary>
internal sealed class HeroBanner : DrawnControl
{
    /// <summary>
    /// This timer ticks on the UI thread, so the handler can change _index and call Invalidate
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 8000 };
    private List<BannerItem> _items = [];
    private int _index;

    public HeroBanner()
    {
        _timer.Tick += (_, _) =>
        {
            // Mouse.X < 0 is the outside marker from OnMouseLeave, so rotation pauses while
            // hovered; with 3 items, index 2 wraps to (2+1)%3 = 0.
            if (_items.Count > 1 && Mouse.X < 0) { _index = (_index + 1) % _items.Count; Invalidate(); }
        };
        _timer.Start();
    }

    /// <summary>
    /// Resets to the first item so the index starts inside the new list.
    /// </summary>
    public void SetItems(List<BannerItem> items) { _items = items; _index = 0; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        Hits.Clear();
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = UiPaint.RoundedRect(r, 12))
        {
            using (var bg = new LinearGradientBrush(r, Color.FromArgb(0x0F, 0x2A, 0x55),
                       Color.FromArgb(0x0A, 0x1C, 0x3C), LinearGradientMode.ForwardDiagonal))
                g.FillPath(bg, path);
            // Clipping to the rounded path keeps the circles, partly placed past the right and
            // bottom edges, inside the corners; clip is reset before the border is stroked.
            g.SetClip(path);
            using (var sb = new SolidBrush(Color.FromArgb(90, Theme.Azure)))
                g.FillEllipse(sb, Width - 200, -60, 260, 260);
            using (var sb2 = new SolidBrush(Color.FromArgb(64, Theme.Sky)))
                g.FillEllipse(sb2, Width - 130, 26, 110, 110);
            using (var sb3 = new SolidBrush(Color.FromArgb(40, Theme.Sky)))
                g.FillEllipse(sb3, Width - 60, Height - 70, 90, 90);
            g.ResetClip();
            using (var pen = new Pen(Color.FromArgb(52, 74, 116)))
                g.DrawPath(pen, path);
        }

        // Clamps _index to the last item of the list.
        var item = _items.Count > 0 ? _items[Math.Min(_index, _items.Count - 1)] : null;
        if (item is null)
        {
            using var fTitle = Theme.Heading(22);
            Draw(g, "Welcome to FensaRo", fTitle, new Rectangle(20, 20, Width - 40, 40), Color.White);
            using var fSub = Theme.Px(13);
            Draw(g, "Loading the latest news…", fSub, new Rectangle(20, 60, Width - 40, 24), Theme.Text2);
            return;
        }

        int textW = Width - 40;
        using (var fTag = Theme.Px(11, FontStyle.Bold))
        {
            // The badge is the tag's text width plus 18, leaving 9 px on each side.
            int tw = Measure(g, item.Tag, fTag) + 18;
            var badge = new Rectangle(20, 18, tw, 20);
            using var bp = UiPaint.RoundedRect(badge, 10);
            using (var bb = new SolidBrush(Theme.Amber)) g.FillPath(bb, bp);
            Draw(g, item.Tag, fTag, badge, Color.FromArgb(59, 42, 3), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        using var fHead = Theme.Heading(21);
        var titleRect = new Rectangle(20, 46, textW, fHead.Height + 2);
        Draw(g, item.Title, fHead, titleRect, Color.White, TextFormatFlags.EndEllipsis);
        if (item.Sub.Length > 0)
        {
            using var fSub = Theme.Px(13);
            int subTop = titleRect.Bottom + 6;
            // Height is the smaller of three lines and the space down to Height-60, where the
            // button area begins.
            var subRect = new Rectangle(20, subTop, textW, Math.Min(fSub.Height * 3 + 2, Height - 60 - subTop));
            TextRenderer.DrawText(g, item.Sub, fSub, subRect, Color.FromArgb(207, 218, 242),
                TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis |
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
        }

        using (var fBtn = Theme.Px(13))
        {
            int bw = Measure(g, item.Button, fBtn) + 30;
            // The button sits 52 px above the bottom and is 34 tall, leaving an 18-pixel strip for
            // the dots.
            var btn = new Rectangle(20, Height - 52, bw, 34);
            bool hover = Over(btn);
            Theme.Card(g, btn, 8, hover ? Theme.AzureHi : Theme.Azure, hover ? Color.FromArgb(0x6E, 0xAF, 0xFF) : Theme.AzureHi);
            Draw(g, item.Button, fBtn, btn, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Hits.Add((btn, item.Open));
        }
        // Inserted at index 0 so it has the lowest priority; it covers everything but the bottom
        // 30 px.
        Hits.Insert(0, (new Rectangle(0, 0, Width, Height - 30), item.Open));

        if (_items.Count > 1)
        {
            // Dots are laid out right to left: the active one is 18 wide, the others 8, with 5 px
            // gaps. Example with Width 400, 3 items, index 0: x 374, 361, 338.
            int x = Width - 18;
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                int w = i == _index ? 18 : 8;
                x -= w;
                var dot = new Rectangle(x, Height - 18, w, 5);
                using var dp = UiPaint.RoundedRect(dot, 2);
                using var db = new SolidBrush(i == _index ? Color.White : Color.FromArgb(90, 255, 255, 255));
                g.FillPath(db, dp);
                // Copies the loop variable so each lambda keeps its own index instead of sharing
                // i.
                int index = i;
                // Inflating by 3 and 7 gives a larger click target than the 5-pixel-tall dot.
                Hits.Add((Rectangle.Inflate(dot, 3, 7), () => { _index = index; Invalidate(); }));
                x -= 5;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed only on explicit disposal, which stops further ticks.
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
