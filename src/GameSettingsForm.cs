/*
 * Edits a client ini through a modal dialog with a resolution preset list, width and height boxes,
 * three display toggles, and links for Notepad, reset and, on an account's copy, forget. The
 * constructor lays the controls out top-down with a running y, wires the handlers, then calls
 * LoadValues to fill the controls from the file or from the supplied default text. Width, height
 * and the preset list keep each other in step through PresetChanged and SyncPreset, and _syncing
 * stops the change events they raise from looping. Saving rewrites only the five keys this form
 * manages.
 */
using System.Diagnostics;

namespace CylaRen;

// game options window: resolution, backgrounds, damage display and borderless mode in the client's ini
internal sealed class GameSettingsForm : AzDialog
{
    /// <summary>
    /// These bounds are both the limits of the size boxes and the clamp range used when loading, so
    /// a stored value outside them never reaches the controls.
    /// </summary>
    private const int MinWidth = 800, MinHeight = 600;
    private const int MaxWidth = 7680, MaxHeight = 4320;

    /// <summary>
    /// Combo item indexes match array indexes, and the extra "Custom" item sits at index
    /// Presets.Length.
    /// </summary>
    private static readonly (int w, int h, string label)[] Presets = new[]
    {
        (800, 600, "800 x 600 (not recommended - fine for fishing)"),
        (1024, 720, "1024 x 720 (default)"),
        (1024, 768, "1024 x 768 (4:3)"),
        (1280, 720, "1280 x 720 (HD)"),
        (1280, 800, "1280 x 800 (16:10)"),
        (1280, 1024, "1280 x 1024 (5:4)"),
        (1366, 768, "1366 x 768"),
        (1440, 900, "1440 x 900 (16:10)"),
        (1600, 900, "1600 x 900 (HD+)"),
        (1680, 1050, "1680 x 1050 (16:10)"),
        (1920, 1080, "1920 x 1080 (Full HD)"),
        (1920, 1200, "1920 x 1200 (16:10)"),
        (2560, 1080, "2560 x 1080 (Ultrawide)"),
        (2560, 1440, "2560 x 1440 (QHD)"),
        (3440, 1440, "3440 x 1440 (Ultrawide QHD)"),
        (3840, 2160, "3840 x 2160 (4K)"),
    };

    private readonly string _path;
    private readonly ComboBox _preset;
    private readonly NumericUpDown _width, _height;
    private readonly AzToggle _backgrounds, _simpleDamage;
    private readonly AzToggle _borderless;
    /// <summary>
    /// Forget closes the dialog with Cancel, so a caller has to check this flag as well as the
    /// dialog result.
    /// </summary>
    public bool ForgetRequested { get; private set; }
    /// <summary>
    /// This flag is a reentrancy guard. Setting a value in code raises ValueChanged or
    /// SelectedIndexChanged, and without the guard the preset and size handlers would keep
    /// triggering each other.
    /// </summary>
    private bool _syncing;

    /// <param name="path">The ini to edit: the game's own, or an account's copy.</param>
    /// <param name="defaultContent">What the ini holds when the file doesn't exist yet.</param>
    /// <param name="accountName">Set for an account's copy, which also offers Forget.</param>
    public GameSettingsForm(string path, string defaultContent, string? accountName)
        : base(accountName == null ? "Game settings" : "Game settings - " + accountName, Theme.GSliders, Theme.Sky, width: 440)
    {
        _path = path;
        // y is the running top edge that each section, row and toggle advances. w is the content
        // width inside the padding.
        int w = ClientSize.Width - Pad * 2, y = HeaderH + 4;

        Section("Resolution", ref y);
        _preset = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Bg3, ForeColor = Theme.Text,
            Font = Theme.Px(13), Bounds = new Rectangle(Pad, y, w, 28), MaxDropDownItems = 12,
        };
        _preset.Items.AddRange(Presets.Select(p => p.label).ToArray());
        // PresetChanged ignores this last index, so picking Custom leaves the width and height as
        // they are.
        _preset.Items.Add("Custom");
        Controls.Add(_preset);
        y += 38;
        // The local function reads y when it is called, so both boxes land on the same row.
        NumericUpDown SizeBox(int x, int min, int max) => new()
        {
            Minimum = min, Maximum = max, BackColor = Theme.Bg3, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
            Font = Theme.Px(13), Bounds = new Rectangle(x, y, 90, 26),
        };
        Controls.Add(Small("Width", Pad, y + 5));
        Controls.Add(_width = SizeBox(Pad + 52, MinWidth, MaxWidth));
        Controls.Add(Small("Height", Pad + 170, y + 5));
        Controls.Add(_height = SizeBox(Pad + 222, MinHeight, MaxHeight));
        y += 42;

