namespace CylaRen.Tests;

public class GameSettingsFormTests
{
    [Fact]
    public void SaveWritesTheFiveKeysInPlaceAndKeepsEveryOtherLine()
    {
        var ini = Path.Combine(TestEnv.NewFolder(), "Kaotic.ini");
        File.WriteAllLines(ini, ["[Config]", ";width of screen", "Width = 1024", "Other=keep", "Height=720", "[Sound]", "Volume=3"]);
        using var form = new GameSettingsForm(ini, "", null);
        var sizes = form.Controls.OfType<NumericUpDown>().ToList();
        sizes[0].Value = 1280;
        sizes[1].Value = 1024;
        form.Controls.OfType<AzToggle>().First(t => t.Text == "Show map backgrounds").Checked = false;

        TestEnv.Click(form.Controls.OfType<AzButton>().First(b => b.Text == "Save"));

        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(
            ["[Config]", ";width of screen", "Width=1280", "Other=keep", "Height=1024", "[Sound]", "Volume=3",
             "DisableBack=1", "SimpleDamage=true", "EnableFullScreenBorderless=1"],
            File.ReadAllLines(ini));
    }
}
