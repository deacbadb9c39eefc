namespace CylaRen.Tests;

public class DrawnControlTests
{
    [Fact]
    public void AccountListRowsGearsPageArrowsAddAndPlayAll()
    {
        var clicks = new List<string>();
        var list = new AccountList
        {
            Bounds = new Rectangle(0, 0, 232, 200), CanPlay = true,
            Accounts = Enumerable.Range(1, 6).Select(i => new SavedAccount("Acc" + i, "k" + i)).ToList(),
            PlayAs = a => clicks.Add("play " + a.Name), Settings = a => clicks.Add("gear " + a.Name),
            Add = () => clicks.Add("add"), PlayAll = () => clicks.Add("all"),
        };

        TestEnv.ClickAt(list, 100, 49);   // first row, on the name
        TestEnv.ClickAt(list, 176, 49);   // first row, on its Play button
        TestEnv.ClickAt(list, 208, 49);   // first row, on its gear
        TestEnv.ClickAt(list, 138, 19);   // page up on the first page: nothing
        TestEnv.ClickAt(list, 160, 19);   // page down
        TestEnv.ClickAt(list, 100, 49);   // first row of the second page
        TestEnv.ClickAt(list, 100, 113);  // third row there: nothing (6 accounts, 4 a page)
        TestEnv.ClickAt(list, 138, 19);   // page up
        TestEnv.ClickAt(list, 100, 145);  // fourth row of the first page
        TestEnv.ClickAt(list, 199, 19);   // + Add
        TestEnv.ClickAt(list, 50, 182);   // Play all

        Assert.Equal(["play Acc1", "play Acc1", "gear Acc1", "play Acc5", "play Acc4", "add", "all"], clicks);
    }

    [Fact]
    public void HeroBannerDotsPickTheItemThatTheButtonAndBodyOpen()
    {
        var opened = new List<int>();
        var banner = new HeroBanner { Bounds = new Rectangle(0, 0, 448, 198) };
        banner.SetItems(Enumerable.Range(0, 3).Select(i => new BannerItem("NEWS", "Title " + i, "", "Read more", () => opened.Add(i))).ToList());

        TestEnv.ClickAt(banner, 30, 160);   // the button, first item
        TestEnv.ClickAt(banner, 426, 182);  // the last dot
        TestEnv.ClickAt(banner, 200, 60);   // the body
        TestEnv.ClickAt(banner, 100, 185);  // the bottom strip beside the dots: nothing
        TestEnv.ClickAt(banner, 403, 182);  // the middle dot, now that the last one is the wide one
        TestEnv.ClickAt(banner, 30, 160);

        Assert.Equal([0, 2, 1], opened);
        banner.Dispose();
    }

    [Fact]
    public void FeedListRowsThatFitAndViewAllOpen()
    {
        var opened = new List<string>();
        var feed = new FeedList { Bounds = new Rectangle(0, 0, 448, 177), ViewAll = () => opened.Add("all") };
        feed.SetRows(Enumerable.Range(0, 5).Select(i => new FeedRow(i % 2 == 0, "Post " + i, "Dec " + i, () => opened.Add("row " + i))).ToList());

        TestEnv.ClickAt(feed, 400, 18);   // View all
        TestEnv.ClickAt(feed, 100, 107);  // third row
        TestEnv.ClickAt(feed, 100, 160);  // a fifth row would be here, but only four fit
        feed.SetRows([]);
        TestEnv.ClickAt(feed, 100, 47);   // the empty text

        Assert.Equal(["all", "row 2"], opened);
    }
}
