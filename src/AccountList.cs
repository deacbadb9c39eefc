/*
 * Paints a card listing saved accounts a page at a time, with a "+ Add" link, page arrows, a Play
 * button and settings icon per row, and a "Play all" footer. Each paint clears Hits and re-adds a
 * rectangle and callback for every control drawn, so click areas match what was last painted. Page
 * size comes from the control height, and ShowAccount only stores a page index that OnPaint clamps
 * before use. HasCustom colours a row's settings icon, and CanPlay turns the row highlight and
 * Play button styling on or off.
 */
namespace CylaRen;

internal sealed class AccountList : DrawnControl
{
    public List<SavedAccount> Accounts { get; set; } = new();
    public Action<SavedAccount>? PlayAs { get; set; }
    public Action<SavedAccount>? Settings { get; set; }
    public Action? Add { get; set; }
    public Action? PlayAll { get; set; }
    public bool CanPlay { get; set; }
    public Func<SavedAccount, bool> HasCustom { get; set; } = _ => false;
    public string PlayAllText { get; set; } = "Play all accounts";
    /// <summary>
    /// Zero-based page index, which may fall out of range after Accounts or Height change until the
    /// next paint clamps it.
    /// </summary>
    private int _page;

    private const int RowsTop = 34, RowH = 32, FooterH = 30;
    /// <summary>
    /// Rows that fit between the header and footer, at least one; a height of 200 gives (200 - 34 -
    /// 30 - 4) / 32 = 4.
    /// </summary>
    private int PerPage => Math.Max(1, (Height - RowsTop - FooterH - 4) / RowH);

    /// Flip to the page holding an account
    public void ShowAccount(SavedAccount acc)
    {
        var i = Accounts.IndexOf(acc);
        // An account not in the list leaves the page unchanged; index 5 with 4 rows per page
        // selects page 1.
        if (i >= 0) _page = i / PerPage;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.Smooth(g);
        Hits.Clear();
        Theme.Card(g, new Rectangle(0, 0, Width - 1, Height - 1), 12);

        using var small = Theme.Px(12.5f, FontStyle.Regular);
        Draw(g, "Play as", small, new Rectangle(12, 7, 80, 24), Theme.Text2, TextFormatFlags.VerticalCenter);
        // +Add
        var ar = new Rectangle(Width - 56, 7, 46, 24);
        Draw(g, "+ Add", small, ar, Over(ar) ? Color.White : Theme.Sky, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        if (Add != null) Hits.Add((ar, Add));
        // page arrows
        var pages = Math.Max(1, (Accounts.Count + PerPage - 1) / PerPage);
        // Ceiling division gives the page count, so 9 accounts at 4 per page is 3 pages; clamping
        // pulls a stale page back into range.
        _page = Math.Clamp(_page, 0, pages - 1);
        if (pages > 1)
        {
            using var ic = Theme.Icon(10);
            var down = new Rectangle(ar.Left - 26, 9, 20, 20);
            var up = new Rectangle(down.Left - 22, 9, 20, 20);
            var canUp = _page > 0;
            var canDown = _page < pages - 1;
            Draw(g, Theme.GLeft, ic, up, canUp ? (Over(up) ? Color.White : Theme.Text2) : Theme.Border2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            Draw(g, Theme.GRight, ic, down, canDown ? (Over(down) ? Color.White : Theme.Text2) : Theme.Border2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (canUp) Hits.Add((up, () => { _page--; Invalidate(); }));
            if (canDown) Hits.Add((down, () => { _page++; Invalidate(); }));
        }

        // Returning here also skips the Play all footer.
        if (Accounts.Count == 0)
        {
            Draw(g, "Save your login here to start the game with one click.", small,
                 new Rectangle(12, 36, Width - 24, 60), Theme.Text3, TextFormatFlags.WordBreak);
            return;
        }

        using var nameF = Theme.Px(13);
        using var iconF = Theme.Icon(14);
        using var sub = Theme.Px(11.5f, FontStyle.Regular);
        for (var k = 0; k < PerPage; k++)
        {
            var i = _page * PerPage + k;
            if (i >= Accounts.Count) break;
            var acc = Accounts[i];
            // Rows step down by RowH but are FooterH tall, leaving a 2 pixel gap, and the settings
            // icon sits at the row's right end.
            var row = new Rectangle(6, RowsTop + k * RowH, Width - 12, FooterH);
            var gear = new Rectangle(row.Right - FooterH, row.Y + 3, 24, row.Height - 6);
            // The row background appears on any hover, but the blue tint and Play highlight need
            // CanPlay and the pointer off the settings icon.
            var hover = Over(row) && CanPlay;
            if (Over(row))
                Theme.Card(g, row, 8, Theme.Bg3, hover && !Over(gear) ? Color.FromArgb(70, Theme.AzureHi) : Theme.Bg3);
            // account type icon
            Draw(g, Theme.GUser, iconF, new Rectangle(row.X + 8, row.Y, 18, row.Height),
                 hover ? Theme.Sky : Theme.Text3, TextFormatFlags.VerticalCenter);
            // The name stops 52 pixels left of the settings icon to leave room for the Play
            // button, and an ellipsis trims longer names.
            var gearX = gear.X - 52;
            Draw(g, acc.Name, nameF,
                 new Rectangle(row.X + RowH, row.Y, gearX - row.X - RowH, row.Height), Theme.Text,
                 TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            var btn = new Rectangle(gear.X - 50, row.Y + 4, 46, row.Height - 8);
            if (CanPlay)
                Theme.Card(g, btn, 6,
                           hover && !Over(gear) ? Theme.Azure : Color.FromArgb(40, Theme.Azure),
                           hover && !Over(gear) ? Theme.AzureHi : Color.FromArgb(90, Theme.AzureHi));
            Draw(g, (hover && !Over(gear) ? "▶" : "▷") + " Play", sub, btn, CanPlay
                 ? (hover && !Over(gear) ? Color.White : Theme.Sky) : Theme.Text3,
                 TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            var isCustom = HasCustom(acc);
            Draw(g, Theme.GSliders, iconF, gear,
                 Over(gear) ? Color.White : (isCustom ? Theme.Sky : Theme.Text3), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (PlayAs != null) Hits.Add((row, () => PlayAs(acc)));
            if (Settings != null) Hits.Add((gear, () => Settings(acc)));
        }

        if (Accounts.Count > 1 && PlayAll != null)
        {
            var r = new Rectangle(12, Height - FooterH, Width - 24, 24);
            Draw(g, "▶▶  " + PlayAllText, small, r, Over(r) ? Color.White : Theme.Sky,
                 TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            Hits.Add((r, PlayAll));
        }
    }
}
