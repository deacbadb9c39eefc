/*
 * Shows AntivirusHelp with no antivirus product named and checks its text, buttons and links. The
 * dialog is answered through TestEnv.WhenDialogShows before Show is called.
 */
namespace CylaRen.Tests;

public class AntivirusHelpTests
{
    [Fact]
    public void WithNoProductDetectedDefenderStepsAreShownAndRetryWaitsForTheExclusion()
    {
        string text = "", buttons = "", links = "";
        var exclusionTries = 0;
        TestEnv.WhenDialogShows(d =>
        {
            text = d.Controls.OfType<TextBox>().Single().Text;
            buttons = string.Join(",", d.Controls.OfType<AzButton>().Select(b => b.Text));
            links = string.Join(",", d.Controls.OfType<TextLink>().Select(l => l.Text));
            // The exclusion callback returns false on its first call and true on its second, so
            // the dialog has to take a second click before Show returns.
            TestEnv.ClickButton(d, "Add exclusion & retry");
            TestEnv.ClickButton(d, "Add exclusion & retry");
        });

        // Show returns true once the callback has reported the exclusion as added.
        var retry = AntivirusHelp.Show(null, "MSK.exe", "/games/FensaRo", () => ++exclusionTries == 2);

        Assert.True(retry);
        Assert.Equal(2, exclusionTries);
        Assert.StartsWith("MSK.exe was removed or blocked by your antivirus", text);
        Assert.Contains("Game folder:\r\n/games/FensaRo\r\n\r\nWe couldn't see which antivirus you use.\r\n\r\n1. Click \"Add Defender exclusion & retry\"", text);
        Assert.Contains("Another antivirus? 1. Open your antivirus and find its exclusions", text);
        Assert.Equal("Add exclusion & retry,Close", buttons);
        Assert.Equal("Copy path,Open folder,Windows Security", links);
    }
}