        Section("Display", ref y);
        AzToggle Toggle(string text, ref int top)
        {
            var toggle = new AzToggle { Text = text, Bounds = new Rectangle(Pad, top, w, 30) };
            Controls.Add(toggle);
            top += 34;
            return toggle;
        }
        _backgrounds = Toggle("Show map backgrounds", ref y);
        _simpleDamage = Toggle("Simple damage numbers", ref y);
        _borderless = Toggle("Borderless full screen", ref y);
        y += 8;

        int x = Pad;
        // The links sit side by side on one row. Each one moves x right by its own preferred width
        // plus a 14px gap.
        void Link(string text, Color color, EventHandler click)
        {
            var link = new TextLink { Text = text, Font = Theme.Px(12.5f), ForeColor = color, Location = new Point(x, y) };
            link.Click += click;
            Controls.Add(link);
            x += link.PreferredWidth + 14;
        }
        Link("Open in Notepad", Theme.Sky, NotepadClicked);
        Link("Reset to defaults", Theme.Sky, ResetClicked);
        if (accountName != null) Link("Forget this account", Theme.Red, ForgetClicked);
        y += 24;

        var buttons = AddButtons(y, "Save", "Cancel");
        buttons[0].Click += SaveClicked;
        buttons[1].Click += CancelClicked;
        // The handlers are attached before LoadValues runs, which is why LoadValues raises
        // _syncing while it sets the sizes.
        _preset.SelectedIndexChanged += PresetSelected;
        _width.ValueChanged += WidthChanged;
        _height.ValueChanged += HeightChanged;
        LoadValues(defaultContent);
    }

    private void LoadValues(string defaultContent)
    {
        // The default text is split on '\n' only. Get trims each line, so a leftover '\r' does no
        // harm.
        string[] lines = File.Exists(_path) ? File.ReadAllLines(_path) : defaultContent.Split('\n');
        // A missing key or a non-integer value falls back. For example, Width=abc gives 800.
        int Int(string key, int fallback) => int.TryParse(Get(lines, key), out int v) ? v : fallback;
        _syncing = true;
        // A NumericUpDown throws if Value is set outside its Minimum and Maximum, so values are
        // clamped first. For example, Width=640 becomes 800 and Height=5000 becomes 4320.
        _width.Value = Math.Clamp(Int("Width", MinWidth), MinWidth, MaxWidth);
        _height.Value = Math.Clamp(Int("Height", MinHeight), MinHeight, MaxHeight);
        _syncing = false;
        // The guard is already down here, so this call picks the matching preset or Custom.
        SyncPreset();
        // All three toggles are on when their key is missing. Backgrounds turn off only on exactly
        // "1", simple damage only on "false" in any case, and borderless only on "0".
        _backgrounds.Checked = Get(lines, "DisableBack")?.Trim() != "1";
        _simpleDamage.Checked = !string.Equals(Get(lines, "SimpleDamage")?.Trim(), "false", StringComparison.OrdinalIgnoreCase);
        _borderless.Checked = Get(lines, "EnableFullScreenBorderless")?.Trim() != "0";
    }

    /// <summary>
    /// The first matching line wins. Lines starting with ';' and lines without '=' are skipped, and
    /// section headers are not tracked, so a key in any section matches. For example, " width =
    /// 1280 " returns "1280"; the result is null if the key is absent.
    /// </summary>
    private static string? Get(IEnumerable<string> lines, string key)
    {
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.StartsWith(';') || !t.Contains('=')) continue;
            int i = t.IndexOf('=');
            if (t[..i].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return t[(i + 1)..].Trim();
        }
        return null;
    }

    // writes the five keys in place, appends the missing ones; every other line is kept as it is
    private bool TrySave()
    {
        // DisableBack is stored inverted from the backgrounds toggle.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Width"] = ((int)_width.Value).ToString(),
            ["Height"] = ((int)_height.Value).ToString(),
            ["DisableBack"] = _backgrounds.Checked ? "0" : "1",
            ["SimpleDamage"] = _simpleDamage.Checked ? "true" : "false",
            ["EnableFullScreenBorderless"] = _borderless.Checked ? "1" : "0",
        };
        try
        {
            var lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string> { "[Config]" };
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Count; i++)
            {
                var t = lines[i].Trim();
                if (t.StartsWith(';') || !t.Contains('=')) continue;
                var key = t[..t.IndexOf('=')].Trim();
                // Only the first occurrence of each key is rewritten, because done.Add fails for
                // repeats. The key keeps its spelling from the file, and the line is normalised to
                // key=value.
                if (values.TryGetValue(key, out var v) && done.Add(key)) lines[i] = $"{key}={v}";
            }
            if (!lines.Any(l => l.Trim().Equals("[Config]", StringComparison.OrdinalIgnoreCase))) lines.Insert(0, "[Config]");
            // Keys that were never found are added at the end of the file.
            lines.AddRange(values.Where(kv => !done.Contains(kv.Key)).Select(kv => $"{kv.Key}={kv.Value}"));
            // This creates the folder for a copy that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, lines);
            return true;
        }
        catch (Exception e)
        {
            // Any read or write failure is reported here, and the false result keeps the dialog
            // open.
            AzMessage.Show(this, "Couldn't save", $"Couldn't save {Path.GetFileName(_path)}:\n\n{e.Message}", AzKind.Error);
            return false;
        }
    }

    private void OpenInNotepad()
    {
        // The file is written from the current form values only when it does not exist yet. An
        // existing file opens as it is on disk, and if the save fails nothing opens.
        if (!File.Exists(_path) && !TrySave()) return;
        // The path is quoted so a folder name with spaces reaches Notepad as a single argument.
        try { Process.Start(new ProcessStartInfo("notepad.exe", $"\"{_path}\"") { UseShellExecute = false }); }
        catch (Exception e) { AzMessage.Show(this, "Couldn't open Notepad", e.Message, AzKind.Warning); }
    }

    private void PresetChanged()
    {
        // No selection, or the Custom entry, leaves the sizes untouched.
        if (_syncing || _preset.SelectedIndex < 0 || _preset.SelectedIndex >= Presets.Length) return;
        _syncing = true;
        // Setting the sizes fires WidthChanged and HeightChanged, but SyncPreset returns early
        // while _syncing is set.
        _width.Value = Presets[_preset.SelectedIndex].w;
        _height.Value = Presets[_preset.SelectedIndex].h;
        _syncing = false;
    }

    // preset follows whatever W/H currently shows, the extra last entry when nothing matches
    private void SyncPreset()
    {
        if (_syncing) return;
        // For example, 1920 x 1080 finds index 10, while 1920 x 1081 finds -1 and selects Custom.
        int i = Array.FindIndex(Presets, p => p.w == (int)_width.Value && p.h == (int)_height.Value);
        _syncing = true;
        _preset.SelectedIndex = i >= 0 ? i : Presets.Length;
        _syncing = false;
    }

    private void Section(string text, ref int y)
    {
        Controls.Add(new Label
        {
            Text = text.ToUpperInvariant(), Font = Theme.Px(11.5f, FontStyle.Bold), ForeColor = Theme.Sky,
            BackColor = Color.Transparent, AutoSize = true, Location = new Point(Pad, y),
        });
        // Each section label takes 24px before the next control.
        y += 24;
    }

    private static Label Small(string text, int x, int y) => new()
    {
        Text = text, ForeColor = Theme.Text2, Font = Theme.Px(12), BackColor = Color.Transparent, AutoSize = true, Location = new Point(x, y),
    };

    private void ForgetClicked(object? sender, EventArgs e)
    {
        ForgetRequested = true;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void SaveClicked(object? sender, EventArgs e)
    {
        if (TrySave())
        {
            // OK is set only after the file was written.
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    private void CancelClicked(object? sender, EventArgs e) => Close();

    private void NotepadClicked(object? sender, EventArgs e) => OpenInNotepad();

    private void ResetClicked(object? sender, EventArgs e)
    {
        // This deletes the whole ini, including keys this form never touches; a failed delete
        // shows its error and leaves the dialog open.
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (Exception ex)
        {
            AzMessage.Show(this, "Couldn't reset", $"Couldn't delete {Path.GetFileName(_path)}:\n\n{ex.Message}", AzKind.Error);
            return;
        }
        // With the file gone, the next time this dialog loads it falls back to defaultContent.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void PresetSelected(object? sender, EventArgs e) => PresetChanged();

    private void WidthChanged(object? sender, EventArgs e) => SyncPreset();

    private void HeightChanged(object? sender, EventArgs e) => SyncPreset();
}
