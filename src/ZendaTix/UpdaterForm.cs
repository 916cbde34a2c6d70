/*
 * Runs a borderless, fixed-size launcher window that checks for game updates, downloads and
 * installs them, and then launches the game. When the form is shown, it loads news for the hero
 * slideshow in the background and awaits RunUpdaterAsync. That method may first set up an install
 * folder, then compares the installed version with the one the version service reports, installs a
 * package when needed, and ends in SetReady or an error state. The flags _busy and _canLaunch
 * decide what the primary button does, and SetReady can start a five-second auto-launch countdown
 * that ends in LaunchAndClose. Three WinForms timers drive the animation, the countdown and slide
 * rotation, and one HttpClient and one cancellation source serve every network call.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Net.Http;

namespace ZendaTix;

/// <summary>
/// RunUpdaterAsync and LoadNewsAsync are started from OnShown on the UI thread, so their awaits
/// resume there, and fields and controls are touched without locks.
/// </summary>
sealed class UpdaterForm : Form
{
    /// <summary>
    /// One client shared by the news, version, download and slide-image requests.
    /// </summary>
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// Cancelled in OnFormClosing and passed to every network call here. The catch filters test
    /// IsCancellationRequested to tell this shutdown apart from other cancellations.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Label _titleLabel = new();
    private readonly Label _statusLabel = new();
    private readonly Label _detailLabel = new();
    private readonly Label _versionLabel = new();
    private readonly Label _speedLabel = new();
    private readonly Label _changelogLabel = new();
    private readonly LinkLabel _changelogLink = new();
    private readonly HeroSlideshowControl _hero = new();
    private readonly FancyProgressRing _ring = new();
    private readonly GlowProgressBar _bar = new();
    private readonly Button _primaryButton = new();
    private readonly Button _closeButton = new();
    private readonly Button _settingsButton = new();
    private readonly Button _autoLaunchToggleButton = new();
    /// <summary>
    /// Decoded slide images keyed by URL, ignoring case. Entries stay until OnFormClosing disposes
    /// them all, and _currentSlideImage is always one of these entries.
    /// </summary>
    private readonly Dictionary<string, Image> _slideImageCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer _animationTimer = new();
    /// <summary>
    /// Ticks once a second while an auto-launch countdown runs, and only
    /// StartLaunchCountdownIfEnabled starts it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _launchCountdownTimer = new();
    /// <summary>
    /// Rotates the hero to the next news item every 10 seconds, and is started only after news has
    /// loaded successfully.
    /// </summary>
    private readonly System.Windows.Forms.Timer _slideshowTimer = new();
    /// <summary>
    /// Install paths, first built from the running executable and rebuilt when the first-run dialog
    /// picks a new install folder.
    /// </summary>
    private InstallLayout _layout;
    /// <summary>
    /// Loaded from _layout and loaded again whenever _layout is replaced, so saved settings follow
    /// the chosen install.
    /// </summary>
    private LauncherPreferences _preferences;
    private Image? _currentSlideImage;
    /// <summary>
    /// URL of the image on screen, used to skip a transition to the slide already shown.
    /// </summary>
    private string? _currentSlideUrl;
    private IReadOnlyList<NewsInfo> _newsItems = Array.Empty<NewsInfo>();
    /// <summary>
    /// True while RunUpdaterAsync runs. It blocks reentry, stops the launch button glow, and stops
    /// ShowSettings from restarting a countdown.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// SavePreferences returns early while this is set, so pushing preferences into controls never
    /// writes them back.
    /// </summary>
    private bool _applyingPreferences = false;
    /// <summary>
    /// Index of the news item on screen, always wrapped into range by ShowNews.
    /// </summary>
    private int _newsIndex;
    /// <summary>
    /// Seconds left before auto-launch, and 0 when no countdown is running.
    /// </summary>
    private int _launchCountdownSeconds = 0;
    /// <summary>
    /// Pulse phase in radians, wrapped to the range 0 to 2π by UpdateLaunchButtonGlow.
    /// </summary>
    private double _launchGlowPhase;
    /// <summary>
    /// When true, the primary button launches the game; when false, it only closes the launcher.
    /// </summary>
    private bool _canLaunch = true;

    /// <summary>
    /// Layout and preferences are set before the controls are built, because
    /// ApplyPreferencesToControls reads _preferences and WireWindowDragging hooks controls that
    /// BuildLayout has set up.
    /// </summary>
    public UpdaterForm()
    {
        _layout = new InstallLayout(Application.ExecutablePath, null);
        _preferences = LauncherPreferences.Load(_layout);
        ConfigureWindow();
        BuildLayout();
        ApplyPreferencesToControls();
        WireWindowDragging();
        // 16 ms is about 60 ticks per second, which advances the ring, the bar and the launch
        // button pulse together.
        _animationTimer.Interval = 16;
        _animationTimer.Tick += (_, _) => { _ring.Tick(); _bar.Tick(); UpdateLaunchButtonGlow(); };
        _animationTimer.Start();

        _launchCountdownTimer.Interval = 1000;
        _launchCountdownTimer.Tick += (_, _) => UpdateLaunchCountdown();

        _slideshowTimer.Interval = 10000;
        _slideshowTimer.Tick += (_, _) =>
        {
            // Rotation needs at least two items. ShowNews wraps the index past the last item back
            // to 0.
            if (_newsItems.Count > 1)
                ShowNews(_newsIndex + 1);
        };
    }

    /// <summary>
    /// News loading is not awaited, so slides can appear while the update flow runs. The update
    /// flow is awaited after base.OnShown, so the window is visible before any work starts.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _ = LoadNewsAsync();
        await RunUpdaterAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancelling first stops pending downloads and image fetches before the cached images are
        // disposed.
        _shutdown.Cancel();
        foreach (var image in _slideImageCache.Values)
            image.Dispose();

        base.OnFormClosing(e);
    }

    /// <summary>
    /// Paints the dark vertical gradient strip below the hero, which starts at y = 600. It also
    /// paints two translucent cyan ellipses: one over the top-right corner reaching past the right
    /// edge, and one on the left edge near the bottom strip.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        Rectangle bottom = new(0, 600, Width, Height - 600);
        using var brush = new LinearGradientBrush(bottom, Color.FromArgb(246, 15, 17, 24), Color.FromArgb(252, 26, 32, 46), 90f);
        e.Graphics.FillRectangle(brush, bottom);
        using var cyan = new SolidBrush(Color.FromArgb(32, 0, 190, 255));
        e.Graphics.FillEllipse(cyan, Width - 260, -110, 360, 260);
        e.Graphics.FillEllipse(cyan, -170, 595, 330, 220);
    }

    /// <summary>
    /// ReleaseCapture and SendMessage are Win32 imports used only by StartWindowDrag.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Setting the minimum and maximum size to the same 1280×864 fixes the window size. Because the
    /// window has no border, the form supplies its own close button and dragging.
    /// </summary>
    private void ConfigureWindow()
    {
        Text = "ZendaTix";
        Size = new Size(1280, 864);
        MinimumSize = Size;
        MaximumSize = Size;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        DoubleBuffered = true;
        // UserPaint and painting inside WM_PAINT let OnPaint draw the whole background, and double
        // buffering avoids flicker.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        BackColor = Color.FromArgb(15, 17, 24);
        Font = new Font("Segoe UI", 10f);

        // Prefers Res\launchericon.ico next to the executable, and falls back to the executable's
        // associated icon when that file is missing.
        string iconPath = Path.Combine(AppContext.BaseDirectory, "Res", "launchericon.ico");
        if (File.Exists(iconPath))
            Icon = new Icon(iconPath);
        else if (Icon.ExtractAssociatedIcon(Application.ExecutablePath) is { } icon)
            Icon = icon;
    }

    /// <summary>
    /// Builds every control at an absolute position on the fixed-size window. The hero, close and
    /// settings buttons sit on the form itself and are brought to the front so they stay above the
    /// fill-docked content panel. All other controls go into that panel.
    /// </summary>
    private void BuildLayout()
    {
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(34, 28, 34, 28), BackColor = Color.Transparent };
        Controls.Add(content);

        _hero.Location = new Point(0, 0);
        // The hero covers the top 604 pixels, slightly overlapping the painted strip that starts
        // at 600.
        _hero.Size = new Size(Width, 604);
        _hero.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Clicking a dot jumps straight to that news item, and the index is wrapped by ShowNews.
        _hero.DotClicked += (_, index) => ShowNews(index);
        Controls.Add(_hero);
        _hero.BringToFront();

        _closeButton.Text = "X";
        _closeButton.FlatStyle = FlatStyle.Flat;
        _closeButton.FlatAppearance.BorderSize = 0;
        _closeButton.ForeColor = Color.FromArgb(220, 230, 240);
        _closeButton.BackColor = Color.Transparent;
        _closeButton.Size = new Size(34, 30);
        // Sits 52 px from the right edge, with the settings button 40 px further left at Width −
        // 92.
        _closeButton.Location = new Point(Width - 52, 14);
        _closeButton.Click += (_, _) => Close();
        Controls.Add(_closeButton);
        _closeButton.BringToFront();

        _settingsButton.Text = "⚙";
        _settingsButton.FlatStyle = FlatStyle.Flat;
        _settingsButton.FlatAppearance.BorderSize = 0;
        _settingsButton.ForeColor = Color.FromArgb(220, 230, 240);
        _settingsButton.BackColor = Color.Transparent;
        _settingsButton.Font = new Font("Segoe UI Symbol", 13f, FontStyle.Regular);
        _settingsButton.Size = new Size(34, 30);
        _settingsButton.Location = new Point(Width - 92, 14);
        _settingsButton.Click += (_, _) => ShowSettings();
        Controls.Add(_settingsButton);
        _settingsButton.BringToFront();
        new ToolTip().SetToolTip(_settingsButton, "Settings");

        _titleLabel.Text = "MellaRex";
        _titleLabel.Font = new Font("Segoe UI Semibold", 24f, FontStyle.Bold);
        _titleLabel.ForeColor = Color.White;
        _titleLabel.AutoSize = true;
        _titleLabel.Location = new Point(0, 614);
        content.Controls.Add(_titleLabel);

        var subtitleLabel = new Label { Text = "Launcher and update manager", ForeColor = Color.FromArgb(156, 172, 193), Font = new Font("Segoe UI", 10f), AutoSize = true, Location = new Point(4, 654) };
        content.Controls.Add(subtitleLabel);

        _ring.Location = new Point(0, 690);
        _ring.Size = new Size(92, 92);
        content.Controls.Add(_ring);

        _statusLabel.Text = "Starting updater...";
        _statusLabel.ForeColor = Color.White;
        _statusLabel.Font = new Font("Segoe UI Semibold", 15f, FontStyle.Bold);
        _statusLabel.AutoSize = false;
        _statusLabel.Location = new Point(116, 684);
        _statusLabel.Size = new Size(660, 34);
        content.Controls.Add(_statusLabel);

        _detailLabel.Text = "Preparing update check";
        _detailLabel.ForeColor = Color.FromArgb(176, 190, 211);
        _detailLabel.Font = new Font("Segoe UI", 9.5f);
        _detailLabel.AutoSize = false;
        _detailLabel.Location = new Point(118, 720);
        _detailLabel.Size = new Size(660, 30);
        content.Controls.Add(_detailLabel);

        _bar.Location = new Point(118, 754);
        _bar.Size = new Size(660, 16);
        content.Controls.Add(_bar);

        _versionLabel.Text = "Version: checking";
        _versionLabel.ForeColor = Color.FromArgb(137, 223, 255);
        _versionLabel.AutoSize = false;
        _versionLabel.Location = new Point(118, 778);
        _versionLabel.Size = new Size(430, 25);
        content.Controls.Add(_versionLabel);

        _changelogLink.Text = "(Full Changelog)";
        _changelogLink.LinkColor = Color.FromArgb(137, 223, 255);
        _changelogLink.ActiveLinkColor = Color.White;
        _changelogLink.VisitedLinkColor = Color.FromArgb(137, 223, 255);
        _changelogLink.AutoSize = false;
        _changelogLink.Location = new Point(548, 778);
        _changelogLink.Size = new Size(132, 25);
        _changelogLink.Visible = false;
        _changelogLink.Cursor = Cursors.Hand;
        // The link area spans the whole text so the entire label is clickable.
        // ConfigureVersionInfo resets it the same way when it sets the text again.
        _changelogLink.LinkArea = new LinkArea(0, _changelogLink.Text.Length);
        _changelogLink.LinkClicked += (_, _) =>
        {
            // Tag holds a URL only after ConfigureVersionInfo found an http or https changelog
            // link; otherwise it is null and clicks do nothing.
            if (_changelogLink.Tag is string url)
                OpenExternalLink(url);
        };
        content.Controls.Add(_changelogLink);

        _speedLabel.Text = "";
        _speedLabel.ForeColor = Color.FromArgb(156, 172, 193);
        _speedLabel.TextAlign = ContentAlignment.MiddleRight;
        _speedLabel.AutoSize = false;
        _speedLabel.Location = new Point(686, 778);
        _speedLabel.Size = new Size(92, 25);
        content.Controls.Add(_speedLabel);

        _changelogLabel.Text = "No changelog loaded yet.";
        _changelogLabel.ForeColor = Color.FromArgb(176, 190, 211);
        _changelogLabel.Font = new Font("Segoe UI", 9.5f);
        _changelogLabel.BackColor = Color.Transparent;
        _changelogLabel.Location = new Point(0, 806);
        _changelogLabel.Size = new Size(780, 22);
        content.Controls.Add(_changelogLabel);

        _primaryButton.Text = "▶ Launch";
        // Stays disabled until RunUpdaterAsync reaches a ready or failed state.
        _primaryButton.Enabled = false;
        _primaryButton.FlatStyle = FlatStyle.Flat;
        _primaryButton.FlatAppearance.BorderSize = 0;
        _primaryButton.Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold);
        _primaryButton.ForeColor = Color.White;
        _primaryButton.BackColor = Color.FromArgb(0, 150, 220);
        _primaryButton.Size = new Size(216, 68);
        _primaryButton.Location = new Point(996, 674);
        // One handler for both roles: LaunchAndClose decides between launching and closing from
        // _canLaunch.
        _primaryButton.Click += (_, _) => LaunchAndClose();
        content.Controls.Add(_primaryButton);

        var launchModeLabel = new Label { Text = "Start game automatically", ForeColor = Color.FromArgb(156, 172, 193), Font = new Font("Segoe UI", 8.5f), AutoSize = true, Location = new Point(996, 756) };
        content.Controls.Add(launchModeLabel);

        _autoLaunchToggleButton.Size = new Size(216, 36);
        _autoLaunchToggleButton.Location = new Point(996, 780);
        // Flips the setting and saves it at once; SavePreferences also restyles the button and
        // handles a running countdown.
        _autoLaunchToggleButton.Click += (_, _) =>
        {
            _preferences.AutoLaunch = !_preferences.AutoLaunch;
            SavePreferences();
        };
        // Only sets the base flat style here; UpdateLaunchOptionStyles later applies the on/off
        // colours and text.
        ConfigureOptionButton(_autoLaunchToggleButton);
        content.Controls.Add(_autoLaunchToggleButton);
        _autoLaunchToggleButton.BringToFront();

        // Each footer button opens its URL through OpenExternalLink.
        AddFooterLink(content, "studio-home.example", FooterLinkIcon.Web, new Point(0, 826), new Size(154, 32), "https://studio-home.example");
        AddFooterLink(content, "Discord", FooterLinkIcon.Discord, new Point(170, 826), new Size(118, 32), "https://discord.gg/example-invite");
        AddFooterLink(content, "X / Twitter", FooterLinkIcon.X, new Point(304, 826), new Size(128, 32), "https://x.com/example_studio");
    }

    private static void ConfigureOptionButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold);
        button.ForeColor = Color.FromArgb(220, 230, 240);
        button.BackColor = Color.FromArgb(44, 55, 78);
        button.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Creates a footer button whose click opens url, and adds it to the parent's control
    /// collection.
    /// </summary>
    private static void AddFooterLink(Control parent, string text, FooterLinkIcon icon, Point location, Size size, string url)
    {
        var button = new FooterLinkButton
        {
            Text = text,
            IconKind = icon,
            Location = location,
            Size = size
        };
        button.Click += (_, _) => OpenExternalLink(url);
        parent.Controls.Add(button);
    }

    /// <summary>
    /// Shell execute hands the URL to the system's default handler. Any exception is swallowed, so
    /// a failed open shows nothing to the user.
    /// </summary>
    private static void OpenExternalLink(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fetches news once, shows the first item, preloads images in the background and starts
    /// rotation. Cancellation during shutdown is ignored. Any other failure shows a fixed
    /// "unavailable" message with no dots, and the slideshow timer is not started in that case.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            _newsItems = await new NewsApiClient(_httpClient).GetNewsAsync(_shutdown.Token);
            BuildNewsDots();
            ShowNews(0);
            // Not awaited, so rotation starts while images are still downloading.
            _ = PreloadNewsImagesAsync();
            _slideshowTimer.Start();
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
        catch
        {
            _hero.NewsTitle = "News unavailable";
            _hero.NewsMeta = "";
            _hero.NewsDescription = "Could not load the latest MellaRex news right now.";
            _hero.SetDots(0, 0);
            _hero.Invalidate();
        }
    }

    /// <summary>
    /// Downloads each item's image into the cache one after another and skips blank URLs. Each
    /// failure is ignored for that item, so one bad image does not stop the rest.
    /// </summary>
    private async Task PreloadNewsImagesAsync()
    {
        foreach (NewsInfo item in _newsItems)
        {
            if (string.IsNullOrWhiteSpace(item.Image))
                continue;
            try { await GetSlideImageAsync(item.Image); }
            catch { }
        }
    }

    private void BuildNewsDots()
    {
        // Sets the dot count and highlights the current index, making the same call as
        // UpdateNewsDots.
        _hero.SetDots(_newsItems.Count, _newsIndex);
    }

    /// <summary>
    /// With no items, shows a "No news" placeholder. Otherwise it wraps index into range, fills the
    /// hero text, redraws, and starts the image transition without awaiting it.
    /// </summary>
    private void ShowNews(int index)
    {
        if (_newsItems.Count == 0)
        {
            _hero.NewsTitle = "No news";
            _hero.NewsMeta = "";
            _hero.NewsDescription = "No enabled news items were returned.";
            _hero.SetDots(0, 0);
            _hero.Invalidate();
            return;
        }

        // The double modulo also wraps negative values. With 4 items, index 5 gives 1, and index
        // −1 gives ((−1 % 4) + 4) % 4 = 3.
        _newsIndex = ((index % _newsItems.Count) + _newsItems.Count) % _newsItems.Count;
        NewsInfo item = _newsItems[_newsIndex];
        // Blank titles become "Untitled", and titles are cut to 52 characters including the "..."
        // suffix.
        _hero.NewsTitle = Shorten(Fallback(item.Title ?? string.Empty, "Untitled"), 52);
        _hero.NewsMeta = FormatNewsMeta(item);
        // Line breaks and tag-like text are stripped before the description is cut to 260
        // characters.
        _hero.NewsDescription = Shorten(CleanNewsText(item.Description ?? string.Empty), 260);
        UpdateNewsDots();
        _hero.Invalidate();
        _ = TransitionToSlideAsync(item.Image);
    }

    private void UpdateNewsDots()
    {
        _hero.SetDots(_newsItems.Count, _newsIndex);
    }

    /// <summary>
    /// Returns without change for a blank URL or the URL already shown, compared ignoring case. The
    /// first image is set without animation and later ones animate. Every exception is swallowed,
    /// so a failed download leaves the current slide in place.
    /// </summary>
    private async Task TransitionToSlideAsync(string? imageUrl)
    {
        if (string.IsNullOrWhiteSpace(imageUrl) || string.Equals(_currentSlideUrl, imageUrl, StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            Image nextImage = await GetSlideImageAsync(imageUrl);
            // No current image means there is nothing on screen to animate from.
            if (_currentSlideImage is null)
            {
                _currentSlideImage = nextImage;
                _currentSlideUrl = imageUrl;
                _hero.SetImage(_currentSlideImage, animate: false);
                return;
            }

            _currentSlideUrl = imageUrl;
            _currentSlideImage = nextImage;
            _hero.SetImage(_currentSlideImage, animate: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the cached image when there is one. Otherwise it downloads the bytes, decodes them,
    /// and copies them into a new Bitmap. The copy is needed because an image from Image.FromStream
    /// depends on its stream, and both the stream and the decoded image are disposed on return.
    /// </summary>
    private async Task<Image> GetSlideImageAsync(string imageUrl)
    {
        if (_slideImageCache.TryGetValue(imageUrl, out Image? cached))
            return cached;

        byte[] imageBytes = await _httpClient.GetByteArrayAsync(imageUrl, _shutdown.Token);
        using var stream = new MemoryStream(imageBytes);
        using Image image = Image.FromStream(stream);
        Image cachedImage = new Bitmap(image);
        _slideImageCache[imageUrl] = cachedImage;
        return cachedImage;
    }

    /// <summary>
    /// Uses the item's Type as the meta line, or "News" when it is blank.
    /// </summary>
    private static string FormatNewsMeta(NewsInfo item)
    {
        return Fallback(item.Type ?? string.Empty, "News");
    }

    /// <summary>
    /// Turns line breaks into spaces, then repeatedly removes the first '&lt;' through the next
    /// '&gt;'. A '&lt;' with no later '&gt;' stops the loop and stays in the text. For example,
    /// "a&lt;b&gt;c&lt;/b&gt;" becomes "ac", while "x &lt; y" is returned unchanged.
    /// </summary>
    private static string CleanNewsText(string value)
    {
        value = value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
        while (true)
        {
            int start = value.IndexOf('<');
            if (start < 0)
                break;

            int end = value.IndexOf('>', start);
            if (end < 0)
                break;

            value = value.Remove(start, end - start + 1);
        }

        return value.Trim();
    }

    /// <summary>
    /// Main update flow. The steps run in order: make sure an install exists, create the data
    /// folders, read the installed version, fetch the latest, then either finish as up to date or
    /// download, install, write the version files and create shortcuts. Every exit sets _canLaunch
    /// and the button. Ready leaves it as Launch. A cancelled first-run setup, or a failure with no
    /// game present, turns it into Close. A failure with a game present offers "Launch anyway".
    /// </summary>
    private async Task RunUpdaterAsync()
    {
        if (_busy)
            return;
        _busy = true;
        _primaryButton.Enabled = false;
        // Stops any running countdown; the button text is set explicitly on the next line instead.
        StopLaunchCountdown(resetButtonText: false);
        _primaryButton.Text = "▶ Launch";
        _canLaunch = true;

        // Progress created on the UI thread posts its reports back there, so UpdateProgress can
        // touch controls during download and install.
        var progress = new Progress<ProgressInfo>(UpdateProgress);
        try
        {
            // Runs only when no game is found. PrepareFirstRunInstallLayout returns false only
            // when the install-folder dialog was not confirmed.
            if (!VersionService.HasGameInstall(_layout) && !PrepareFirstRunInstallLayout())
            {
                _canLaunch = false;
                SetStatus("Install cancelled", "No game install was found. Close the launcher or choose an install folder next time.");
                _primaryButton.Text = "Close";
                _primaryButton.Enabled = true;
                return;
            }

            EnsureDesktopShortcut();
            Directory.CreateDirectory(_layout.LauncherDataDirectory);
            Directory.CreateDirectory(_layout.DownloadDirectory);

            string? installedVersion = VersionService.GetInstalledVersion(_layout);
            // Read after the first-run step, which may have replaced _layout.
            bool hasGameInstall = VersionService.HasGameInstall(_layout);
            SetStatus("Checking for updates", "Contacting MellaRex update service...");
            _versionLabel.Text = string.IsNullOrWhiteSpace(installedVersion) ? "Installed version: unknown" : $"Installed version: {installedVersion}";

            var api = new VersionApiClient(_httpClient);
            VersionInfo? latest = await api.GetLatestVersionAsync(_shutdown.Token);
            // Missing version data is fatal only without a local install; with one, the user can
            // still launch.
            if (latest is null || string.IsNullOrWhiteSpace(latest.VersionNumber))
            {
                if (!hasGameInstall)
                    throw new InvalidOperationException("No local game install exists and the update service did not return a latest version.");

                SetReady("No update information is available. You can still launch the game.");
                return;
            }

            ConfigureVersionInfo(installedVersion, latest);
            // With an install present, a download happens only when VersionService reports that an
            // update is required. Without an install, the game is always downloaded.
            if (hasGameInstall && !VersionService.IsUpdateRequired(installedVersion, latest.VersionNumber))
            {
                _ring.Progress = 100;
                _bar.Progress = 100;
                SetReady("Game is up to date. Ready to launch.");
                return;
            }

            if (string.IsNullOrWhiteSpace(latest.DownloadUrl))
                throw new InvalidOperationException("The latest version has no download URL.");

            SetStatus(hasGameInstall ? "Update found" : "Installing game", hasGameInstall ? $"Version {latest.VersionNumber} is available. Downloading package..." : $"No local game install found. Downloading version {latest.VersionNumber}...");
            // Path.GetFileName drops any folder parts from the server's name, so the package lands
            // inside the download folder; "../pkg/v2.zip" becomes "v2.zip". When no name is given,
            // one is built from the version number.
            string fileName = Path.GetFileName(string.IsNullOrWhiteSpace(latest.FileName) ? $"MellaRex_{latest.VersionNumber}.zip" : latest.FileName);
            // Rejects names that end up blank, "." or "..".
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                throw new InvalidOperationException("The latest version has an invalid file name.");
            string packagePath = Path.Combine(_layout.DownloadDirectory, fileName);
            var downloader = new DownloadService(_httpClient);
            // The expected SHA-256 value and the shared progress reporter go to the downloader.
            // The installer then reads the package from the same packagePath.
            await downloader.DownloadAsync(latest.DownloadUrl, packagePath, latest.Sha256, progress, _shutdown.Token);

            var installer = new InstallService();
            await installer.InstallAsync(packagePath, _layout, progress, _shutdown.Token);

            // The version files are written only after the install returns, so an install that
            // throws leaves the previous version recorded.
            WriteLocalVersion(latest);
            CreateShortcuts();
            SetReady($"Updated to version {latest.VersionNumber}. Ready to launch.");
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // The window is closing, so no status is shown.
            _canLaunch = false;
        }
        catch (Exception ex)
        {
            // "Launch anyway" is offered only when a game install exists after the failure.
            _canLaunch = VersionService.HasGameInstall(_layout);
            SetStatus("Update failed", ex.Message);
            _primaryButton.Text = _canLaunch ? "Launch anyway" : "Close";
            _primaryButton.Enabled = true;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Mirrors the percentage into the ring and the bar. The detail line shows "done / total" bytes
    /// when the total is known, and otherwise repeats the stage. The speed label is cleared when
    /// the rate is zero or less.
    /// </summary>
    private void UpdateProgress(ProgressInfo info)
    {
        _ring.Progress = info.Percent;
        _bar.Progress = info.Percent;
        SetStatus(info.Stage, info.BytesTotal > 0 ? $"{Formatters.Bytes(info.BytesDone)} / {Formatters.Bytes(info.BytesTotal)}" : info.Stage);
        _speedLabel.Text = info.BytesPerSecond > 0 ? Formatters.Speed(info.BytesPerSecond) : "";
    }

    /// <summary>
    /// Shared end state for the successful paths: create shortcuts, show Ready, enable the button,
    /// and then possibly start the auto-launch countdown.
    /// </summary>
    private void SetReady(string detail)
    {
        CreateShortcuts();
        SetStatus("Ready", detail);
        _speedLabel.Text = "";
        _primaryButton.Enabled = true;
        AutoLaunchIfEnabled();
    }

    /// <summary>
    /// Returns true when installing can continue. Outside a temp location, it installs in place by
    /// creating the root and data folders and copying Res. Inside one, it asks for a folder, copies
    /// the launcher there, and rebuilds _layout and _preferences around the copied executable. It
    /// returns false only when the dialog is not confirmed.
    /// </summary>
    private bool PrepareFirstRunInstallLayout()
    {
        if (!ShouldPromptForInstallFolder(_layout.RootDirectory))
        {
            Directory.CreateDirectory(_layout.RootDirectory);
            Directory.CreateDirectory(_layout.LauncherDataDirectory);
            CopyLauncherResourceFolder(_layout.RootDirectory);
            EnsureDesktopShortcut();
            SetStatus("Installing game", "No game install was found. Installing into this folder.");
            return true;
        }

        using var dialog = new InstallLocationForm(GetDefaultInstallRoot());
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return false;

        InstallOptions options = dialog.Options;
        Directory.CreateDirectory(options.InstallRoot);
        string installedLauncherPath = CopyLauncherToInstallRoot(options.InstallRoot);

        // From here on, shortcuts, downloads and launches use the install folder and the copied
        // launcher.
        _layout = new InstallLayout(installedLauncherPath, options.InstallRoot);
        _preferences = LauncherPreferences.Load(_layout);
        ApplyPreferencesToControls();
        EnsureDesktopShortcut();
        return true;
    }

    /// <summary>
    /// True when the root is under the system temp path or LocalAppData\Temp, or contains a
    /// "\Temp\" or "\Temporary Internet Files\" segment, compared ignoring case. Because normalized
    /// paths end in a separator, a root of ...\Tempest\ does not match a temp root of ...\Temp\.
    /// </summary>
    private static bool ShouldPromptForInstallFolder(string rootDirectory)
    {
        string normalizedRoot = NormalizePathForCompare(rootDirectory);
        string tempRoot = NormalizePathForCompare(Path.GetTempPath());
        string localAppDataTemp = NormalizePathForCompare(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"));

        return normalizedRoot.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
            || normalizedRoot.StartsWith(localAppDataTemp, StringComparison.OrdinalIgnoreCase)
            || normalizedRoot.Contains(@"\Temporary Internet Files\", StringComparison.OrdinalIgnoreCase)
            || normalizedRoot.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes the path absolute, then trims trailing separators and adds exactly one: "C:\Games" and
    /// "C:\Games\" both become "C:\Games\".
    /// </summary>
    private static string NormalizePathForCompare(string path)
    {
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    private static string GetDefaultInstallRoot()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "MellaRexGame");
    }

    /// <summary>
    /// Copies the running executable into installRoot under the same file name, overwriting any
    /// existing copy, and then copies the Res files. When the source and target are the same file,
    /// nothing is copied and the path is returned.
    /// </summary>
    private string CopyLauncherToInstallRoot(string installRoot)
    {
        string currentPath = Application.ExecutablePath;
        string installedPath = Path.Combine(installRoot, Path.GetFileName(currentPath));
        if (string.Equals(Path.GetFullPath(currentPath), Path.GetFullPath(installedPath), StringComparison.OrdinalIgnoreCase))
            return installedPath;

        File.Copy(currentPath, installedPath, overwrite: true);
        CopyLauncherResourceFolder(installRoot);
        return installedPath;
    }

    /// <summary>
    /// Copies only the files directly inside Res, not subfolders, overwriting existing ones. It
    /// does nothing when the source Res folder does not exist.
    /// </summary>
    private static void CopyLauncherResourceFolder(string installRoot)
    {
        string sourceResRoot = Path.Combine(AppContext.BaseDirectory, "Res");
        if (!Directory.Exists(sourceResRoot))
            return;

        string targetResRoot = Path.Combine(installRoot, "Res");
        Directory.CreateDirectory(targetResRoot);
        foreach (string file in Directory.GetFiles(sourceResRoot))
        {
            string targetPath = Path.Combine(targetResRoot, Path.GetFileName(file));
            File.Copy(file, targetPath, overwrite: true);
        }
    }

    /// <summary>
    /// Shortcut errors do not stop the flow; the message replaces the changelog line, cut to 220
    /// characters.
    /// </summary>
    private void CreateShortcuts()
    {
        try
        {
            ShortcutService.CreateGameModeShortcuts(_layout);
            EnsureDesktopShortcut();
        }
        catch (Exception ex)
        {
            _changelogLabel.Text = Shorten($"Shortcut creation skipped: {ex.Message}", 220);
        }
    }

    /// <summary>
    /// Called from several steps; each failure only writes a note into the changelog line.
    /// </summary>
    private void EnsureDesktopShortcut()
    {
        try
        {
            ShortcutService.CreateLauncherDesktopShortcut(_layout);
        }
        catch (Exception ex)
        {
            _changelogLabel.Text = Shorten($"Desktop shortcut skipped: {ex.Message}", 220);
        }
    }

    private void SetStatus(string status, string detail)
    {
        _statusLabel.Text = status;
        _detailLabel.Text = detail;
    }

    /// <summary>
    /// Shows the installed and latest versions. When ChangelogValue is an http or https URL, the
    /// link is shown and the label gets the description. Otherwise ChangelogValue itself is shown
    /// as text, falling back to the description and then to a fixed message when it is null.
    /// </summary>
    private void ConfigureVersionInfo(string? installedVersion, VersionInfo latest)
    {
        _versionLabel.Text = $"Installed: {Fallback(installedVersion, "unknown")}  |  Latest: {latest.VersionNumber}";
        if (TryGetHttpUrl(latest.ChangelogValue, out string changelogUrl))
        {
            _changelogLink.Tag = changelogUrl;
            _changelogLink.Text = "(Full Changelog)";
            _changelogLink.LinkArea = new LinkArea(0, _changelogLink.Text.Length);
            _changelogLink.Visible = true;
            _changelogLabel.Text = Shorten(latest.Description ?? string.Empty, 180);
            return;
        }

        _changelogLink.Tag = null;
        _changelogLink.Visible = false;
        _changelogLabel.Text = Shorten(latest.ChangelogValue ?? latest.Description ?? "No changelog was provided.", 180);
    }

    /// <summary>
    /// Stops any countdown first. When _canLaunch is false, the window simply closes. A launch
    /// error keeps the window open and shows the message in the status line.
    /// </summary>
    private void LaunchAndClose()
    {
        StopLaunchCountdown(resetButtonText: false);
        if (!_canLaunch)
        {
            Close();
            return;
        }

        try
        {
            GameLauncher.Launch(_layout, GetSelectedLaunchMode());
            Close();
        }
        catch (Exception ex)
        {
            SetStatus("Launch failed", ex.Message);
        }
    }

    /// <summary>
    /// The countdown is paused while the modal settings dialog is open. Afterwards it restarts from
    /// 5 only if it was running before and launching is still possible.
    /// </summary>
    private void ShowSettings()
    {
        bool countdownWasRunning = _launchCountdownTimer.Enabled;
        StopLaunchCountdown(resetButtonText: true);

        using var settings = new SettingsForm(_layout, _preferences);
        settings.ShowDialog(this);
        ApplyPreferencesToControls();

        if (countdownWasRunning && !_busy && _canLaunch && _primaryButton.Enabled)
            StartLaunchCountdownIfEnabled();
    }

    private void AutoLaunchIfEnabled()
    {
        StartLaunchCountdownIfEnabled();
    }

    /// <summary>
    /// With auto-launch off, this only resets the text. With it on, the button shows "▶ Launch (5)"
    /// and the 1-second timer counts 4, 3, 2, 1, then launches on the fifth tick.
    /// </summary>
    private void StartLaunchCountdownIfEnabled()
    {
        if (!_preferences.AutoLaunch)
        {
            _primaryButton.Text = "▶ Launch";
            return;
        }

        _launchCountdownSeconds = 5;
        _primaryButton.Text = $"▶ Launch ({_launchCountdownSeconds})";
        _launchCountdownTimer.Start();
    }

    /// <summary>
    /// Text is reset only when the button would launch, so "Close" and "Launch anyway" labels are
    /// kept.
    /// </summary>
    private void StopLaunchCountdown(bool resetButtonText = true)
    {
        _launchCountdownTimer.Stop();
        _launchCountdownSeconds = 0;
        if (resetButtonText && _canLaunch && _primaryButton.Enabled)
            _primaryButton.Text = "▶ Launch";
    }

    /// <summary>
    /// Each tick takes one second off. Reaching 0 stops the timer before LaunchAndClose, so it
    /// cannot fire again.
    /// </summary>
    private void UpdateLaunchCountdown()
    {
        _launchCountdownSeconds--;
        if (_launchCountdownSeconds <= 0)
        {
            _launchCountdownTimer.Stop();
            LaunchAndClose();
            return;
        }

        _primaryButton.Text = $"▶ Launch ({_launchCountdownSeconds})";
    }

    /// <summary>
    /// Pulses the colour only while launching is possible; otherwise the colour is the fixed blue.
    /// The phase grows 0.035 rad per tick, so a full 2π cycle takes about 180 ticks, nominally 2.9
    /// s at 16 ms. A pulse running from 0 to 1 moves green from 138 to 180 and blue from 220 to
    /// 248.
    /// </summary>
    private void UpdateLaunchButtonGlow()
    {
        if (!_primaryButton.Enabled || !_canLaunch || _busy)
        {
            _primaryButton.BackColor = Color.FromArgb(0, 150, 220);
            return;
        }

        _launchGlowPhase = (_launchGlowPhase + 0.035) % (Math.PI * 2);
        double pulse = (Math.Sin(_launchGlowPhase) + 1) / 2;
        int blue = 220 + (int)(pulse * 28);
        int green = 138 + (int)(pulse * 42);
        _primaryButton.BackColor = Color.FromArgb(0, green, blue);
    }

    private void ApplyPreferencesToControls()
    {
        // The flag keeps SavePreferences from writing while controls are being synced.
        _applyingPreferences = true;
        UpdateLaunchOptionStyles();
        _applyingPreferences = false;
    }

    /// <summary>
    /// Saves right away and restyles the toggle. Turning auto-launch off cancels a running
    /// countdown. Turning it on only resets the text and does not start one.
    /// </summary>
    private void SavePreferences()
    {
        if (_applyingPreferences)
            return;

        _preferences.Save(_layout);
        UpdateLaunchOptionStyles();
        if (!_preferences.AutoLaunch)
            StopLaunchCountdown(resetButtonText: true);
        else
            _primaryButton.Text = "▶ Launch";
    }

    private void UpdateLaunchOptionStyles()
    {
        StyleOptionButton(_autoLaunchToggleButton, _preferences.AutoLaunch);
        _autoLaunchToggleButton.Text = _preferences.AutoLaunch ? "Auto-launch: On" : "Auto-launch: Off";
    }

    /// <summary>
    /// Selected buttons get the accent blue and white text; unselected ones get the muted panel
    /// colours.
    /// </summary>
    private static void StyleOptionButton(Button button, bool selected)
    {
        button.BackColor = selected ? Color.FromArgb(0, 150, 220) : Color.FromArgb(44, 55, 78);
        button.ForeColor = selected ? Color.White : Color.FromArgb(176, 190, 211);
    }

    private LaunchMode GetSelectedLaunchMode()
    {
        // The launch mode always comes from the saved preferences.
        return _preferences.DefaultLaunchMode;
    }

    /// <summary>
    /// Dragging can start from the form background, the hero, and the title, status and detail
    /// labels. Presses on hero dots are left alone so dot clicks still change slides.
    /// </summary>
    private void WireWindowDragging()
    {
        MouseDown += StartWindowDrag;
        _hero.MouseDown += (_, e) => { if (!_hero.IsDotHit(e.Location)) StartWindowDrag(_hero, e); };
        _titleLabel.MouseDown += StartWindowDrag;
        _statusLabel.MouseDown += StartWindowDrag;
        _detailLabel.MouseDown += StartWindowDrag;
    }

    /// <summary>
    /// Only the left button starts a drag. Capture is released first, and then the message is sent
    /// to this window's own handle.
    /// </summary>
    private void StartWindowDrag(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        ReleaseCapture();
        SendMessage(Handle, 0xA1, 0x2, 0);
    }

    /// <summary>
    /// Writes two small JSON files by string formatting: a version file in the game folder with
    /// only version_number, and a launcher cache holding the version, file name, download URL and a
    /// UTC round-trip timestamp. The doubled braces are literal braces in the interpolated strings.
    /// </summary>
    private void WriteLocalVersion(VersionInfo latest)
    {
        string version = latest.VersionNumber ?? string.Empty;
        Directory.CreateDirectory(_layout.GameDirectory);
        Directory.CreateDirectory(_layout.LauncherDataDirectory);
        File.WriteAllText(_layout.GameVersionPath, $"{{\n  \"version_number\": \"{version}\"\n}}");
        File.WriteAllText(_layout.CachedVersionPath, $"{{\n  \"version_number\": \"{version}\",\n  \"filename\": \"{latest.FileName ?? string.Empty}\",\n  \"download_url\": \"{latest.DownloadUrl}\",\n  \"updated_at\": \"{DateTimeOffset.UtcNow:O}\"\n}}");
    }

    /// <summary>
    /// Returns fallback when value is null, empty or whitespace.
    /// </summary>
    private static string Fallback(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Flattens line breaks and trims, then cuts the text to maxLength including a three-character
    /// "..." suffix. A 60-character text with a maximum of 52 keeps 49 characters plus "...". A
    /// maximum below 3 gives just "...".
    /// </summary>
    private static string Shorten(string value, int maxLength)
    {
        value = value.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
        return value.Length <= maxLength ? value : value[..Math.Max(0, maxLength - 3)] + "...";
    }

    /// <summary>
    /// Accepts only absolute http or https URIs after trimming. On success, url holds the trimmed
    /// text; on failure it is empty.
    /// </summary>
    private static bool TryGetHttpUrl(string? value, out string url)
    {
        url = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        string candidate = value.Trim();
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri))
            return false;

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;

        url = candidate;
        return true;
    }
}
