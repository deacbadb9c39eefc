/*
 * Paints a card with a header, a "View all" link and as many 30-pixel rows as fit. Each row shows
 * a coloured News/Event pill, an ellipsized title and a right-aligned date, and the whole row is
 * clickable. SetRows replaces the data and repaints. An empty list shows EmptyText instead.
 */
namespace CylaRen;

internal sealed record FeedRow(bool IsEvent, string Title, string Date, Action Open);

/// <summary>Compact events/news list for the front page.</summary>
internal sealed class FeedList : DrawnControl
{
    private List<FeedRow> _rows = [];
    public Action? ViewAll { get; set; }
    public string EmptyText { get; set; } = "Loading…";

    /// <summary>
    /// Keeps the caller's list by reference, so later changes to it show only on the next repaint.
    /// </summary>
    public void SetRows(List<FeedRow> rows) { _rows = rows; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        Hits.Clear();
        Theme.Card(g, new Rectangle(0, 0, Width - 1, Height - 1), 12);
        using var fHeader = Theme.Px(12.5f);
        Draw(g, "News and events", fHeader, new Rectangle(14, 6, 200, 24), Theme.Text2);
        var link = new Rectangle(Width - 84, 6, 72, 24);
        Draw(g, "View all ›", fHeader, link, Over(link) ? Color.White : Theme.Sky, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        // The link is always drawn but only becomes clickable once ViewAll is set.
        if (ViewAll is not null) Hits.Add((link, ViewAll));

        const int rowH = 30;
        // Rows start below the 32-pixel header, with 6 px spare at the bottom; for example, Height
        // 200 gives (200-32-6)/30 = 5 rows. Math.Max stops the count going negative on a short
        // control.
        int top = 32, maxRows = Math.Max(0, (Height - top - 6) / rowH);
        if (_rows.Count == 0)
        {
            Draw(g, EmptyText, fHeader, new Rectangle(14, top, Width - 28, rowH), Theme.Text3);
            return;
        }

        using var fTag = Theme.Px(10.5f);
        using var fTitle = Theme.Px(12.5f);
        using var fDate = Theme.Px(12.5f);
        for (int i = 0, n = Math.Min(maxRows, _rows.Count); i < n; i++)
        {
            var row = _rows[i];
            var rr = new Rectangle(6, top + i * rowH, Width - 12, rowH);
            bool hover = Over(rr);
            // A hovered row gets a filled background; otherwise every row but the first gets a
            // separator line along its top edge.
            if (hover) Theme.Card(g, rr, 7, Theme.Bg3, Theme.Bg3);
            else if (i > 0)
            {
                using var pen = new Pen(Color.FromArgb(22, 34, 58));
                g.DrawLine(pen, 14, rr.Y, Width - 14, rr.Y);
            }

            var tag = new Rectangle(rr.X + 8, rr.Y + 7, 46, 17);
            Theme.Pill(g, tag, row.IsEvent ? "Event" : "News", row.IsEvent ? Theme.Amber : Theme.Sky, fTag);
            // An empty date gets width 0, so the title takes that space.
            int dateW = row.Date.Length > 0 ? Measure(g, row.Date, fDate) + 4 : 0;
            // Example with Width 300 and dateW 50: rr.Width 288, tag.Right 60, title x 70, width
            // 288-70-50-14 = 154.
            var titleRect = new Rectangle(tag.Right + 10, rr.Y, rr.Width - (tag.Right + 10) - dateW - 14, rr.Height);
            Draw(g, row.Title, fTitle, titleRect, hover ? Color.White : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            if (dateW > 0) Draw(g, row.Date, fDate, new Rectangle(rr.Right - dateW - 8, rr.Y, dateW, rr.Height), Theme.Text3, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            Hits.Add((rr, row.Open));
        }
    }
}
