/*
 * Runs a borderless launcher window. Once it is shown, it checks for a newer launcher build, then
 * downloads a file manifest, hashes the local game files against it, and repairs any that differ
 * before Play is unlocked. Repair picks download sources by a speed probe, fetches small files six
 * at a time and large ones one by one, and classes each failure as a download error, a damaged
 * copy or an antivirus removal to choose the message and the retry path. SetVerifyState lays out
 * the bottom bar and mirrors it on the taskbar for every step, SetReadyMode switches the bar to
 * the ready state, and SetPlayEnabled gates every Play path through _filesVerified. Launching
 * writes a one-time login handoff and may swap an account's own config into the game folder for a
 * few seconds; a launch without a saved account hides the window and watches the game for an early
 * exit. Status polling, news, promo and usage reports run beside this on _lifetimeCts, which
 * closing the window cancels.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;


namespace CylaRen;

public sealed class MainForm : Form
{
    /// <summary>
    /// Per-account config copies live here, outside the game folder, one file per sanitised account
    /// name as built by AccountIniPath.
    /// </summary>
    private static readonly string AccountIniDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvleVik", "accountini");

    private const int WindowWidth = 724;
    private const int WindowHeight = 543;
    private const int HeaderH = 56;
    private const int BarTop = 463;      // 463 + 80 = 543: the bottom bar
    private const int Gutter = 16;
    private const int RightW = 232;
    private const int LeftW = 448;       // the banner/news column
    private const int RightX = 476;      // the account column
    /// <summary>
    /// Set once the first-download welcome has been shown, so a second large download in the same
    /// run skips the welcome and its move offer.
    /// </summary>
    private bool _welcomeShown;
    /// <summary>
    /// True only while RepairFilesAsync runs a first install; FormClosing asks before closing while
    /// it is set, and the launcher settings refuse a new check.
    /// </summary>
    private bool _installing;
    private bool _closeConfirmed;
    /// <summary>
    /// Bytes the current repair needs, kept for the install_abort report sent when the user closes
    /// mid-install.
    /// </summary>
    private long _installNeed;
    /// <summary>
    /// Last progress value strictly between 0 and 1; the close prompt shows it as a whole percent,
    /// e.g. 0.4372 becomes 43%.
    /// </summary>
    private float _lastFraction;
    /// <summary>
    /// The card spans x 476 to 708 and y 68 to 134; its bottom anchors the account list 10 pixels
    /// below.
    /// </summary>
    private static readonly Rectangle ServerCard = new(RightX, 68, RightW, 66);
    private static readonly Color OnlineGreen = Theme.GreenDot;
    private static readonly Color OfflineRed = Theme.Red;
    /// <summary>
    /// Three-part version such as "1.4.2", or "0.0.0" when the assembly carries none; compared with
    /// the server's version and sent with every report.
    /// </summary>
    private static readonly string AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    // Registered message that brings this window back to the front.
    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);
    /// <summary>
    /// RegisterWindowMessageW gives the same id in every process that registers this name and 0 on
    /// failure, which is why WndProc checks for 0 before comparing.
    /// </summary>
    internal static readonly uint ShowMeMessage = RegisterWindowMessageW("FensaRo.Launcher.ShowMe");

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.Style |= 0x000A0000; // WS_MINIMIZEBOX | WS_SYSMENU: taskbar entry, minimize works
            return cp;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (ShowMeMessage != 0 && m.Msg == ShowMeMessage)
        {
            // Marks the window as brought back on purpose, so a launch still waiting in
            // LaunchGameAsync does not close the launcher afterwards.
            _reopenedByUser = true;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
            // Bringing the window back re-enables Play only in the ready state: not while a check,
            // a repair or an update runs, nor after one failed.
            if (_readyMode) SetPlayEnabled(true);
            // The registered message is consumed here and never reaches the base window procedure.
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Settings, the install id and the saved accounts are read once while the form is constructed;
    /// the account list is later handed this same _accounts list.
    /// </summary>
    private readonly LauncherSettings _settings = LauncherSettings.Load();
    private readonly ServerClient _serverClient = new();
    private readonly string _gameRoot = AppContext.BaseDirectory;
    private readonly string _installId = InstallId.Get();
    /// <summary>
    /// Restarted for each repair; its elapsed minutes go into the install_abort report.
    /// </summary>
    private readonly Stopwatch _installClock = new();
    private List<SavedAccount> _accounts = AccountStore.Load();
    private List<NewsItem> _events = [];
    private List<NewsItem> _news = [];
    /// <summary>
    /// Manifest of the last successful download, re-checked by LaunchGameAsync before each launch;
    /// it stays empty until a verification has parsed one with entries.
    /// </summary>
    private List<ManifestEntry> _lastManifest = [];
    /// <summary>
    /// Run by the Retry link and by the main button in Update mode; SetVerifyState replaces it on
    /// every call, with RunVerificationAsync as the default.
    /// </summary>
    private Func<Task> _retryAction = () => Task.CompletedTask;
    /// <summary>
    /// Lets only one single-file hash check of a freshly downloaded file run at a time while small
    /// files download in parallel.
    /// </summary>
    private readonly SemaphoreSlim _verifyLock = new(1, 1);
    /// <summary>
    /// Cancelled in FormClosing; network calls, delays and verifications take its token, so closing
    /// the window ends them with OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private readonly System.Windows.Forms.Timer _statusTimer = new();

    // Startup verification.
    private Label _verifyTitle = null!, _verifyDetail = null!, _verifyFooter = null!;
    private ProgressBarLite _verifyBar = null!;
    private Label _verifyPercent = null!;
    private TextLink _retryLink = null!;
    private PlayButton _playButton = null!;
    /// <summary>
    /// True while the main button shows Update and runs _retryAction instead of launching the game.
    /// </summary>
    private bool _primaryIsRetry;
    /// <summary>
    /// Starting at -1, outside every real value, guarantees that the first SetVerifyState call
    /// reaches the taskbar.
    /// </summary>
    private int _tbState = -1, _tbStep = -1;   // last taskbar state/step sent, to avoid redundant calls
    /// <summary>
    /// The gate for every Play path: LaunchGameAsync, PlayAll and the per-account Play all do
    /// nothing while it is false.
    /// </summary>
    private bool _filesVerified;

    // Server status card and its neighbors.
    private Label _statusDot = null!, _statusText = null!, _playersText = null!, _playersSub = null!;
    private NavLink _defenderLink = null!;
    private NavLink _donateLink = null!;
    private readonly List<NavLink> _navLinks = [];
    private readonly ToolTip _tip = new();
    private HeroBanner _banner = null!;
    private FeedList _feed = null!;
    private AccountList _accountList = null!;
    /// <summary>
    /// A second click on Play all while a run is active only sets _playAllStop; PlayAll checks it
    /// before each account.
    /// </summary>
    private bool _playAllRunning, _playAllStop;
    private bool _feedsLoaded;
    /// <summary>
    /// True while the bottom bar shows the ready state; WndProc re-enables Play only then.
    /// </summary>
    private bool _readyMode;
    private readonly Image _logo = LoadEmbedded("logo.png");
    /// <summary>
    /// Set when the registered message brings the window back; LaunchGameAsync closes the launcher
    /// after a launch only while this is still false.
    /// </summary>
    private bool _reopenedByUser;
    /// <summary>
    /// Bytes reused from old copies by chunk patching, summed across repairs and sent in the
    /// install_done report.
    /// </summary>
    private long _reusedBytes;
    /// <summary>
    /// Automatic retry countdowns after download failures; capped at 8 and reset to 0 after a fully
    /// successful repair.
    /// </summary>
    private int _autoRetries;
    /// <summary>
    /// Incremented by each RunVerificationAsync call; a countdown compares its own copy against it
    /// and stops once a newer run has started.
    /// </summary>
    private int _verifyGen;

    // Paths that couldn't be repaired, with the reason.
    private enum RepairFailure { None, Download, Damaged, RemovedByAntivirus }
    /// <summary>
    /// Cleared at the start of each repair and filled with one entry per file that ended in
    /// failure; it drives the error branch, the log file and the repair_failed report.
    /// </summary>
    private readonly List<(string Path, RepairFailure Kind)> _repairFailures = [];
    private string _readyText = "";
    /// <summary>
    /// Counts consecutive launches in which the game exited within the one-minute watch; a launch
    /// that keeps running resets it to 0.
    /// </summary>
    private int _earlyExitsInARow;
    /// <summary>
    /// Written as the main ini backup when the game folder has no ini, and passed to the settings
    /// dialogs as starting text.
    /// </summary>
    private const string DefaultGameConfig =
        "[Config]\n;width of screen - min 1024\nWidth=1024\n;height of screen - min 720\nHeight=720\n" +
        "\n;Toggle backgrounds 0 - ON : 1 - OFF\nDisableBack=0\n" +
        "\n;enable or disables simple damage unit skin(true - Enabled or false - Disabled)\nSimpleDamage=true";

    public MainForm()
    {
        Text = "FensaRo Launcher";
        // Runs first, so any backup left from an earlier run in which an account's ini was swapped
        // in is copied back before anything reads the game's ini.
        RestoreMainIni();
        ClientSize = new Size(WindowWidth, WindowHeight);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        AutoScaleMode = AutoScaleMode.None;

        LoadEmbeddedAssets();
        // Applied on Load, when Width and Height already hold the size set from ClientSize.
        Load += (_, _) => ApplyRoundedRegion();
        BuildHeader();
        BuildBody();
        BuildBottomBar();

        // The setting is in seconds, e.g. 30 gives a 30000 ms tick.
        _statusTimer.Interval = _settings.StatusPollSeconds * 1000;
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();

        // Order matters: the splash closes, status is awaited, news and promo start without being
        // awaited, then the update check runs. Verification runs only when no update started and
        // AutoUpdate is on; with AutoUpdate off, Play is enabled without any file check.
        Shown += async (_, _) =>
        {
            Splash.Close();
            TopMost = true;   // bring to front above the closing splash
            TopMost = false;
            Activate();
            _statusTimer.Start();
            await RefreshStatusAsync();
            _ = LoadNewsAsync();
            _ = LoadPromoAsync();
            if (await CheckForUpdateAsync()) return; // updating now, verification happens after the restart

            if (!_settings.AutoUpdate)
            {
                SetReadyMode(true, "✔ Ready to play!");
                SetPlayEnabled(true);
                return;
            }
            await RunVerificationAsync();
        };

        FormClosing += (_, e) =>
        {
            // Only a user close during a first install prompts; other close reasons, such as
            // Application.Exit after an update, pass straight through.
            if (_installing && !_closeConfirmed && e.CloseReason == CloseReason.UserClosing)
            {
                var pct = (int)(_lastFraction * 100);
                // AzMessage.Show returns the button index: 1 is "Close anyway", and any other
                // answer cancels the close and minimizes the window instead.
                if (AzMessage.Show(this, "Stop the install?",
                    $"FensaRo is {pct}% downloaded.\n\n" +
                    "Keep downloading: the launcher goes to your taskbar and tells you when the game is ready.\n" +
                    "Close anyway: next time you open the launcher, the download continues where it stopped.",
                    AzKind.Warning, "Keep downloading", "Close anyway") == 1)
                {
                    _closeConfirmed = true;
                    // The abort report runs on a pool thread and is waited for up to 4 seconds so
                    // it can be sent before the process ends; any error is ignored.
                    try { Task.Run(() => SendReportAsync("install_abort", new
                    {
                        percent = pct, minutes = (int)_installClock.Elapsed.TotalMinutes, needBytes = _installNeed
                    })).Wait(4000); }
                    catch { }
                }
                else
                {
                    e.Cancel = true;
                    WindowState = FormWindowState.Minimized;
                    return;
                }
            }
            // Stops pending downloads, delays and launch watchers before the form is disposed.
            _lifetimeCts.Cancel();
            _statusTimer.Stop();
        };

        Resize += (_, _) =>
        {
            // Repaints all child controls after the window comes back from minimized.
            if (WindowState != FormWindowState.Minimized) Invalidate(true);
        };
    }

    private void ApplyRoundedRegion()
    {
        // A 14-pixel corner radius, matched by the border path drawn in OnPaint.
        using var path = UiPaint.RoundedRect(new Rectangle(0, 0, Width, Height), 14);
        Region = new Region(path);
    }

    private void LoadEmbeddedAssets()
    {
        using var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CylaRen.Resources.icon.ico");
        // A missing icon resource leaves the default icon in place; the same holds for the arrow
        // cursor below.
        if (iconStream != null) Icon = new Icon(iconStream);
        var arrow = LoadEmbeddedCursor("maplestory.cur");
        if (arrow != null) Cursor = arrow;
        // Only cursors that actually loaded are passed on, so CursorAnimator may get fewer than
        // four frames, or none.
        CursorAnimator.Init([.. new[] { "link_cur1.cur", "link_cur2.cur", "link_cur3.cur", "link_cur4.cur" }
            .Select(LoadEmbeddedCursor).Where(c => c != null).Select(c => c!)]);
    }

    // Writes the embedded .cur to a temp file and loads it from there.
    private static Cursor? LoadEmbeddedCursor(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CylaRen.Resources." + name);
        if (stream == null) return null;
        // One fixed temp name per resource; FileMode.Create overwrites it on each start.
        var temp = Path.Combine(Path.GetTempPath(), "evlevik-launcher-" + name);
        try
        {
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write)) stream.CopyTo(fs);
            // LoadCursorFromFile takes a file path, not a stream, hence the temp copy; a zero
            // handle or any exception returns null.
            var handle = LoadCursorFromFile(temp);
            return handle != IntPtr.Zero ? new Cursor(handle) : null;
        }
        catch { return null; }
    }

    private static Image LoadEmbedded(string name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CylaRen.Resources." + name);
        // A missing resource yields a 1 by 1 bitmap, so callers can draw it without null checks.
        if (stream == null) return new Bitmap(1, 1);
        using var image = Image.FromStream(stream);
        // Copying into a new Bitmap detaches the pixels from the stream, which is disposed on
        // return; an image from Image.FromStream needs its stream to stay open.
        return new Bitmap(image);
    }

    private void BuildHeader()
    {
        // Only left-button presses in the top 56 pixels, the header, start a window drag.
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left && e.Y < HeaderH) DragMove(); };

        // Nav buttons left to right; the icon buttons on the right are close, minimize and settings.
        int x = 148;
        // Places each link at the running x, then advances x by the link's width plus 2, so links
        // line up from x 148 in call order; each also goes into _navLinks for ApplyPromo to lay
        // out again.
        NavLink Nav(string text, string glyph, Color color, Action click)
        {
            var link = new NavLink { Text = text, Glyph = glyph, GlyphColor = color, Height = 30, Location = new Point(x, 13) };
            link.FitWidth();
            link.Click += (_, _) => click();
            Controls.Add(link);
            _navLinks.Add(link);
            x += link.Width + 2;
            return link;
        }
        Nav("Discord", Theme.GChat, Color.FromArgb(139, 156, 255), () => OpenUrl(_settings.DiscordUrl)).IconImage
            = LoadEmbedded("discord@2x.png");
        Nav("Vote", Theme.GVote, Theme.Sky, () => OpenUrl(_settings.VoteUrl));
        // Declared before assignment so the click lambda can pass the link itself as the menu
        // anchor.
        NavLink donate = null!;
        donate = Nav("Donate", Theme.GHeart, Theme.Amber, () => OpenDonate(donate));
        _donateLink = donate;
        _defenderLink = Nav("Defender exclusion", Theme.GShield, Theme.Amber, () => AddDefenderExclusion());
        // Colours the shield from the saved exclusion state right away.
        UpdateDefenderLink();

        // Close, minimize and settings, placed right to left.
        int hx = 708;
        // Each 30-pixel button is placed leftward from x 708 with a 6-pixel gap: close at 678,
        // minimize at 642, settings at 606. ApplyPromo uses that 606 as the limit for the link
        // row.
        foreach (var (glyph, act) in new (string, Action)[] { (Theme.GClose, Close), (Theme.GMin, () => WindowState = FormWindowState.Minimized), (Theme.GSettings, OpenLauncherSettings) })
        {
            var btn = new NavLink { Glyph = glyph, IconOnly = true, Size = new Size(30, 30) };
            hx -= btn.Width;
            btn.Location = new Point(hx, 13);
            hx -= 6;
            btn.Click += (_, _) => act();
            Controls.Add(btn);
        }
    }

    // Chip tint: amber when no exclusion is saved yet, green once this launcher has added one.
    private void UpdateDefenderLink()
    {
        // Called again after every attempt to add an exclusion, so the colour follows the latest
        // result.
        _defenderLink.GlyphColor = DefenderExclusion.IsAdded(_gameRoot) ? Theme.Green : Theme.Amber;
        _defenderLink.Invalidate();
    }

    // Lets the borderless window be dragged by its header.
    private void DragMove()
    {
        // Releasing the mouse capture first lets the system treat the following message as a press
        // on a title bar and run its own move loop.
        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, 0); // WM_NCLBUTTONDOWN, HTCAPTION
    }

    private void BuildBody()
    {
        // Left column: the banner is 198 high from y 68, and the feed runs from y 276 to 453, 10
        // pixels above the bottom bar at 463.
        _banner = new HeroBanner { Bounds = new Rectangle(Gutter, 68, LeftW, 198) };
        _feed = new FeedList
        {
            Bounds = new Rectangle(Gutter, 276, LeftW, 177),
            ViewAll = () => OpenUrl(_settings.AllNewsUrl)
        };
        Controls.Add(_banner);
        Controls.Add(_feed);

        // Server card
        _statusDot = new Label { Text = "●", Font = Theme.Px(12), ForeColor = Theme.Text3, BackColor = Color.Transparent, AutoSize = true, Location = new Point(ServerCard.X + 11, ServerCard.Y + 9) };
        _statusText = new Label { Text = "Checking server…", Font = Theme.Px(12.5f), ForeColor = Theme.Text2, BackColor = Color.Transparent, AutoSize = true, Location = new Point(ServerCard.X + 27, ServerCard.Y + 9) };
        _playersText = new Label { Text = "—", Font = Theme.Heading(22), ForeColor = Color.White, BackColor = Color.Transparent, AutoSize = true, Location = new Point(ServerCard.X + 10, ServerCard.Y + 29) };
        _playersSub = new Label { Text = "players online", Font = Theme.Px(12.5f), ForeColor = Theme.Text2, BackColor = Color.Transparent, AutoSize = true };
        Controls.Add(_statusDot);
        Controls.Add(_statusText);
        Controls.Add(_playersText);
        Controls.Add(_playersSub);
        // Called after the labels are created because the caption's position depends on the size
        // of the player count.
        PlacePlayersSub();

        // Game settings opens the game's own graphics config.
        var gameSettings = new AzButton
        {
            Text = "Game settings", Glyph = Theme.GSliders, GlyphColor = Theme.Sky,
            Bounds = new Rectangle(RightX, 417, RightW, 36)
        };
        gameSettings.Click += (_, _) => OpenGameConfig();
        Controls.Add(gameSettings);

        // Fills the right column between the server card and the Game settings button: y 144,
        // height 417 - 10 - 144 = 263.
        _accountList = new AccountList
        {
            Bounds = new Rectangle(RightX, ServerCard.Bottom + 10, RightW, gameSettings.Top - 10 - (ServerCard.Bottom + 10)),
            Accounts = _accounts,
            HasCustom = a => File.Exists(AccountIniPath(a)),
            PlayAs = a => { if (_filesVerified) LaunchGame(a); },
            Settings = a => OpenAccountConfigAsync(a),
            Add = () => { _ = AddAccountAsync(); },
            PlayAll = () => { if (_playAllRunning) _playAllStop = true; else _ = PlayAll(); }
        };
        Controls.Add(_accountList);
    }

    private void PlacePlayersSub()
    {
        // Puts the caption right of the count, with its bottom 4 pixels above the count's bottom,
        // so the small text lines up with the large digits.
        _playersSub.Location = new Point(
            _playersText.Right + 2,
            _playersText.Bottom - _playersSub.PreferredHeight - 4);   // align caps
    }


    private void BuildBottomBar()
    {
        int barR = 508;                                  // 16px from the window edge
        // The text column spans x 20 to 488: 508 - 20 - 20 = 468 pixels.
        int barW = barR - 20 - 20;
        int playW = 200;

        _playButton = new PlayButton
        {
            Bounds = new Rectangle(barR, BarTop + 14, playW, 52),
            Clickable = false
        };
        // In Update mode the click runs the stored retry action; otherwise it launches the game
        // with no saved account.
        _playButton.Click += (_, _) =>
        {
            if (_primaryIsRetry) _ = _retryAction();
            else LaunchGame();
        };

        // Title and percent share one line, the bar sits under them, then the detail
        // line with the footer beside it.
        _verifyTitle = new Label
        {
            Text = "Starting up…", Font = Theme.Px(14, FontStyle.Bold), ForeColor = Color.White,
            BackColor = Color.Transparent, AutoSize = false, AutoEllipsis = true,
            Bounds = new Rectangle(20, BarTop + 13, barW - 60, 22), UseMnemonic = false
        };
        // The percent takes the last 60 pixels of the title line, x 428 to 488, right-aligned.
        _verifyPercent = new Label
        {
            Text = "", Font = Theme.Px(13), ForeColor = Theme.Text2, BackColor = Color.Transparent,
            AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
            Bounds = new Rectangle(20 + barW - 60, BarTop + 13, 60, 22)
        };
        // The 8-pixel bar sits at y 502, under the title line.
        _verifyBar = new ProgressBarLite { Bounds = new Rectangle(20, BarTop + 39, barW, 8) };
        // The detail takes 55% of the column: 468 * 55 / 100 = 257 pixels.
        _verifyDetail = new Label
        {
            Text = "", Font = Theme.Px(12), ForeColor = Theme.Text3, BackColor = Color.Transparent,
            AutoSize = false, AutoEllipsis = true,
            Bounds = new Rectangle(20, BarTop + 52, barW * 55 / 100, 18), UseMnemonic = false
        };
        // The footer fills the rest after a 6-pixel gap: x 20 + 257 + 6 = 283, width 468 - 257 - 6
        // = 205.
        _verifyFooter = new Label
        {
            Text = "", Font = Theme.Px(12), ForeColor = Theme.Text3, BackColor = Color.Transparent,
            AutoEllipsis = true, AutoSize = false, TextAlign = ContentAlignment.TopRight,
            UseMnemonic = false,
            Bounds = new Rectangle(20 + barW * 55 / 100 + 6, BarTop + 52, barW - barW * 55 / 100 - 6, 18)
        };
        // Hidden until SetVerifyState offers a retry; it is positioned there each time.
        _retryLink = new TextLink { Text = "Retry", Font = Theme.Px(12.5f, FontStyle.Bold), ForeColor = Theme.Sky, Visible = false };
        // Runs whatever action the latest SetVerifyState call stored.
        _retryLink.Click += async (_, _) => await _retryAction();

        Controls.Add(_verifyTitle);
        Controls.Add(_verifyPercent);
        Controls.Add(_verifyBar);
        Controls.Add(_verifyDetail);
        Controls.Add(_verifyFooter);
        Controls.Add(_retryLink);
        Controls.Add(_playButton);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Banner, account list and play button are themed child controls of
        // their own; this paints the shell around them and the server card.
        var g = e.Graphics;
        Theme.Smooth(g);
        // A one-pixel rule at y 55 closes off the header.
        using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, 0, HeaderH - 1, WindowWidth, HeaderH - 1);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // The logo is drawn 50 pixels high and its width scales with the image's aspect ratio,
        // e.g. a 400 by 200 image draws 100 wide; (56 - 50) / 2 puts it 3 pixels from the top.
        float logoH = 50, logoW = logoH * _logo.Width / _logo.Height;
        g.DrawImage(_logo, 12, (HeaderH - logoH) / 2, logoW, logoH);

        Theme.Card(g, ServerCard);

        // Play line: bar fill, rule above
        using (var fill = new SolidBrush(Theme.BarBg)) g.FillRectangle(fill, 0, BarTop, WindowWidth, WindowHeight - BarTop);
        // A rule along the top of the bottom bar at y 463.
        using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, 0, BarTop, WindowWidth, BarTop);

        using var borderPen = new Pen(Theme.Border2);
        // One pixel smaller than the window, so the border falls inside the rounded region set in
        // ApplyRoundedRegion.
        using var path = UiPaint.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 14);
        g.DrawPath(borderPen, path);

        // Base painting runs after the shell has been drawn.
        base.OnPaint(e);
    }

    // Donate button: no saved account → the site's donate page; one account → straight
    // to the site signed in; several → pick which to log in as.
    private string DonateUrl => _settings.BaseUrl + "/?base=main&page=donate";

    private void OpenDonate(Control anchor)
    {
        // No saved account opens the plain donate page, and a single account logs in without
        // asking.
        if (_accounts.Count == 0) { OpenUrl(DonateUrl); return; }
        if (_accounts.Count == 1) { _ = OpenDonateAsAsync(_accounts[0]); return; }
        var menu = new ContextMenuStrip { Renderer = new DarkMenuRenderer(), Font = Theme.Px(13), ShowImageMargin = false };
        foreach (var acc in _accounts)
            menu.Items.Add(acc.Name, null, (_, _) => _ = OpenDonateAsAsync(acc));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Other account (log in on the site)", null, (_, _) => OpenUrl(DonateUrl));
        // Disposal is posted with BeginInvoke so it runs after the Closed handler has returned.
        menu.Closed += (_, _) => BeginInvoke(() => menu.Dispose());
        // Opens just below the anchor link, 4 pixels under its bottom edge.
        menu.Show(anchor, new Point(0, anchor.Height + 4));
    }

    // Logs in on the website with the saved account (one-use token)
    // and opens the donate page already signed in.
    private async Task OpenDonateAsAsync(SavedAccount account)
    {
        var token = await _serverClient.GetWebLoginTokenAsync(_settings.AuthUrl, account.Key, _lifetimeCts.Token);
        if (IsDisposed) return;
        // A failed token request (null) falls back to the plain page, where the user signs in on
        // the site.
        OpenUrl(token != null ? DonateUrl + "&autologin=" + token : DonateUrl);
    }

    private async Task RefreshStatusAsync()
    {
        var status = await _serverClient.GetStatusAsync(_settings.StatusUrl, _lifetimeCts.Token);
        if (IsDisposed) return;
        // Offline shows a dash instead of a count. The count is formatted with "N0", e.g. 1234
        // shows as "1,234" in an English culture, and exactly 1 uses the singular caption.
        _statusDot.ForeColor = status.Online ? OnlineGreen : OfflineRed;
        _statusText.Text = status.Online ? "Server online" : "Server offline";
        _playersText.Text = status.Online ? status.Players.ToString("N0") : "—";
        _playersSub.Text = status.Online ? (status.Players == 1 ? "player online" : "players online") : "check Discord for news";
        // Runs again because the caption's position follows the new width of the count.
        PlacePlayersSub();
    }

    // True when a newer build is being installed (the launcher restarts after the swap).
    private async Task<bool> CheckForUpdateAsync()
    {
        // A null result means no check was possible, and the current build keeps running.
        var info = await _serverClient.GetLatestVersionAsync(_settings.VersionUrl, _lifetimeCts.Token);
        if (info == null) return false; // offline, server down, or no version file yet

        // Only move forward: never back to an older build.
        if (Version.TryParse(info.Version, out var latest) && Version.TryParse(AppVersion, out var current)
                ? latest <= current
                : info.Version == AppVersion) return false;

        // Reaching here means the server's build is newer: "1.2.10" beats "1.2.9" because both
        // parse as versions; when either fails to parse, any differing string counts as newer. The
        // update then runs in the background while true is returned.
        SetPlayEnabled(false);
        _ = PerformUpdateAsync(info);
        return true;
    }

    private async Task PerformUpdateAsync(LauncherVersionInfo info)
    {
        SetVerifyState("⬇", "Downloading update…", "", 0f, "", false);
        var currentExe = Process.GetCurrentProcess().MainModule!.FileName;
        // The new build is downloaded next to the running executable with ".new" appended, and
        // both paths go to LauncherUpdater.
        var newExePath = currentExe + ".new";

        var progress = new Progress<DownloadProgress>(p =>
        {
            // The fraction stays 0 while the total size is unknown.
            float f = p.TotalBytes > 0 ? (float)p.BytesDownloaded / p.TotalBytes : 0;
            float mb = p.BytesDownloaded / 1024f / 1024f;
            SetVerifyState("⬇", "Downloading update…", "", f, $"{mb:0.0} MB downloaded", false);
        });

        if (!await _serverClient.DownloadFileAsync(info.Url, newExePath, progress, _lifetimeCts.Token))
        {
            // A retry text starting with "Update" turns the main button into Update, and the retry
            // repeats this method with the same version info.
            SetVerifyState("⚠", "Update download failed.", "Check your connection and try again.", 0f, "", true, true,
                retryText: "Update now", retryAction: () => PerformUpdateAsync(info));
            return;
        }

        string hash;
        try
        {
            using var stream = File.OpenRead(newExePath);
            using var sha256 = SHA256.Create();
            // The lowercase hex digest is compared case-insensitively with the published hash.
            hash = Convert.ToHexString(await sha256.ComputeHashAsync(stream, _lifetimeCts.Token)).ToLowerInvariant();
        }
        catch { hash = ""; }
        // A read or hashing error leaves an empty hash here; on a mismatch the download is
        // deleted, so no unchecked build reaches the swap.
        if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(newExePath);
            SetVerifyState("⚠", "Update verification failed.", "The download didn't match — try again.", 0f, "", true, true,
                retryText: "Update now", retryAction: () => PerformUpdateAsync(info));
            return;
        }

        SetVerifyState("✔", "Update ready — restarting…", "", 1f, "", false);
        LauncherUpdater.LaunchSwapAndRestart(currentExe, newExePath);
        await Task.Delay(400);
        Application.Exit();
    }

    // ==================================================================
    // Startup verification (the "verify" half of the single-button model)
    // ==================================================================
    
    private async Task RunVerificationAsync()
    {
        // The generation number lets an older run's retry countdown notice that a newer run has
        // begun.
        int gen = ++_verifyGen;
        SetPlayEnabled(false);
        SetVerifyState("⏳", "Contacting server…", "Downloading the file list…", 0f, "", false);

        var raw = await _serverClient.DownloadManifestAsync(_settings.FullManifestUrl, _lifetimeCts.Token);
        if (raw == null)
        {
            // Uses the default retry action, so Retry runs this method again.
            SetVerifyState("⚠", "Can't reach the server.", "Check your connection and try again.", 0f, "", true, true);
            return;
        }

        var manifest = FileVerifier.ParseManifest(raw);
        if (manifest.Count == 0)
        {
            SetVerifyState("⚠", "File list is empty.", "Contact staff if this keeps happening.", 0f, "", true, true);
            return;
        }

        // Stored only when it has entries, so the pre-launch check in LaunchGameAsync never
        // compares against an empty list.
        _lastManifest = manifest;
        var verifier = new FileVerifier(_gameRoot);

        var progress = new Progress<VerifyProgress>(p =>
        {
            float f = p.Total == 0 ? 0 : (float)p.Checked / p.Total;
            SetVerifyState("⏳", "Checking your files…", p.CurrentFile, f, $"Checked {p.Checked} / {p.Total} files", false);
        });

        try
        {
            var results = await verifier.VerifyAsync(manifest, progress, _lifetimeCts.Token);
            // Every status other than Ok, whether missing or different, goes to repair.
            var bad = results.FindAll(r => r.Status != VerifyStatus.Ok);

            if (bad.Count == 0)
            {
                SetVerifyState("✔", "All files verified!", "Everything is up to date. You're ready to play!", 1f,
                    $"{results.Count} files checked — all clear", false);
                SetReadyMode(true, "✔ Files verified — ready to play!");
                SetPlayEnabled(true);
                return;
            }

            // Repair: download each bad file, verify its hash.
            var byPath = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
            // Later duplicates of a path replace earlier ones, matched case-insensitively.
            foreach (var m in manifest) byPath[m.RelativePath] = m;
            // Disk room against the real work, before the long download.
            long needBytes = 0, missingBytes = 0;
            // needBytes sums the manifest sizes of all bad files; missingBytes counts only missing
            // ones, which decides whether this is a first install.
            foreach (var r in bad)
                if (byPath.TryGetValue(r.RelativePath, out var m))
                {
                    needBytes += m.Size;
                    if (r.Status == VerifyStatus.Missing) missingBytes += m.Size;
                }
            var folderKind = InstallFolder.Check(_gameRoot);
            long free = InstallFolder.FreeBytes(_gameRoot);
            // 2L << 30 is 2 GiB: at least that much missing data counts as a first install.
            bool firstInstall = missingBytes >= 2L << 30;
            // The check needs the bad files' size plus 512 MiB, e.g. 6 GiB to fetch requires 6.5
            // GiB free; a negative free value skips it.
            if (free >= 0 && free < needBytes + (512L << 20))
            {
                SendReport("disk_full", new { needBytes, freeBytes = free, files = bad.Count });
                var drive = Path.GetPathRoot(Path.GetFullPath(_gameRoot));
                // Only a first install offers a move; if it is accepted, a moved copy takes over
                // and this run ends.
                if (firstInstall && OfferMove(
                    $"There isn't enough room on {drive} ({InstallFolder.Gb(free)} free, the game needs {InstallFolder.Gb(needBytes)}).", needBytes)) return;
                SetVerifyState("✖", "Not enough disk space.",
                    $"Need {InstallFolder.Gb(needBytes + (512L << 20))} free on {drive}, you have {InstallFolder.Gb(free)}.", 0f, "", true, true);
                Msg(this,
                    $"The game needs {InstallFolder.Gb(needBytes)} more on {drive} (plus a little room to work), but only {InstallFolder.Gb(free)} is free.\n\n" +
                    "Free up space (or move the game folder to another drive) and click Retry.",
                    "Not enough disk space", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // First big download only (one welcome message per launcher run): explain it in
            // plain words. Later repairs run silently.
            if (firstInstall && !_welcomeShown)
            {
                // A non-default folder kind gets the move offer first, worded by
                // InstallFolder.Explain; accepting ends this run.
                if (folderKind != default
                    && OfferMove(InstallFolder.Explain(folderKind), needBytes)) return;
                _welcomeShown = true;
                SendReport("install_start", new { needBytes, freeBytes = free, folderId = folderKind.ToString(), files = bad.Count });
                // Integer estimates: 6 GiB is 6144 MiB, / 12 = 512 s, / 60 = 8 min; at 3 MiB/s,
                // 2048 s gives 34 min. Both are at least 1.
                long minFast = Math.Max(1, needBytes / (12L << 20) / 60); // 100 Mbit = 12.5 MB/s
                long minSlow = Math.Max(1, needBytes / (3L << 20) / 60);  // 25 Mbit = 3 MB/s
                var driveWarn = folderKind == default
                    ? "" : "\n\n⚠ " + InstallFolder.Explain(folderKind) +
                           " Best: close the launcher, move the folder to e.g. C:\\Games\\FensaRo and start it from there.";
                // A slow estimate of 90 minutes or more prints as hours with one decimal, e.g. 120
                // min shows as "2.0 hours".
                Msg(this,
                    $"Welcome to FensaRo!\n\nThe game will now download {InstallFolder.Gb(needBytes)}. That takes about {minFast} min on " +
                    $"a fast connection (100 Mbit) up to {(minSlow >= 90 ? $"{minSlow / 60.0:0.0} hours" : $"{minSlow} min")} on a slower one. This only happens once.\n\n" +
                    "• Your PC won't go to sleep while it downloads.\n" +
                    "• You can close the launcher at any time: it continues where it stopped.\n" +
                    "• The taskbar icon shows the progress and flashes when the game is ready." + driveWarn,
                    "First-time download", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Asked right after the welcome, before the first big download starts.
                OfferDefenderExclusionOnce();
            }

            var repairClock = Stopwatch.StartNew();
            // _installing is true only for a first install, and the finally block clears it even
            // when the repair throws.
            _installing = firstInstall;
            _installNeed = needBytes;
            _lastFraction = 0;
            _installClock.Restart();
            int repaired;
            try
            {
                // KeepAwake exists only for the duration of the repair call.
                using var keepAwake = new KeepAwake(); // display may sleep, the computer may not
                repaired = await RepairFilesAsync(verifier, manifest, bad, _lifetimeCts.Token);
            }
            finally
            {
                _installing = false;
            }

            // The taskbar flash and tray notice are only for fully successful repairs of at least
            // 500 MiB.
            if (repaired == bad.Count && needBytes >= 500L << 20) NotifyReady(bad.Count);
            if (repaired == bad.Count && firstInstall)
                SendReport("install_done", new { needBytes, seconds = (long)repairClock.Elapsed.TotalSeconds, reusedBytes = _reusedBytes });

            if (repaired != bad.Count)
            {
                // Lists each failed path with its reason; antivirus names are added only when a
                // removal is among them, and process names only when any are running.
                SendReport("repair_failed", new
                {
                    failed = _repairFailures.ConvertAll<object>(f => new { path = f.Path, reason = f.Kind.ToString() }),
                    files = bad.Count, needBytes, freeBytes = free, folderId = folderKind.ToString(), firstInstall,
                    avNames = _repairFailures.Exists(f => f.Kind == RepairFailure.RemovedByAntivirus)
                        ? AntivirusHelp.ReportNames() : null,
                    repairSeconds = (long)repairClock.Elapsed.TotalSeconds,
                    runningProcesses = RunningGameProcesses() is { Length: > 0 } running ? running : null
                });
            }

            if (repaired == bad.Count)
            {
                SetVerifyState("✔", "All files verified!", "Everything is up to date. You're ready to play!", 1f,
                    $"{results.Count} checked — {bad.Count} updated", false);
                SetReadyMode(true, $"✔ {bad.Count} file(s) updated — ready to play!");
                SetPlayEnabled(true);
                _autoRetries = 0;
            }
            else
            {
                int failed = _repairFailures.Count;
                // Names of at most three failed files, then a count, e.g. five failures give "a,
                // b, c +2 more".
                var names = string.Join(", ", _repairFailures.ConvertAll(f => Path.GetFileName(f.Path)).GetRange(0, Math.Min(3, failed)))
                            + (failed > 3 ? $" +{failed - 3} more" : "");
                var summary = $"Couldn't update {bad.Count - repaired}/{bad.Count} file(s).";
                WriteRepairLog();
                // One branch is chosen, in this order: game processes still running, antivirus
                // removal, every file damaged, then download errors with automatic retries.
                var running = RunningGameProcesses();
                if (running.Length > 0)
                {
                    SetVerifyState("✖", summary, "Close " + running + " and retry.", 1f, "", true, true);
                    // Index 0 is "Close game & update"; only then are the processes ended and a
                    // fresh verification started.
                    if (AzMessage.Show(this, "Close the game to update", names + " can't be updated because " + running + " is still running." +
                        "\n\nClose game & update: closes every FensaRo game window (also your other accounts) and updates right away." +
                        "\nYour characters are saved by the server, but finish trades or shop sales first.",
                        AzKind.Warning, "Close game & update", "Cancel") == 0)
                    {
                        CloseGameProcesses();
                        _ = RunVerificationAsync();
                    }
                }
                else if (_repairFailures.Exists(f => f.Kind == RepairFailure.RemovedByAntivirus))
                {
                    // The download arrived and the antivirus already took it away.
                    // The exclusion is the one-click fix.
                    SetVerifyState("✖", summary, "Blocked by your antivirus.", 1f, "", true, true,
                        retryText: "Add Defender exclusion & retry",
                        retryAction: async () => { if (AddDefenderExclusion()) await RunVerificationAsync(); });
                    // AntivirusHelp gets the exclusion as a callback; a true result starts a new
                    // verification.
                    if (AntivirusHelp.Show(this, names, _gameRoot, () => DefenderExclusion.TryAdd(_gameRoot, out _)))
                        _ = RunVerificationAsync();
                }
                else
                {
                    // When every failure is a damaged copy there is no automatic retry, because
                    // each source already delivered a mismatching file.
                    if (failed > 0 && _repairFailures.TrueForAll(f => f.Kind == RepairFailure.Damaged))
                    {
                        SetVerifyState("✖", summary, "Download arrived damaged - retry.", 1f, "", true, true);
                        Msg(this, names + " downloaded, but arrived different from the server's copy on every " +
                            "download server.\n\nClick retry. If it keeps failing, an antivirus or proxy may be changing it.\n\n" +
                            "Details: launcher-log.txt in the game folder.", "Download damaged",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Download failures: retry on a timer, up to 8 times.
                    if (_autoRetries < 8)
                    {
                        // The wait doubles from 30 s and stops growing after the fifth try: 30,
                        // 60, 120, 240, then 480 s for tries five to eight.
                        int wait = Math.Min(600, 30 << Math.Min(_autoRetries, 4));
                        _autoRetries++;
                        // Counts down one second at a time so the text can show the seconds left;
                        // closing the window or a newer run ends the loop.
                        for (int left = wait; left > 0; left--)
                        {
                            if (_lifetimeCts.IsCancellationRequested || gen != _verifyGen) return;
                            // Whether any network interface is up chooses between the two
                            // messages.
                            bool net = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
                            SetVerifyState("⏳",
                                net ? "Connection problem - retrying automatically."
                                    : "No internet - waiting for it to come back.",
                                $"Next try in {left} s (try {_autoRetries}/8). Downloaded parts are kept.",
                                0f, "", true, true);
                            try { await Task.Delay(1000, _lifetimeCts.Token); }
                            catch (OperationCanceledException) { return; }
                            // Internet came back mid-wait: retry now, the countdown exists
                            // to avoid hammering a broken link, not to keep a working one waiting
                            if (!net && System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) left = Math.Min(left, 5);
                        }
                        // Only the run that owns this countdown starts the next verification.
                        if (gen == _verifyGen) _ = RunVerificationAsync();
                        return;
                    }
                    // After eight automatic tries the user has to retry by hand.
                    SetVerifyState("✖", summary, "Download failed - retry.", 1f, "", true, true);
                    Msg(this, names + " couldn't be downloaded from any of our download servers.\n\n" +
                        "Check your internet / VPN / firewall and click retry.\n\nDetails: launcher-log.txt in the game folder.",
                        "Download failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task<int> RepairFilesAsync(FileVerifier verifier, List<ManifestEntry> manifest, List<VerifyResult> bad, CancellationToken ct)
    {
        var byPath = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in manifest) byPath[m.RelativePath] = m;
        // The full root path is the prefix that every destination must start with.
        string gameRootFull = Path.GetFullPath(_gameRoot);
        int repaired = 0;
        // Cleared here so failures from an earlier run don't mix into this one.
        _repairFailures.Clear();

        // Probe the servers once with the biggest job that exists and use the fastest first.
        var sources = await OrderSourcesAsync(byPath, bad, ct);
        // Small files (less than 15 MB) run in parallel (6 at a time) and go first,
        // so the progress line moves from the beginning.
        var small = new List<int>();
        // Entries whose path is not in the manifest go into neither list and are never attempted.
        var big = new List<int>();
        for (int k = 0; k < bad.Count; k++)
            if (byPath.TryGetValue(bad[k].RelativePath, out var m)) (m.Size < 15L << 20 ? small : big).Add(k);
        long bigLeft = 0;
        foreach (var k in big) bigLeft += byPath[bad[k].RelativePath].Size;
        long totalBytes = 0, doneBytes = 0;
        foreach (var k in small) totalBytes += byPath[bad[k].RelativePath].Size;
        // totalBytes covers both lists, so the bar measures bytes across small and big files
        // alike.
        totalBytes += bigLeft;
        int done = 0;
        if (small.Count > 0)
        {
            // At most six small downloads run at once.
            var gate = new SemaphoreSlim(6);
            await Task.WhenAll(small.ConvertAll(async i =>
            {
                await gate.WaitAsync(ct);
                try
                {
                    var e = byPath[bad[i].RelativePath];
                    // done + 1 numbers the file now starting; the detail shows how many small
                    // files remain after it.
                    SetVerifyState("⬇", $"Downloading files… ({done + 1}/{bad.Count})",
                        $"{e.RelativePath} (+{small.Count - done - 1} small files)", ProgressNow(0), "", false);
                    // Small files report no byte progress, so the bar moves as each one completes.
                    if (await RepairOneAsync(i, e, null)) repaired++;
                    // Counted whether the file succeeded or not, so the bar reaches the end of the
                    // small files in any case.
                    done++; doneBytes += e.Size;
                }
                finally { gate.Release(); }
            }));
        }
        foreach (var i in big) // big files one by one, with speed/ETA
        {
            ct.ThrowIfCancellationRequested();
            var entry = byPath[bad[i].RelativePath];
            // File numbers continue after the small files, e.g. 40 small files make the first big
            // one number 41.
            int fileNum = ++done;
            var action = bad[i].Status == VerifyStatus.Missing ? "Downloading" : "Updating";
            var speedClock = Stopwatch.StartNew(); // bytes that arrive per second
            // leftBefore captures bigLeft at this file's start, so it includes this file and every
            // big file after it.
            long lastBytes = -1; double lastTime = 0, speed = 0, leftBefore = bigLeft;
            var dlProgress = new Progress<DownloadProgress>(p =>
            {
                double now = speedClock.Elapsed.TotalSeconds;
                // The first event, or a byte count that went backwards after a retried download,
                // restarts the measuring window.
                if (lastBytes < 0 || p.BytesDownloaded < lastBytes) { lastBytes = p.BytesDownloaded; lastTime = now; } // first event or after a retry
                // Speed updates once at least a second has passed since the last sample, e.g. 30
                // MiB more after 2 s gives 15 MiB/s.
                if (now - lastTime >= 1) { speed = (p.BytesDownloaded - lastBytes) / (now - lastTime); lastBytes = p.BytesDownloaded; lastTime = now; }
                double mb = p.BytesDownloaded / 1024.0 / 1024.0;
                var size = p.TotalBytes > 0 ? $"{mb:0.0} / {p.TotalBytes / 1024.0 / 1024.0:0.0} MB" : $"{mb:0.0} MB";
                var rate = speed > 0 ? $" — {speed / 1024.0 / 1024.0:0.0} MB/s" : "";
                // Total time: rest of this file + everything still to be downloaded after it
                long remainingTotal = Math.Max(0, (long)leftBefore - p.BytesDownloaded);
                // Example: 2 GiB left at 10 MiB/s is 204.8 s, shown as "about 3 min"; under 90 s
                // shows "about 1 min", and 90 minutes or more shows hours.
                double secs = speed > 0 ? remainingTotal / speed : -1;
                var eta = $"{remainingTotal / 1024.0 / 1024.0 / 1024.0:0.0} GB left" + (secs < 0 ? "" : secs < 90 ? ", about 1 min"
                          : secs < 90 * 60 ? $", about {secs / 60:0} min" : $", about {secs / 3600:0.0} h");
                // This file's bytes count toward the bar but are capped at its manifest size.
                SetVerifyState("⬇", $"{action} files… ({fileNum}/{bad.Count})",
                    $"{entry.RelativePath} ({size}{rate})", ProgressNow(Math.Min(p.BytesDownloaded, entry.Size)), eta, false);
            });
            if (await RepairOneAsync(i, entry, dlProgress)) repaired++;
            // bigLeft drops by the file's size whether or not it succeeded, so later ETAs cover
            // only the files still ahead.
            bigLeft -= entry.Size;
            doneBytes += entry.Size; // bar moves continuously: bytes done / bytes to go
        }

        return repaired;

        // Example: 300 MiB done plus 50 MiB of the current file, out of 1000 MiB, gives 0.35; the
        // result is capped at 1.
        float ProgressNow(long extra) => totalBytes > 0 ? Math.Min(1f, (doneBytes + extra) / (float)totalBytes) : 0;

        // One file: optional chunk patch from the old copy, then up to 3 download
        // attempts over all sources (further attempts only after download failures).
        async Task<bool> RepairOneAsync(int i, ManifestEntry entry, IProgress<DownloadProgress>? dlProgress)
        {
            ct.ThrowIfCancellationRequested();
            // Manifest paths use '/', turned into the local separator here.
            string dest = Path.Combine(_gameRoot, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            // A path that resolves outside the game folder is refused: the method returns false
            // without adding an entry to _repairFailures.
            if (!Path.GetFullPath(dest).StartsWith(gameRootFull, StringComparison.OrdinalIgnoreCase)) return false;
            // Changed big files: byte-range patch from the manifest's chunk list.
            // Any failure falls through to the full download; success is proven by the
            // whole-file hash verification after the download.
            if (entry.Size >= 16L << 20 && File.Exists(dest))
            {
                try
                {
                    // The chunk list is fetched from launcher/chunks/ followed by the escaped path
                    // and ".txt", with its slashes left unescaped.
                    var chunkText = await _serverClient.DownloadManifestAsync(
                        _settings.BaseUrl.TrimEnd('/') + "/launcher/chunks/" +
                        Uri.EscapeDataString(entry.RelativePath).Replace("%2F", "/") + ".txt", ct);
                    // Parse gets the expected hash and size; only a non-null result is used for
                    // seeding.
                    if (ChunkList.Parse(chunkText, entry.Sha256, entry.Size) is { } ch)
                    {
                        // Returns the bytes reused from the existing copy, reporting chunk i of n
                        // while it works.
                        long reused = await ServerClient.SeedFromOldFileAsync(dest, entry.Sha256, ch,
                            (i, n) => SetVerifyState("⏳", "Checking what changed…",
                                $"{entry.RelativePath} ({i}/{n})", (float)i / Math.Max(1, n), "", false), ct);
                        _reusedBytes += reused;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { /* patch is an optimization only */ }
            }
            var failure = RepairFailure.None;
            // Another attempt only when every source failed to download; the wait between
            // attempts gives a transient server/antivirus block time to clear.
            for (int tries = 0; tries < 3 && (tries == 0 || failure == RepairFailure.Download); tries++)
            {
                // Reset per attempt, so the loop condition sees only the outcome of the latest
                // pass over the sources.
                failure = RepairFailure.None;
                foreach (var src in sources)
                {
                    // Sources are tried in the order from OrderSourcesAsync; the first download
                    // that verifies ends the method with success.
                    var got = await DownloadAndVerifyAsync(verifier, entry, _settings.FileUrl(src, entry.RelativePath), dest,
                        dlProgress ?? new Progress<DownloadProgress>(_ => { }), ct);
                    if (got == RepairFailure.None) return true;
                    if (got == RepairFailure.Damaged) ServerClient.DiscardPartial(dest); // bad bytes must not be resumed
                    // RepairFailure is ordered None, Download, Damaged, RemovedByAntivirus, so the
                    // worst outcome across sources is kept; anything worse than Download stops
                    // further attempts.
                    if (got > failure) failure = got;
                }
                // Everything failed: wait a bit before the next attempt, the servers/antivirus recover on their own.
                if (failure == RepairFailure.Download && tries < 2)
                    await Task.Delay(3000, ct);
            }
            // Recorded with the worst reason from the last attempt.
            _repairFailures.Add((entry.RelativePath, failure));
            return false;
        }
    }


    // Fastest source first, the others as fallback.
    private async Task<List<string>> OrderSourcesAsync(Dictionary<string, ManifestEntry> byPath, List<VerifyResult> bad, CancellationToken ct)
    {
        var sources = new List<string>();
        // One server per line, optionally "name|url"; '#' starts a comment line.
        var pool = await _serverClient.DownloadManifestAsync(_settings.FullMirrorsUrl, ct) ?? "";
        foreach (var rawLine in pool.Split('\n'))
        {
            // Trims whitespace and a leading byte order mark before the comment and empty-line
            // checks.
            var line = rawLine.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // For "a|b" only "b" is kept: the text after the first '|'.
            var src = line.Contains('|') ? line[(line.IndexOf('|') + 1)..].Trim() : line;
            if (src.Length > 0 && !sources.Contains(src, StringComparer.OrdinalIgnoreCase)) sources.Add(src);
        }
        // When the list yields nothing, the two configured file URLs are used in that order.
        if (sources.Count == 0) sources.AddRange([_settings.FilesUrl, _settings.DirectFilesUrl]);

        // Choosing the source: one small piece of the biggest job that exists.
        ManifestEntry? biggest = null;
        long bigLeft = 0;
        // bigLeft here sums every bad file, not only the big ones.
        foreach (var r in bad) if (byPath.TryGetValue(r.RelativePath, out var m))
        {
            bigLeft += m.Size;
            if (biggest == null || m.Size > biggest.Size) biggest = m;
        }
        // Below 32 MB left, the probe outweighs any plausible difference.
        if (sources.Count < 2 || biggest == null || bigLeft < 32L << 20) return sources;
        // The probe reads up to 8 MiB of the biggest file, or the whole file when it is smaller.
        long probeBytes = Math.Min(8L << 20, Math.Max(1, biggest.Size));
        // Each probe is limited to 5 seconds.
        var limit = TimeSpan.FromSeconds(5);
        var speeds = new Dictionary<string, double>();
        for (int i = 0; i < sources.Count; i++)
        {
            SetVerifyState("⏳", "Finding the fastest download server…", $"Testing server {i + 1} of {sources.Count}",
                (float)i / sources.Count, "", false);
            double s = await _serverClient.ProbeSpeedAsync(_settings.FileUrl(sources[i], biggest.RelativePath), probeBytes, limit, ct);
            // The first server in the list gets a small head start.
            speeds[sources[i]] = i == 0 ? s * 1.15 : s;
        }
        // LINQ ordering is stable, so ties keep list order; with the 1.15 boost, 10 MB/s on the
        // first source outranks 11 MB/s on the second.
        return sources.OrderByDescending(s => speeds[s]).ToList();
    }

    // What holds files open when the launcher overwrites them:
    // the game itself, or its install runner.
    private static string RunningGameProcesses()
    {
        // Returns an empty string when neither runs; otherwise the names are joined by " and ",
        // with a count for several copies, e.g. "setup.exe (2x)".
        var found = new List<string>();
        foreach (var name in new[] { "MSK", "setup" })
        {
            int count = 0;
            // An error while enumerating counts as nothing found for that name.
            try { foreach (var p in Process.GetProcessesByName(name)) { count++; p.Dispose(); } } catch { }
            if (count > 0) found.Add(count > 1 ? $"{name}.exe ({count}x)" : name + ".exe");
        }
        return string.Join(" and ", found);
    }

    // Offers to install somewhere better; the choice is yes/no and nothing moves without it.
    // True = handed off to the moved copy: the caller must leave.
    private bool OfferMove(string why, long needBytes)
    {
        var target = InstallFolder.PickTarget(needBytes, _gameRoot);
        // With no better target there is nothing to offer, and the caller carries on.
        if (target == null) return false;
        // Index 0 is the install button; any other answer keeps the current folder.
        if (AzMessage.Show(this, "Install somewhere better?",
            why + "\n\nThe launcher can install FensaRo to " + target + " instead and move your desktop shortcut there.",
            AzKind.Warning, "Install to " + target, "Keep this folder") != 0) return false;
        SendReport("install_moved", new { from = InstallFolder.Check(_gameRoot).ToString(), toDrive = Path.GetPathRoot(target) });
        if (!InstallFolder.MoveLauncherTo(target))
        {
            Msg(this, "Couldn't copy the launcher to " + target + ". Move FensaRo Launcher.exe there yourself and start it from that folder.",
                "Move failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Close is posted so the caller can return first; true tells it to stop.
        BeginInvoke(Close);
        return true;
    }

    // Stops the processes that have files open before the launcher repairs them.
    private static void CloseGameProcesses()
    {
        foreach (var name in new[] { "MSK", "setup" })
        {
            try
            {
                foreach (var p in Process.GetProcessesByName(name))
                {
                    // Each process gets up to 5 seconds to exit; errors are ignored so the
                    // remaining ones are still tried.
                    try { p.Kill(); p.WaitForExit(5000); } catch { }
                    p.Dispose();
                }
            }
            catch { }
        }
    }

    // Reports never block the launcher: waited for at most 5 seconds.
    private async Task SendReportAsync(string ev, object data)
    {
        try
        {
            // Every report carries the install id, event name, launcher version and OS version
            // around the event's own data.
            var json = JsonSerializer.Serialize(new
            {
                installId = _installId, @event = ev, version = AppVersion,
                os = Environment.OSVersion.Version.ToString(), data
            });
            // WhenAny with a 5-second delay bounds the wait; a slower post keeps going unobserved.
            await Task.WhenAny(_serverClient.PostReportAsync(
                _settings.BaseUrl.TrimEnd('/') + "/sources/public/api-launcher-report.php", json), Task.Delay(5000));
        }
        catch { }
    }

    // Fire-and-forget variant.
    private void SendReport(string ev, object data)
    {
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                installId = _installId, @event = ev, version = AppVersion,
                os = Environment.OSVersion.Version.ToString(), data
            });
            // Not awaited; only serialisation errors are caught here.
            _ = _serverClient.PostReportAsync(_settings.BaseUrl.TrimEnd('/') + "/sources/public/api-launcher-report.php", json);
        }
        catch { }
    }

    // After a long download: flash the taskbar and show a tray balloon unless the window is active.
    private void NotifyReady(int files)
    {
        // May be called from a non-UI context, so it re-enters itself on the UI thread.
        if (InvokeRequired)
        {
            Invoke(() => NotifyReady(files));
            return;
        }
        // Nothing is shown when the launcher is the active window.
        if (ActiveForm == this) return;
        TaskbarProgress.Flash(Handle);
        try
        {
            // A temporary tray icon carries the balloon; clicking the balloon restores and
            // activates the window.
            var tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Visible = true, Text = "FensaRo Launcher" };
            tray.ShowBalloonTip(8000, "FensaRo is ready to play!", $"{files} file(s) downloaded. Click Play in the launcher.", ToolTipIcon.Info);
            tray.BalloonTipClicked += (_, _) =>
            {
                WindowState = FormWindowState.Normal;
                Activate();
            };
            // After 15 seconds the one-shot timer disposes itself, hides the icon and disposes it.
            var t = new System.Windows.Forms.Timer { Interval = 15000 };
            t.Tick += (_, _) =>
            {
                t.Dispose();
                tray.Visible = false;
                tray.Dispose();
            };
            t.Start();
        }
        catch { }
    }

    private async Task<RepairFailure> DownloadAndVerifyAsync(FileVerifier verifier, ManifestEntry entry, string url, string destPath,
        IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        // The download gets the expected size and hash. A failed download counts as antivirus only
        // when a probe write beside the file also fails.
        if (!await _serverClient.DownloadFileAsync(url, destPath, progress, ct, entry.Size, entry.Sha256))
            return BlockedWrite(destPath) ? RepairFailure.RemovedByAntivirus : RepairFailure.Download;
        // Give an antivirus a moment to act on the new file before checking it.
        await Task.Delay(1500, ct);
        // A file that is gone after the 1.5-second pause counts as removed by antivirus.
        if (!File.Exists(destPath)) return RepairFailure.RemovedByAntivirus;
        try
        {
            // Opening and closing at once detects a file locked or denied by another process,
            // which is also treated as antivirus.
            using (File.OpenRead(destPath)) { }
        }
        catch (IOException) { return RepairFailure.RemovedByAntivirus; }
        catch (UnauthorizedAccessException) { return RepairFailure.RemovedByAntivirus; }

        // Shares the lock with the other parallel downloads, so their hash checks run one at a
        // time.
        await _verifyLock.WaitAsync(ct);
        List<VerifyResult> results;
        try
        {
            results = await verifier.VerifyAsync(new List<ManifestEntry> { entry }, new Progress<VerifyProgress>(_ => { }), ct);
        }
        finally
        {
            _verifyLock.Release();
        }
        // Ok means repaired; Missing at this point means the file vanished during the check;
        // anything else is a damaged download.
        if (results.Count == 1 && results[0].Status == VerifyStatus.Ok) return RepairFailure.None;
        return results.Count == 1 && results[0].Status == VerifyStatus.Missing
            ? RepairFailure.RemovedByAntivirus : RepairFailure.Damaged;
    }

    // True when nothing can be written next to the file (e.g. an antivirus blocks the folder).
    private static bool BlockedWrite(string destPath)
    {
        // The probe is the destination path plus ".hmtest", written and deleted straight away.
        var probe = destPath + ".hmtest";
        try
        {
            // Also creates missing folders; any exception along the way means writing is blocked.
            Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
            File.WriteAllBytes(probe, new byte[1]);
            File.Delete(probe);
            return false;
        }
        catch (Exception) { return true; }
    }

    private void WriteRepairLog()
    {
        try
        {
            // Each call appends one timestamped header and one indented line per failure, so the
            // log grows across runs.
            var lines = new List<string>
            {
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] FensaRo Launcher {Application.ProductVersion} - files that could not be updated:"
            };
            foreach (var (path, kind) in _repairFailures)
            {
                // Download and None both get the default text.
                var reason = kind switch
                {
                    RepairFailure.Damaged => "downloaded but different from the server copy (all servers)",
                    RepairFailure.RemovedByAntivirus => "deleted/blocked by antivirus right after downloading",
                    _ => "download failed on all download servers (connection/DNS/firewall)"
                };
                lines.Add("  " + path + ": " + reason);
            }
            File.AppendAllLines(Path.Combine(_gameRoot, "launcher-log.txt"), lines);
        }
        catch (Exception) { }
    }

    // Event promo from the site: a badge and tooltip on the Donate link.
    private async Task LoadPromoAsync()
    {
        var promo = await _serverClient.GetPromoAsync(_settings.BaseUrl + "/sources/public/api-promo.php", _lifetimeCts.Token);
        // Returns early when there is no promo or the form has closed meanwhile.
        if (promo is not { } p || IsDisposed) return;
        var (code, percent, until) = p;
        // Applied on the UI thread, because it changes controls.
        if (InvokeRequired)
            Invoke(() => ApplyPromo(code, percent, until));
        else ApplyPromo(code, percent, until);
    }

    private void ApplyPromo(string code, int percent, DateTime? until)
    {
        _donateLink.Highlight = true;
        // The badge shows the percent, e.g. 20 gives "+20%".
        _donateLink.Badge = $"+{percent}%";
        _donateLink.FitWidth();
        // Everything to its right has moved: rebuild the row
        int x = _navLinks[0].Left;
        // Re-lays every link from the first one's left edge with the same 2-pixel gap, since the
        // Donate link's width changed.
        foreach (var link in _navLinks) { link.Left = x; x += link.Width + 2; }
        // Drop the badge if the row would now run into the header icons
        if (_navLinks[^1].Right > 606)
        {
            // Past 606, the settings button's left edge, the badge is removed and the row laid out
            // again; the highlight and the tooltip stay.
            _donateLink.Badge = "";
            _donateLink.FitWidth();
            x = _navLinks[0].Left;
            foreach (var link in _navLinks) { link.Left = x; x += link.Width + 2; }
            _donateLink.GlyphColor = Theme.Amber; // back to normal
        }
        // The end date is added only when one is given, shown in local time as month and day.
        _tip.SetToolTip(_donateLink, $"Event code {code}: +{percent}% Azure Credits" +
            (until is { } d ? $" until {d.ToLocalTime():MMM d}" : "") + ". It's filled in for you.");
        _donateLink.Invalidate();
    }

    private async Task LoadNewsAsync()
    {
        // Both requests start before either is awaited, so they run at the same time.
        var newsTask = _serverClient.GetNewsAsync(_settings.NewsUrl, _lifetimeCts.Token);
        var eventsTask = _serverClient.GetNewsAsync(_settings.EventsUrl, _lifetimeCts.Token);
        var news = await newsTask;
        var events = await eventsTask;
        if (IsDisposed) return;
        // Both lists and the loaded flag are set on the UI thread before ShowFeeds reads them.
        if (InvokeRequired)
            Invoke(() => { _news = news; _events = events; _feedsLoaded = true; ShowFeeds(); });
        else { _news = news; _events = events; _feedsLoaded = true; ShowFeeds(); }
    }

    // One shared feed: events and news, newest first; the three newest go to the banner,
    // the rest to the list.
    private void ShowFeeds()
    {
        // Each item is tagged as event or news, then sorted by Published and then Id, newest
        // first.
        var combined = _events.Select<NewsItem, (NewsItem item, bool evt)>(n => (n, true))
            .Concat(_news.Select<NewsItem, (NewsItem item, bool evt)>(n => (n, false)))
            .OrderByDescending(x => x.item.Published).ThenByDescending(x => x.item.Id).ToList();
        var banner = new List<BannerItem>();
        foreach (var (n, evt) in combined.Take(3))
        {
            // The badge is "EVENT", the item's type in upper case, or "NEWS", followed by " · "
            // and the date when there is one.
            var badge = (evt ? "EVENT" : n.Type.Length > 0 ? n.Type.ToUpperInvariant() : "NEWS") +
                        (n.Date.Length > 0 ? " · " + n.Date.ToUpperInvariant() : "");
            var text = n.Excerpt.Length > 0 ? n.Excerpt : (evt ? "Join in-game while it runs." : "Read the full post on our website.");
            banner.Add(new BannerItem(badge, n.Title, text, evt ? "View event" : "Read more",
                () => OpenUrl(evt ? _settings.EventPageUrl(n.Id) : _settings.NewsPageUrl(n.Id))));
        }
        _banner.SetItems(banner);
        var rows = combined.Skip(3).Select(x => new FeedRow(x.evt, x.item.Title, x.item.Date,
            () => OpenUrl(x.evt ? _settings.EventPageUrl(x.item.Id) : _settings.NewsPageUrl(x.item.Id)))).ToList();
        // Before loading it shows "Loading…"; after loading, an empty banner means nothing came
        // back and shows the error text.
        _feed.EmptyText = !_feedsLoaded ? "Loading…" : banner.Count == 0 ? "Couldn't load the news right now." : "No older posts.";
        _feed.SetRows(rows);
    }

    // account management
    private void ShowAccounts()
    {
        _accountList.Accounts = _accounts;
        _accountList.CanPlay = _filesVerified;
        _accountList.Invalidate();
    }

    private async Task AddAccountAsync()
    {
        using var dialog = new AddAccountForm(_serverClient, _settings.AuthUrl);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null) return;
        // An account with the same name, compared case-insensitively, is replaced rather than
        // duplicated.
        _accounts.RemoveAll(a => string.Equals(a.Name, dialog.Result.Name, StringComparison.OrdinalIgnoreCase));
        _accounts.Add(dialog.Result);
        // Kept sorted by name before saving and showing.
        _accounts.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        AccountStore.Save(_accounts);
        ShowAccounts();
        _accountList.ShowAccount(dialog.Result);
        await Task.CompletedTask;
    }

    // Ready state: hides the progress parts and turns the main button into Play.
    private void SetReadyMode(bool on, string readyText)
    {
        // Re-enters itself on the UI thread when called from elsewhere.
        if (InvokeRequired)
        {
            Invoke(() => SetReadyMode(on, readyText));
            return;
        }

        _readyText = readyText;
        _readyMode = on;
        _verifyBar.Visible = !on;
        _verifyPercent.Visible = !on;
        // Turning the ready state off keeps the footer as it was; turning it on hides it below.
        _verifyFooter.Visible = !on && _verifyFooter.Visible;
        if (!on) return;

        _retryLink.Visible = false;
        _primaryIsRetry = false;
        _playButton.SetMode("Play", Theme.GPlay);
        // "✔ Files verified — ready to play!" gives the note "Files verified — ready to play!".
        var readyNote = readyText.TrimStart('✔', ' ');
        // Two tiers: the ready line in the title, the note in the detail slot.
        _verifyDetail.Text = readyNote.Length > 0 ? readyNote : "All files are up to date.";
        // In the ready state the detail spans 508 - 40 = 468 pixels at y 501.
        _verifyDetail.Width = _playButton.Left - 40;
        _verifyDetail.Top = BarTop + 38;
        _verifyFooter.Visible = false;
        _verifyTitle.Text = "●  Ready to play";
        _verifyTitle.ForeColor = Theme.Green;
    }

    private void SetVerifyState(string icon, string title, string detail, float fraction, string footer,
        bool retry, bool error = false, string retryText = "Retry", Func<Task>? retryAction = null)
    {
        // Recorded before marshalling, and only for values between 0 and 1, so the final 1 or a
        // reset to 0 keeps the last mid-install value for the close prompt.
        if (fraction > 0 && fraction < 1) _lastFraction = fraction;
        if (InvokeRequired)
        {
            Invoke(() => SetVerifyState(icon, title, detail, fraction, footer, retry, error, retryText, retryAction));
            return;
        }
        // Any new step leaves the ready state first.
        SetReadyMode(false, "");
        int barLeft = _playButton.Left;
        _verifyTitle.Text = title;
        _verifyTitle.ForeColor = error ? Theme.Red : icon == "✔" ? Theme.Green : Color.White;
        _verifyDetail.Top = BarTop + 52;
        // While work is shown the detail takes (508 - 40) * 55 / 100 = 257 pixels.
        _verifyDetail.Width = (barLeft - 40) * 55 / 100;
        _verifyDetail.Text = detail;
        // Bar and percent are shown while work is in progress;
        // everywhere else the detail line takes the full width again
        bool working = fraction > 0 || icon == "⬇" || icon == "⏳";
        // Counts as working when there is progress or the icon is download or wait; otherwise the
        // bar hides and the detail takes the full width.
        _verifyBar.Visible = working;
        _verifyBar.Fraction = fraction;
        _verifyPercent.Visible = working && fraction > 0;
        // Truncated, so 0.999 shows as 99%.
        _verifyPercent.Text = $"{(int)(fraction * 100)}%";
        if (!working)
        {
            _verifyDetail.Top = BarTop + 38;
            _verifyDetail.Width = barLeft - 40;
        }
        _verifyFooter.Text = footer;
        // The footer is hidden whenever a retry is offered.
        _verifyFooter.Visible = !retry && footer.Length > 0;
        // Update mode comes only from a retry text starting with "Update", which the launcher
        // update failures use.
        _primaryIsRetry = retry && retryText.StartsWith("Update", StringComparison.OrdinalIgnoreCase);
        _playButton.SetMode(_primaryIsRetry ? "Update" : "Play", _primaryIsRetry ? Theme.GDownload : Theme.GPlay);
        // In Update mode the button stays clickable even before the files are verified.
        _playButton.Clickable = _primaryIsRetry || _filesVerified;
        _retryLink.Text = retryText + " ›";
        _retryLink.Visible = retry && !_primaryIsRetry;
        if (_retryLink.Visible)
        {
            // The link sits 20 pixels left of the play button, and the detail is shortened to end
            // 10 pixels before it.
            _retryLink.Location = new Point(barLeft - 20 - _retryLink.PreferredWidth, _verifyDetail.Top - 1);
            _verifyDetail.Width = Math.Min(_verifyDetail.Width, _retryLink.Left - 10 - _verifyDetail.Left);
            _retryLink.BringToFront();
        }
        // Without an explicit action, a retry runs a full verification.
        _retryAction = retryAction ?? RunVerificationAsync;

        // Taskbar progress mirrors the same states: normal while downloading or
        // checking, error on failure, none otherwise.
        bool busy = icon == "⬇" || icon == "⏳" && fraction > 0;
        // Download always counts as busy, but waiting only with progress above 0, since && binds
        // before ||.
        int tbState = error ? 2 : busy ? 1 : 0;
        // Steps are half-percent units, e.g. 0.4372 gives 87; the taskbar is updated only when the
        // state or step changes.
        int tbStep = (int)(fraction * 200);
        if (tbState != _tbState || tbStep != _tbStep)
        {
            _tbState = tbState; _tbStep = tbStep;
            TaskbarProgress.Set(Handle,
                error ? TaskbarProgress.State.Error :
                busy ? TaskbarProgress.State.Normal : TaskbarProgress.State.None,
                fraction);
        }
    }

    private void SetPlayEnabled(bool enabled)
    {
        // The flag changes on the calling thread first; the controls are updated on the UI thread.
        _filesVerified = enabled;
        if (InvokeRequired)
        {
            Invoke(() => SetPlayEnabled(enabled));
            return;
        }
        // In Update mode the main button keeps the clickability SetVerifyState gave it.
        if (!_primaryIsRetry) _playButton.Clickable = enabled;
        if (_accountList != null)
        {
            // The account list's play buttons are gated on verification too.
            _accountList.CanPlay = enabled;
            _accountList.Invalidate();
        }
    }

    // ==================================================================
    // Launching the actual game
    // ==================================================================

    // Minimum time an account's own ini stays swapped in after the game starts.
    private const int MinSwapMs = 3000;

    // Per-account copy of the game's config; the dialog can also forget the account.
    private async Task OpenAccountConfigAsync(SavedAccount acc)
    {
        RestoreMainIni(); // never edit a copy that another account is running with
        // The account's dialog starts from the game's current ini, or from the default text when
        // there is none.
        var current = File.Exists(MainIniPath) ? File.ReadAllText(MainIniPath) : DefaultGameConfig;
        // Own file per account, never MainIniPath: that is the game's one ini every
        // launch starts from.
        Directory.CreateDirectory(AccountIniDir);
        bool forget;
        using (var form = new GameSettingsForm(AccountIniPath(acc), current, acc.Name))
        {
            form.ShowDialog(this);
            // Read before the dialog is disposed; forgetting runs only after it has closed.
            forget = form.ForgetRequested;
        }
        if (forget) await ForgetAccountAsync(acc);
        ShowAccounts();
    }

    private async Task ForgetAccountAsync(SavedAccount acc)
    {
        if (!AzMessage.Ask(this, "Forget this account?", "Remove the saved login for " + acc.Name + " from this PC?\n\nYou can add it again any time.",
            "Forget", "Cancel", AzKind.Warning)) return;
        // Removed and saved locally before the server is told, so the list updates even if the
        // server call fails.
        _accounts.Remove(acc);
        AccountStore.Save(_accounts);
        ShowAccounts();
        await _serverClient.ForgetAccountAsync(_settings.AuthUrl, acc.Key, _lifetimeCts.Token);
    }

    private async void LaunchGame(SavedAccount? account = null)
    {
        // An async void wrapper for event handlers; the bool result is dropped.
        await LaunchGameAsync(account);
    }

    // Play all accounts: launch each in turn, with a short pause between
    // so they don't all open in the same second.
    private async Task PlayAll()
    {
        if (!_filesVerified || _accounts.Count == 0) return;
        // A snapshot, so accounts removed during the run don't shift the loop's indexes.
        var accounts = _accounts.ToList();
        _playAllRunning = true;
        _playAllStop = false;
        try
        {
            for (int i = 0; i < accounts.Count && !_playAllStop && !IsDisposed; i++)
            {
                // Skip accounts removed meanwhile
                if (!_accounts.Contains(accounts[i])) continue;
                SetPlayAllText($"Starting {i + 1}/{accounts.Count}: {accounts[i].Name}…  ■ Stop");
                // The run stops at the first launch that starts nothing.
                if (!await LaunchGameAsync(accounts[i])) break;
                // A 2-second gap between accounts, none after the last.
                if (i < accounts.Count - 1) await Task.Delay(2000, _lifetimeCts.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            _playAllRunning = false;
            // Restores the button label unless the window has closed.
            if (!IsDisposed) SetPlayAllText("Play all accounts");
        }
    }

    private void SetPlayAllText(string text)
    {
        // The list's "Play all accounts" button carries no play arrows.
        _accountList.PlayAllText = text.Replace("▶▶ ", "").Replace("▶▶", "").Trim();
        _accountList.Invalidate();
    }

    // true = the game started: callers may wait for the ini handoff.
    // false = nothing started, Play is enabled again.
    private async Task<bool> LaunchGameAsync(SavedAccount? account = null)
    {
        if (!_filesVerified) return false;
        // Disable Play while the game is starting.
        SetPlayEnabled(false);
        try
        {
            // If an update starts, Play stays disabled and nothing launches; a failed check lets
            // the launch go on.
            if (await CheckForUpdateAsync()) return false; // already updating
        }
        catch { /* offline or server busy: Play still works with last verified files */ }
        var exePath = Path.Combine(_gameRoot, _settings.GameExe);
        if (!File.Exists(exePath))
        {
            Msg(this, "Couldn't find " + _settings.GameExe + " in the game folder.", "FensaRo Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetPlayEnabled(true);
            return false;
        }

        // One last cheap check so a tampered file can't just sit there after clicking play.
        if (_lastManifest.Count > 0)
        {
            try
            {
                // Re-hashes every file in the last manifest; any difference forces a full
                // verification and ends this launch.
                var verifier = new FileVerifier(_gameRoot);
                var results = await verifier.VerifyAsync(_lastManifest, new Progress<VerifyProgress>(_ => { }), _lifetimeCts.Token);
                var bad = results.FindAll(r => r.Status != VerifyStatus.Ok);
                if (bad.Count > 0)
                {
                    Msg(this, $"{bad.Count} file(s) changed since your files were last verified.\n\nRe-checking before you can play.",
                        "Files Changed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    SetPlayEnabled(false);
                    await RunVerificationAsync();
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        // The session is registered before the game starts.
        await _serverClient.RegisterLaunchSessionAsync(_settings.RegisterSessionUrl, _lifetimeCts.Token);

        // Saved login: fetch a one-time login from the server and hand it to the game
        // through a handoff file in the game folder.
        var handoffPath = Path.Combine(_gameRoot, "AzureAutoLogin.tmp");
        if (account != null)
        {
            // Returns the user and hash for the handoff, whether the saved login is stale, and a
            // message for the user.
            var (user, hash, stale, message) = await _serverClient.GetLoginTokenAsync(_settings.AuthUrl, account.Key, _lifetimeCts.Token);
            if (user == null || hash == null)
            {
                // The saved login is no longer valid: forget it until it's added again.
                if (stale)
                {
                    // A stale saved login is removed from this PC and from the list.
                    _accounts.Remove(account);
                    AccountStore.Save(_accounts);
                    ShowAccounts();
                }
                Msg(this, message.Length > 0 ? message : "Couldn't log in right now. Try again.", "FensaRo Launcher",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetPlayEnabled(true);
                return false;
            }
            try
            {
                // The handoff is one line, the user and the hash separated by a tab, in ASCII.
                File.WriteAllText(handoffPath, user + "\t" + hash, System.Text.Encoding.ASCII);
            }
            catch (Exception ex)
            {
                Msg(this, "Couldn't prepare the login: " + ex.Message, "FensaRo Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetPlayEnabled(true);
                return false;
            }
        }

        // Only an account that has its own ini triggers the swap.
        bool swapped = account != null && SwapInAccountIni(account);
        long swapAt = Environment.TickCount64;

        try
        {
            // Started through the shell in the game folder; the process object is disposed at
            // once.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = _gameRoot,
                UseShellExecute = true
            })?.Dispose();
        }
        catch (Exception ex)
        {
            // On failure the handoff file is removed and the main ini restored before Play comes
            // back.
            if (account != null) TryDelete(handoffPath);
            if (swapped) RestoreMainIni();
            Msg(this, "Couldn't launch the game: " + ex.Message, "FensaRo Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetPlayEnabled(true);
            return false;
        }

        if (account != null)
        {
            // The game consumes the handoff within moments; a stuck handoff file
            // must not hold us back longer than 30 seconds.
            try
            {
                // Polls every 250 ms until the game removes the handoff file, for up to 30
                // seconds.
                for (int waited = 0; waited < 30000 && File.Exists(handoffPath); waited += 250)
                    await Task.Delay(250, _lifetimeCts.Token);

                // Keep the account's ini in place for at least MinSwapMs.
                if (swapped)
                {
                    // Example: a handoff consumed after 1.2 s leaves 3000 - 1200 = 1800 ms more
                    // with the account's ini in place.
                    int more = MinSwapMs - (int)(Environment.TickCount64 - swapAt);
                    if (more > 0) await Task.Delay(more, _lifetimeCts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                if (swapped) RestoreMainIni();
                return false;
            }
            // Account launches end here: the ini is restored and the launcher neither hides nor
            // closes.
            if (swapped) RestoreMainIni();
            TryDelete(handoffPath);
            SetPlayEnabled(true);
            return true;
        }

        // The process is looked up by the exe name without its extension.
        var processName = Path.GetFileNameWithoutExtension(_settings.GameExe);

        // Give the game time to start, hide the launcher, and only come back for
        // early exits (within a minute).
        bool found = false;
        try
        {
            // Polls every 500 ms for up to 30 seconds; once the process is found, waits 1.5
            // seconds more.
            for (int waited = 0; waited < 30000; waited += 500)
            {
                if (Process.GetProcessesByName(processName).Length > 0) { found = true; break; }
                await Task.Delay(500, _lifetimeCts.Token);
            }
            if (found) await Task.Delay(1500, _lifetimeCts.Token);
        }
        catch (OperationCanceledException) { return false; }

        if (!found) // odd AV, a blocked copy, or the game's own update window
        {
            // When the game never appeared, only a report is sent; the code then falls through to
            // the close check at the end.
            await SendReportAsync("game_not_found", new
            {
                updateWindowOpen = Process.GetProcessesByName("setup").Length > 0
            });
        }
        else
        {
            _reopenedByUser = false; // only the newest completed launch should close the launcher
            Hide(); // taskbar entry stays (WS_MINIMIZEBOX)
            var clock = Stopwatch.StartNew();
            bool gone = false;
            try
            {
                // Watches for one minute; an exit within that time counts as an early exit.
                while (clock.Elapsed.TotalSeconds < 60)
                {
                    await Task.Delay(1000, _lifetimeCts.Token);
                    if (Process.GetProcessesByName(processName).Length == 0) { gone = true; break; }
                }
                if (gone) await Task.Delay(2500, _lifetimeCts.Token); // let the game client's files settle
            }
            catch (OperationCanceledException) { }
            // After an early exit, lists the exe files that have vanished from the game folder.
            var removed = gone
                ? new[] { _settings.GameExe, "setup.exe" }.Where(f => !File.Exists(Path.Combine(_gameRoot, f)))
                    .Select(Path.GetFileName).ToArray()
                : Array.Empty<string>();
            object? crashInfo = gone
                ? CrashInfo.Find(Path.GetFileName(_settings.GameExe), 120)
                : null;
            // Crash diagnosis runs only when no files were removed.
            var findings = gone && removed.Length == 0
                ? CrashHelp.Diagnose(_gameRoot, _settings.GameExe, crashInfo)
                : new List<CrashHelp.Finding>();
            // Grows with each early exit and resets after a launch that keeps running.
            _earlyExitsInARow = gone ? _earlyExitsInARow + 1 : 0;
            await SendReportAsync(gone ? "game_early_exit" : "game_ok", new
            {
                exitSeconds = (int)clock.Elapsed.TotalSeconds,
                updateWindowOpen = Process.GetProcessesByName("setup").Length > 0,
                removedFiles = removed.Length > 0 ? removed : null,
                avNames = removed.Length > 0 ? AntivirusHelp.ReportNames() : null,
                crashInfo, findings = findings.Count > 0 ? CrashHelp.ReportData(findings) : null,
                earlyExitsInARow = gone ? _earlyExitsInARow : 0,
                setupInfo = gone ? CrashInfo.Find("setup.exe", 120) : null
            });
            // Removed files get the antivirus help; accepting it starts a new verification.
            if (removed.Length > 0 && !IsDisposed)
            {
                Show();
                if (AntivirusHelp.Show(this, string.Join(", ", removed), _gameRoot, () => DefenderExclusion.TryAdd(_gameRoot, out _)))
                {
                    _ = RunVerificationAsync();
                    return true;
                }
                SetPlayEnabled(true); // help declined: the launcher stays open and usable
                return true;
            }
            else if (gone && !IsDisposed)
            {
                // A plain early exit brings the window back; if CrashHelp returns true, the same
                // account is launched again after this call returns.
                Show();
                WindowState = FormWindowState.Normal;
                Activate();
                SetPlayEnabled(true); // closed on its own: the launcher stays usable
                if (CrashHelp.Show(this, findings, crashInfo, _earlyExitsInARow, _settings.DiscordUrl, OpenUrl))
                    BeginInvoke(() => LaunchGame(account));
                return true;
            }
        }
        // Reached after a normal run or when the game never appeared: the launcher closes unless
        // the registered message reopened it.
        if (!IsDisposed && !_reopenedByUser) Close();
        return true;
    }

    // Asked once; anyone can still add it in launcher settings.
    private void OfferDefenderExclusionOnce()
    {
        try
        {
            // The marker file records that the question was asked, so it is asked once per user
            // profile.
            var asked = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FensaRo", "defender-asked.txt");
            // Already asked once, no matter how: never interrupt again on its own.
            if (File.Exists(asked)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(asked)!);
            File.WriteAllText(asked, DateTime.Now.ToString("s")); // marked BEFORE the question: one ask per install
            if (!AzMessage.Ask(this, "Speed up the install",
                "Optional, but recommended: Windows Defender scans every game file while it downloads, which makes the install slower, " +
                "and it sometimes removes MSK.exe or setup.exe by mistake (a false alarm on game clients).\n\n" +
                "Add the game folder to Windows Defender's exclusions?\n" + _gameRoot +
                "\n\nWindows asks for admin permission once. Only this folder is excluded. " +
                "Using another antivirus? Click Not now and allow the folder there.", "Add exclusion", "Not now", AzKind.Info))
                return;
            // The reason text is shown only when adding fails.
            var ok = DefenderExclusion.TryAdd(_gameRoot, out var reason);
            UpdateDefenderLink();
            if (!ok) AzMessage.Show(this, "Defender exclusion", reason, AzKind.Warning);
        }
        catch { }
    }

    // Adds the current game folder as a Defender exclusion (admin prompt only for this one folder).
    private bool AddDefenderExclusion()
    {
        // The wording and buttons depend on whether this launcher has already added the exclusion.
        bool added = DefenderExclusion.IsAdded(_gameRoot);
        var text = (added
                ? "This launcher already added your game folder to Windows Defender's exclusions.\n\n"
                : "Windows Defender sometimes deletes game files it doesn't know (a false alarm on game clients). An exclusion for your FensaRo folder stops that.\n\n")
            + "Folder:\n" + _gameRoot + "\n\nWindows asks for admin permission once. Only this folder is excluded.";
        if (!AzMessage.Ask(this, "Defender exclusion", text, added ? "Add again" : "Add exclusion", added ? "Close" : "Not now",
            added ? AzKind.Success : AzKind.Info)) return false;
        var ok = DefenderExclusion.TryAdd(_gameRoot, out var reason);
        UpdateDefenderLink();
        AzMessage.Show(this, "Defender exclusion", reason, ok ? AzKind.Success : AzKind.Warning);
        // True only when the user confirmed and the exclusion was added.
        return ok;
    }

    private string MainIniPath => Path.Combine(_gameRoot, _settings.GameConfigIni);

    private static string AccountIniPath(SavedAccount acc)
    {
        // Letters/digits/_/- only: account names become a file name.
        var safe = new string(acc.Name.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_').ToArray());
        // e.g. "Foo Bar!" becomes "foo_bar_.ini".
        return Path.Combine(AccountIniDir, safe.ToLowerInvariant() + ".ini");
    }

    // The game reads only the launcher folder's GameConfigIni, so one account at a time can use
    // its own copy: the account's own file when it has one, a backup of whatever was there before.
    private static readonly string MainIniBackup = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvleVik", "Kaotic.main.ini");

    private bool SwapInAccountIni(SavedAccount acc)
    {
        var mine = AccountIniPath(acc);
        // Without an own file nothing is swapped and the main ini stays as it is.
        if (!File.Exists(mine)) return false;
        try
        {
            RestoreMainIni(); // another launch in flight: its copy goes back out first
            Directory.CreateDirectory(Path.GetDirectoryName(MainIniBackup)!);
            // Backs up the current ini, or writes the default text as the backup when the game has
            // none.
            if (File.Exists(MainIniPath)) File.Copy(MainIniPath, MainIniBackup, overwrite: true);
            else File.WriteAllText(MainIniBackup, DefaultGameConfig);
            // From here until RestoreMainIni, the game reads the account's copy.
            File.Copy(mine, MainIniPath, overwrite: true);
            return true;
        }
        catch { RestoreMainIni(); return false; }
    }

    private void RestoreMainIni()
    {
        try
        {
            // No backup means nothing is swapped in, so there is nothing to do.
            if (!File.Exists(MainIniBackup)) return;
            File.Copy(MainIniBackup, MainIniPath, overwrite: true);
            // The backup is deleted after copying, so a second call does nothing.
            File.Delete(MainIniBackup);
        }
        catch { }
    }

    private void OpenGameConfig()
    {
        // Any swapped-in account copy goes back first, so this dialog edits the real game ini.
        RestoreMainIni();
        // No account attached: saving writes the actual game ini
        using var form = new GameSettingsForm(Path.Combine(_gameRoot, _settings.GameConfigIni), DefaultGameConfig, null);
        form.ShowDialog(this);
    }

    private void OpenLauncherSettings()
    {
        // A 440-wide dialog; each Add call moves y down by the height of what it placed.
        var dlg = new AzDialog("Launcher settings", Theme.GSettings, Theme.Sky, 440);
        try
        {
            int y = 68;
            dlg.AddCaption("Game folder", ref y);
            dlg.AddText(_gameRoot.TrimEnd('\\'), ref y, Theme.Text, 12.5f, 4);
            string freeText;
            try
            {
                // 1073741824 is 2^30, so 53687091200 free bytes show as 50.0 GB.
                double freeGb = new DriveInfo(Path.GetPathRoot(_gameRoot)!).AvailableFreeSpace / 1073741824.0;
                freeText = $"{freeGb:0.0} GB free on this drive";
            }
            catch { freeText = ""; }
            if (freeText.Length > 0) dlg.AddText(freeText, ref y, Theme.Text3, 12, 12);
            else y += 8;
            // Right-aligns a button in the row, at least 110 wide and centred in 30 pixels of
            // height.
            AzButton Act(Rectangle row, string text, Action act)
            {
                var button = new AzButton { Text = text, Height = 30 };
                button.Width = Math.Max(110, button.PreferredWidth());
                button.Location = new Point(row.Right - button.Width, row.Y + (row.Height - 30) / 2);
                button.Click += (_, _) => act();
                dlg.Controls.Add(button);
                return button;
            }
            var openRow = dlg.AddRow("Open the game folder", ref y, 40);
            Act(openRow, "Open folder", () =>
            {
                try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _gameRoot + "\"") { UseShellExecute = true }); } catch { }
            });
            var checkRow = dlg.AddRow("Check all game files", ref y, 40);
            Act(checkRow, "Check now", () =>
            {
                // Refused while a first install downloads, because the files are checked when it
                // finishes.
                if (_installing)
                {
                    AzMessage.Show(dlg, "Please wait", "The game is still downloading. The files are checked when it's done.", AzKind.Info);
                    return;
                }
                dlg.Close();
                _ = RunVerificationAsync();
            });
            var avRow = dlg.AddRow(DefenderExclusion.IsAdded(_gameRoot)
                ? "Defender exclusion: added" : "Defender exclusion: not added", ref y, 40);
            Act(avRow, DefenderExclusion.IsAdded(_gameRoot) ? "Add again" : "Add", () =>
            {
                AddDefenderExclusion();
                dlg.Close();
            });
            var cfgRow = dlg.AddRow("Resolution and display", ref y, 40);
            Act(cfgRow, "Game settings", () =>
            {
                dlg.Close();
                OpenGameConfig();
            });
            var buttons = dlg.AddButtons(y + 6, "Done");
            buttons[0].Click += (_, _) => dlg.Close();
            // Shown here, and disposed by the finally block once it closes.
            dlg.ShowFor(this);
        }
        finally { dlg.Dispose(); }
    }

    // Drop-in for the MessageBox calls above: same wording, the launcher's own dialog.
    private static DialogResult Msg(IWin32Window? owner, string text, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
    {
        // Error, Warning and Question map to their kinds; every other icon becomes Info.
        var kind = icon == MessageBoxIcon.Error ? AzKind.Error :
            icon == MessageBoxIcon.Warning ? AzKind.Warning :
            icon == MessageBoxIcon.Question ? AzKind.Question : AzKind.Info;
        // The generic launcher title is replaced by one that fits the kind.
        if (title == "FensaRo Launcher")
            title = kind == AzKind.Error ? "Something went wrong" : kind == AzKind.Warning ? "Heads up" : "FensaRo";
        // Only YesNo, RetryCancel and OKCancel get two labels; every other button set shows a
        // single OK.
        var labels = buttons switch
        {
            MessageBoxButtons.YesNo => new[] { "Yes", "No" },
            MessageBoxButtons.RetryCancel => new[] { "Retry", "Cancel" },
            MessageBoxButtons.OKCancel => new[] { "OK", "Cancel" },
            _ => ["OK"]
        };
        var pick = AzMessage.Show(owner, title, text, kind, labels);
        // Any pick other than the first button, including "No", comes back as Cancel.
        if (pick != 0) return DialogResult.Cancel;
        return buttons switch
        {
            MessageBoxButtons.YesNo => DialogResult.Yes,
            _ => DialogResult.OK
        };
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    private static void OpenUrl(string target)
    {
        try
        {
            // The target is passed through SafeDns.BrowserUrl before the shell opens it; any error
            // is ignored.
            Process.Start(new ProcessStartInfo { FileName = SafeDns.BrowserUrl(target), UseShellExecute = true });
        }
        catch { }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the cancellation source, the server client and the status timer along with
            // the form.
            _lifetimeCts.Dispose();
            _serverClient.Dispose();
            _statusTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    [DllImport("user32.dll", EntryPoint = "LoadCursorFromFile", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern IntPtr LoadCursorFromFile(string fileName);

    [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
}
