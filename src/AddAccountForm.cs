/*
 * Dialog that asks for a username and password and passes them, with this PC's machine name, to
 * ServerClient.AddAccountAsync. On success it exposes the returned account as Result, sets
 * DialogResult.OK and closes. The Save button and Enter in either text box all call SubmitAsync,
 * and the Save button's Enabled state doubles as the guard against a second request. The password
 * box is cleared after every attempt, whether it succeeded or failed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CylaRen;

// Log in once with the account's password to save a key. The password is checked and never stored.
// This PC gets a key of its own that can be removed any time.
internal sealed class AddAccountForm : AzDialog
{
    /// <summary>
    /// Stays null unless the server returned an account, which is also the only case where
    /// DialogResult is set to OK.
    /// </summary>
    public SavedAccount? Result { get; private set; }

    private readonly ServerClient _client;
    private readonly string _authUrl;
    private readonly TextBox _user = Theme.Input(false);
    private readonly TextBox _pass = Theme.Input(true);
    private readonly Label _error = new()
    {
        AutoSize = false, ForeColor = Theme.Red, BackColor = Color.Transparent, Font = Theme.Px(12.5f)
    };
    private readonly AzButton _save;

    public AddAccountForm(ServerClient client, string authUrl)
        : base("Add account", Theme.GUser, Theme.Sky, width: 380)
    {
        _client = client;
        _authUrl = authUrl;
        _user.MaxLength = 13;
        _pass.MaxLength = 64;

        // y is a running vertical cursor. AddCaption and AddText move it down by ref, and the
        // fixed steps of 40 and 22 add room for the inputs and the error line.
        int w = ClientSize.Width - Pad * 2, y = 70;
        AddCaption("Username", ref y);
        _user.SetBounds(Pad, y, w, 30);
        Controls.Add(_user);
        y += 40;
        AddCaption("Password", ref y);
        _pass.SetBounds(Pad, y, w, 30);
        Controls.Add(_pass);
        y += 40;
        AddText("Your password is checked once and never saved. This PC gets a key you can remove any time.",
            ref y, Theme.Text3, 12f, gap: 6);
        _error.SetBounds(Pad, y, w, 20);
        Controls.Add(_error);
        y += 22;

        var buttons = AddButtons(y, ["Save account", "Cancel"]);
        _save = buttons[0];
        _save.Click += async (_, _) => await SubmitAsync();
        buttons[1].Click += (_, _) => Close();
        // SuppressKeyPress keeps the Enter key from reaching the text box once it has started a
        // submit.
        _user.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SubmitAsync(); } };
        _pass.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SubmitAsync(); } };
        Shown += (_, _) => _user.Focus();
    }

    private async Task SubmitAsync()
    {
        // The Enter handlers reach here too, so a request in flight blocks them like the button.
        if (!_save.Enabled) return;
        // Only the username is trimmed, so spaces in the password are sent as typed.
        string user = _user.Text.Trim();
        if (user.Length == 0 || _pass.Text.Length == 0)
        {
            _error.Text = "Enter your username and password.";
            return;
        }
        _save.Enabled = false;
        // A neutral colour marks the progress text, and the failure branch turns it red again.
        _error.ForeColor = Theme.Text2;
        _error.Text = "Checking…";
        (SavedAccount? saved, string message) = await _client.AddAccountAsync(
            _authUrl, user, _pass.Text, Environment.MachineName);
        // Cleared before the result is checked, so a failed attempt also needs the password typed
        // again.
        _pass.Text = "";
        _save.Enabled = true;

        if (saved is null)
        {
            _error.ForeColor = Theme.Red;
            _error.Text = message;
            return;
        }
        Result = saved;
        DialogResult = DialogResult.OK;
        Close();
    }
}
