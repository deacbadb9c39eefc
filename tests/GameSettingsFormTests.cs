/*
 * Checks GameSettingsForm against a game ini. Save rewrites the edited keys in place, and the
 * resolution preset and the two size boxes follow each other. The reset and forget links each give
 * their own dialog result.
 */
namespace CylaRen.Tests;

public class GameSettingsFormTests
{
    [Fact]
    public void SaveWritesTheFiveKeysInPlaceAndKeepsEveryOtherLine()
    {
        var ini = Path.Combine(TestEnv.NewFolder(), "Kaotic.ini");
        File.WriteAllLines(ini, ["[Config]", ";width of screen", "Width = 1024", "Other=keep", "Height=720", "[Sound]", "Volume=3"]);
        using var form = new GameSettingsForm(ini, "", null);
        // The first NumericUpDown is the width and the second the height.
        var sizes = form.Controls.OfType<NumericUpDown>().ToList();
        sizes[0].Value = 1280;
        sizes[1].Value = 1024;
        form.Controls.OfType<AzToggle>().First(t => t.Text == "Show map backgrounds").Checked = false;

        TestEnv.Click(form.Controls.OfType<AzButton>().First(b => b.Text == "Save"));

        Assert.Equal(DialogResult.OK, form.DialogResult);
        // Width and Height are rewritten where they stood, without the spaces, and every other
        // line keeps its place. The three absent keys are appended at the end of the file, after
        // the [Sound] section, with map backgrounds off written as DisableBack=1.
        Assert.Equal(
            ["[Config]", ";width of screen", "Width=1280", "Other=keep", "Height=1024", "[Sound]", "Volume=3",
             "DisableBack=1", "SimpleDamage=true", "EnableFullScreenBorderless=1"],
            File.ReadAllLines(ini));
    }

    [Fact]
    public void ThePresetFollowsWidthAndHeightWithCustomForAnyOtherSize()
    {
        // The second argument is ini text. The unreadable width comes out as 800 and the 99999
        // height as 4320, a size no preset matches.
        using var form = new GameSettingsForm(Path.Combine(TestEnv.NewFolder(), "Kaotic.ini"), "Width=abc\nHeight=99999", null);
        var preset = form.Controls.OfType<ComboBox>().Single();
        var sizes = form.Controls.OfType<NumericUpDown>().ToList();
        Assert.Equal((800m, 4320m), (sizes[0].Value, sizes[1].Value));
        Assert.Equal("Custom", preset.SelectedItem);

        sizes[0].Value = 1280;
        sizes[1].Value = 720;
        Assert.Equal("1280 x 720 (HD)", preset.SelectedItem);

        // Index 10 is the 1920 x 1080 preset; picking the last item leaves the sizes as they are.
        preset.SelectedIndex = 10;
        Assert.Equal((1920m, 1080m), (sizes[0].Value, sizes[1].Value));
        preset.SelectedIndex = preset.Items.Count - 1;
        Assert.Equal((1920m, 1080m), (sizes[0].Value, sizes[1].Value));
    }

    [Fact]
    public void ResetDeletesTheIniAndForgetIsOfferedOnlyForAnAccount()
    {
        var ini = Path.Combine(TestEnv.NewFolder(), "ann.ini");
        File.WriteAllText(ini, "Width=1280");
        using (var plain = new GameSettingsForm(ini, "", null))
            Assert.DoesNotContain(plain.Controls.OfType<TextLink>(), l => l.Text == "Forget this account");

        // Reset deletes the ini and closes with OK without asking to forget.
        using var form = new GameSettingsForm(ini, "", "Ann");
        TestEnv.Click(form.Controls.OfType<TextLink>().Single(l => l.Text == "Reset to defaults"));
        Assert.False(File.Exists(ini));
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.False(form.ForgetRequested);

        using var forget = new GameSettingsForm(ini, "", "Ann");
        TestEnv.Click(forget.Controls.OfType<TextLink>().Single(l => l.Text == "Forget this account"));
        Assert.True(forget.ForgetRequested);
        Assert.Equal(DialogResult.Cancel, forget.DialogResult);
        // The reset above has already deleted the ini, so this check doesn't show that forgetting
        // deletes it.
        Assert.False(File.Exists(ini));
    }
}
