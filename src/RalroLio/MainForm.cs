/*
 * Builds and runs a borderless launcher window: it loads saved settings, lays out a custom-drawn
 * UI over a looping background animation, and lets the user pick an install folder, change
 * language, open links and news, and start the game. The constructor settles the install path and
 * saves settings before the UI exists. InitializeUi then builds the controls that ApplyLanguage
 * and SyncClientLocale fill in, and news is fetched in the background into three fixed cards.
 * Pressing play asks for a folder if none is set, fetches a manifest, has UpdateService bring the
 * folder up to date while the status label shows progress, re-applies the client locale and starts
 * Galvator.exe. A timer swaps JPEG frames from embedded resources into the background picture and
 * keeps the stream of the shown frame open until the next frame replaces it; launching the game
 * stops the timer.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using RalroLio.Services;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DrawingImage = System.Drawing.Image;
using Timer = System.Windows.Forms.Timer;

namespace RalroLio;

public class MainForm : Form
{
    /// <summary>
    /// ReleaseCapture and SendMessage are used together by Draggable_MouseDown so the borderless
    /// window can be moved from its own surface.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Message and hit-test values sent so Windows treats a left press as if it landed on a title
    /// bar.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HT_CAPTION = 0x2;

    /// <summary>
    /// One client is created with the form and handed to UpdateService, which uses it for the
    /// manifest, update and news requests.
    /// </summary>
    private readonly HttpClient _http = new();
    private readonly UpdateService _updateService;
    private readonly AppSettings _settings;
    private readonly LauncherSettings _launcherSettings;
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// Connected at the end of the constructor and disposed in OnFormClosed.
    /// </summary>
    private readonly DiscordPresenceService _discordPresence = new();
    /// <summary>
    /// Either empty or a full path produced by NormalizeInstallPath, so when set it always ends in
    /// a Galvator folder.
    /// </summary>
    private string _installPath = string.Empty;
    private Panel _overlay = null!;
    private PictureBox _background = null!;
    /// <summary>
    /// The timer interval comes from this value: 1000 / 12 = 83 ms after integer division.
    /// </summary>
    private const int BackgroundFps = 12;
    /// <summary>
    /// Encoded JPEG bytes of each embedded frame, decoded one at a time on each tick; empty when no
    /// frames are embedded or after StopBackgroundVideo.
    /// </summary>
    private byte[][] _backgroundFrames = Array.Empty<byte[]>();
    private int _backgroundFrameIndex;
    private Timer? _backgroundTimer;
    /// <summary>
    /// Stream behind the image the background currently shows. It has to outlive that image, so it
    /// is kept here and disposed with the image when the next frame arrives or the form closes.
    /// </summary>
    private MemoryStream? _backgroundFrameStream;
    private PictureBox _logo = null!;
    private Label _statusLabel = null!;
    private Label _pathLabel = null!;
    private Button _changeFolderButton = null!;
    private PictureBox _playButton = null!;
    /// <summary>
    /// Three parallel lists indexed by news card position 0 to 2: the summary label, the date label
    /// and the article URL. Each URL stays empty until news arrives.
    /// </summary>
    private readonly System.Collections.Generic.List<Label> _newsTexts = new();
    private readonly System.Collections.Generic.List<Label> _newsDates = new();
    private readonly System.Collections.Generic.List<string> _newsUrls = new();
    private Panel _languageButton = null!;
    private Panel _discordButton = null!;
    private Panel _siteButton = null!;
    private Label _minimizeButton = null!;
    private Label _closeButton = null!;
    private Panel _contentPanel = null!;
    private Panel _statusCard = null!;

    /// <summary>
    /// Order matters here. The language is set before any text is looked up, and the install path
    /// is settled before the UI shows it. The UI must exist before ApplyLanguage, SyncClientLocale
    /// and the news loader touch its controls.
    /// </summary>
    public MainForm()
    {
        _settings = ConfigService.LoadAppSettings();
        _updateService = new UpdateService(_http);
        _launcherSettings = ConfigService.LoadLauncherSettings();
        // Falls back to "en" when no language was saved.
        LocalizationService.SetLanguage(string.IsNullOrEmpty(_launcherSettings.Language) ? "en" : _launcherSettings.Language);
        // The shortcut is attempted on each start until EnsureDesktopShortcut reports success, and
        // only a success is saved.
        if (!_launcherSettings.DesktopShortcutCreated)
        {
            _launcherSettings.DesktopShortcutCreated = ShortcutService.EnsureDesktopShortcut();
            if (_launcherSettings.DesktopShortcutCreated)
                ConfigService.SaveLauncherSettings(_launcherSettings);
        }
        // A stored C:\Games becomes C:\Games\Galvator. Settings are rewritten only when
        // normalizing changed more than letter case, so an already normalized path does not cause
        // a save on later starts.
        _installPath = NormalizeInstallPath(_launcherSettings.InstallPath);
        if (!string.Equals(_launcherSettings.InstallPath, _installPath, StringComparison.OrdinalIgnoreCase))
        {
            _launcherSettings.InstallPath = _installPath;
            ConfigService.SaveLauncherSettings(_launcherSettings);
        }

        InitializeUi();
        ApplyLanguage();
        SyncClientLocale();
        _discordPresence.Connect(_settings.DiscordAppId, _settings.WebsiteUrl, _settings.DiscordUrl);
        // Not awaited. The cards keep their placeholder text until the fetch completes.
        _ = LoadNewsAsync();
    }

    /// <summary>
    /// Builds a layered tree: the background picture holds a translucent overlay, and the overlay
    /// holds the full-size content panel plus the logos, window buttons and icon buttons. All
    /// positions are absolute pixels in the fixed 1120 x 680 client area.
    /// </summary>
    private void InitializeUi()
    {
        Text = "RalroLio";
        ClientSize = new Size(1120, 680);
        // Without a border there is no title bar, so Draggable_MouseDown handles moving and the
        // two labels built below handle closing and minimizing.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(12, 14, 19);
        Icon = LoadEmbeddedIcon("logo.ico");

        _background = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.StretchImage,
            Image = LoadEmbeddedImage("background.jpg")
        };
        _background.MouseDown += Draggable_MouseDown;
        Controls.Add(_background);

        _overlay = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(125, 0, 0, 0)
        };
        _overlay.MouseDown += Draggable_MouseDown;
        _background.Controls.Add(_overlay);
        StartBackgroundVideo();

        // Spans the whole client area; its transparent back color lets the overlay and background
        // show through.
        _contentPanel = new Panel
        {
            BackColor = Color.Transparent,
            Location = new Point(0, 0),
            Size = new Size(ClientSize.Width, ClientSize.Height)
        };
        _contentPanel.MouseDown += Draggable_MouseDown;
        _overlay.Controls.Add(_contentPanel);

        var gold = new Panel { BackColor = Color.FromArgb(224, 190, 92), Location = new Point(48, 452), Size = new Size(44, 3) };
        _contentPanel.Controls.Add(gold);

        var latestNewsLabel = new Label
        {
            Text = "Latest news",
            AutoSize = true,
            ForeColor = Color.FromArgb(224, 190, 92),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            BackColor = Color.Transparent,
            Location = new Point(48, 468)
        };
        _contentPanel.Controls.Add(latestNewsLabel);

        var heroText = new Label
        {
            Text = "YOUR WORLD.\nYOUR ADVENTURE.",
            AutoSize = true,
            ForeColor = Color.FromArgb(249, 243, 227),
            Font = new Font("Georgia", 27f, FontStyle.Bold),
            BackColor = Color.Transparent,
            Location = new Point(48, 190)
        };
        _contentPanel.Controls.Add(heroText);
        var heroSubtitle = new Label
        {
            Text = "RETURN TO THE WORLD THAT STARTED IT ALL.\nBEGIN YOUR NEXT CHAPTER IN AZEROTH.",
            AutoSize = true,
            ForeColor = Color.FromArgb(222, 211, 190),
            Font = new Font("Georgia", 9.5f),
            BackColor = Color.Transparent,
            Location = new Point(50, 278)
        };
        _contentPanel.Controls.Add(heroSubtitle);

        // Centred horizontally: (1120 - 800) / 2 = 160.
        _logo = new PictureBox
        {
            Image = LoadEmbeddedImage("logo.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Location = new Point((ClientSize.Width - 800) / 2, 0),
            Size = new Size(800, 115)
        };
        _overlay.Controls.Add(_logo);

        var sidebarLogo = new PictureBox
        {
            Image = LoadEmbeddedImage("logo1.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Location = new Point(8, 8),
            Size = new Size(80, 80)
        };
        _overlay.Controls.Add(sidebarLogo);

        // Window controls are placed from the right edge: close at 1120 - 52 = 1068, minimize 36
        // pixels to its left.
        _closeButton = CreateWindowControlLabel("✕", new Point(ClientSize.Width - 52, 8));
        _closeButton.Click += (_, _) => Close();
        _overlay.Controls.Add(_closeButton);

        _minimizeButton = CreateWindowControlLabel("—", new Point(ClientSize.Width - 88, 8));
        _minimizeButton.Click += (_, _) => WindowState = FormWindowState.Minimized;
        _overlay.Controls.Add(_minimizeButton);

        // Three circle buttons sit 44 pixels apart along the top right. BringToFront keeps each
        // one above the content panel, which was added to the overlay first and covers all of it.
        _languageButton = CreateCircleIconButton("langue.png", new Point(ClientSize.Width - 146, 48), LanguageButton_Click);
        _overlay.Controls.Add(_languageButton);
        _languageButton.BringToFront();

        _discordButton = CreateCircleIconButton("discord.png", new Point(ClientSize.Width - 102, 48), (_, _) => OpenUrl(_settings.DiscordUrl));
        _overlay.Controls.Add(_discordButton);
        _discordButton.BringToFront();

        _siteButton = CreateCircleIconButton("site.png", new Point(ClientSize.Width - 58, 48), (_, _) => OpenUrl(_settings.WebsiteUrl));
        _overlay.Controls.Add(_siteButton);
        _siteButton.BringToFront();

        _statusCard = new Panel
        {
            BackColor = Color.Transparent,
            Location = new Point(48, 330),
            Size = new Size(280, 76)
        };
        // A factor of 0.9 makes the status card more opaque than the news cards, which use 0.78.
        StyleCard(_statusCard, 0.9f);
        _statusCard.Controls.Add(CreateSmallLabel("CLIENT STATUS", new Point(16, 13), Color.FromArgb(224, 190, 92), true));
        _statusLabel = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(246, 244, 237),
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            BackColor = Color.Transparent,
            Location = new Point(16, 39)
        };
        _statusCard.Controls.Add(_statusLabel);
        _contentPanel.Controls.Add(_statusCard);

        // Three news cards, 352 pixels apart (336 wide plus a 16 pixel gap), starting at x = 48.
        for (var i = 0; i < 3; i++)
        {
            var card = new Panel
            {
                BackColor = Color.Transparent,
                Location = new Point(48 + (i * 352), 490),
                Size = new Size(336, 120)
            };
            StyleCard(card, 0.78f);

            var date = CreateSmallLabel("DATE", new Point(12, 10), Color.FromArgb(224, 190, 92), true);
            var news = CreateSmallLabel("Visit the website for the latest Galvator news", new Point(12, 32), Color.White, false);
            // A width of 312 with height 0 lets the summary wrap inside the card and grow
            // downward.
            news.MaximumSize = new Size(312, 0);
            card.Controls.Add(date);
            card.Controls.Add(news);
            // Copied on each pass so every click handler opens its own card index rather than the
            // loop variable's final value.
            var newsIndex = i;
            // The hand cursor also tells AttachDragToContent to skip this card, so a press on the
            // card raises Click instead of starting a window move.
            card.Cursor = Cursors.Hand;
            card.Click += (_, _) => OpenNews(newsIndex);
            _newsTexts.Add(news);
            _newsDates.Add(date);
            _newsUrls.Add(string.Empty);
            _contentPanel.Controls.Add(card);
        }

        // Hidden, but ApplyLanguage and the folder handlers still keep its text current.
        _pathLabel = new Label
        {
            AutoSize = true,
            Visible = false,
            ForeColor = Color.FromArgb(174, 178, 188),
            Font = new Font("Segoe UI", 8.5f),
            BackColor = Color.Transparent,
            Location = new Point(48, ClientSize.Height - 184),
            MaximumSize = new Size(300, 0)
        };
        _contentPanel.Controls.Add(_pathLabel);

        // Both bottom buttons sit at y = 680 - 61 = 619, so the 48-pixel height leaves 13 pixels
        // below them.
        _changeFolderButton = new Button
        {
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(39, 43, 52),
            ForeColor = Color.FromArgb(232, 232, 228),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            AutoEllipsis = true,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(142, 48),
            Location = new Point(48, ClientSize.Height - 61)
        };
        _changeFolderButton.FlatAppearance.BorderSize = 0;
        _changeFolderButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(58, 62, 73);
        // Clips the button to rounded corners; a Region limits both painting and mouse hits.
        _changeFolderButton.Region = CreateRoundedRegion(_changeFolderButton.Size, 12);
        AttachHover(_changeFolderButton, Color.FromArgb(39, 43, 52), Color.FromArgb(28, 31, 39));
        _changeFolderButton.Click += ChangeFolderButton_Click;
        _contentPanel.Controls.Add(_changeFolderButton);

        _playButton = new PictureBox
        {
            Image = LoadEmbeddedImage("playbtn.png"),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand,
            Size = new Size(142, 48),
            Location = new Point(208, ClientSize.Height - 61)
        };
        _playButton.Region = CreateRoundedRegion(_playButton.Size, 12);
        AttachImageHover(_playButton);
        _playButton.Click += PlayButton_Click;
        _contentPanel.Controls.Add(_playButton);

        // Controls added later sit lower in the z-order, so these four were behind _contentPanel.
        // Raising them keeps the logos and window buttons visible and clickable.
        _logo.BringToFront();
        sidebarLogo.BringToFront();
        _minimizeButton.BringToFront();
        _closeButton.BringToFront();
        // Runs last so the recursion reaches every control built above.
        AttachDragToContent(_contentPanel);
    }

    /// <summary>
    /// Joins four quarter-circle arcs with straight edges. For a 142 x 48 size and radius 12, each
    /// corner arc fills a 24 x 24 square.
    /// </summary>
    private static Region CreateRoundedRegion(Size size, int radius)
    {
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
        path.AddArc(size.Width - radius * 2, 0, radius * 2, radius * 2, 270, 90);
        path.AddArc(size.Width - radius * 2, size.Height - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(0, size.Height - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return new Region(path);
    }

    /// <summary>
    /// Owner-draws a translucent rounded card on each Paint: a dark vertical gradient fill, a
    /// bronze outer edge, a faint inner edge and a short gold glow along the top. The opacity
    /// argument scales every alpha, so 0.9 gives a fill alpha of (int)(235 * 0.9) = 211 and 0.78
    /// gives 183.
    /// </summary>
    private static void StyleCard(Panel card, float opacity)
    {
        card.Padding = new Padding(1);
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The inset rectangle is Width - 3 by Height - 3 so the 1.2 pixel pen stays inside the
            // panel.
            var rect = new Rectangle(1, 1, card.Width - 3, card.Height - 3);
            using var path = CreateRoundedPath(rect, 10);
            using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(rect,
                Color.FromArgb((int)(235 * opacity), 35, 27, 25),
                Color.FromArgb((int)(235 * opacity), 12, 14, 18),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical);
            using var edge = new Pen(Color.FromArgb((int)(185 * opacity), 173, 125, 53), 1.2f);
            using var innerEdge = new Pen(Color.FromArgb((int)(55 * opacity), 255, 220, 129), 1f);
            e.Graphics.FillPath(brush, path);
            e.Graphics.DrawPath(edge, path);
            using var innerPath = CreateRoundedPath(new Rectangle(3, 3, card.Width - 7, card.Height - 7), 8);
            e.Graphics.DrawPath(innerEdge, innerPath);
            // The glow spans a third of the card width but at least 36 pixels, fading from
            // transparent on the left to gold on the right.
            using var topGlow = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(12, 1, Math.Max(36, card.Width / 3), 2),
                Color.FromArgb(0, 231, 191, 87),
                Color.FromArgb((int)(210 * opacity), 231, 191, 87),
                System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(topGlow, 12, 1, Math.Max(36, card.Width / 3), 2);
        };
    }

    /// <summary>
    /// Same arc layout as CreateRoundedRegion, offset by the rectangle's origin. The caller owns
    /// and disposes the returned path.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(bounds.X, bounds.Y, radius * 2, radius * 2, 180, 90);
        path.AddArc(bounds.Right - radius * 2, bounds.Y, radius * 2, radius * 2, 270, 90);
        path.AddArc(bounds.Right - radius * 2, bounds.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
        path.AddArc(bounds.X, bounds.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Uppercase labels get a smaller bold font (7.5 pt) and others a regular 8.5 pt one.
    /// ToUpperInvariant keeps the casing independent of the current culture.
    /// </summary>
    private static Label CreateSmallLabel(string text, Point location, Color color, bool uppercase)
    {
        return new Label
        {
            Text = uppercase ? text.ToUpperInvariant() : text,
            AutoSize = true,
            ForeColor = color,
            Font = new Font("Segoe UI", uppercase ? 7.5f : 8.5f, uppercase ? FontStyle.Bold : FontStyle.Regular),
            BackColor = Color.Transparent,
            Location = location
        };
    }

    /// <summary>
    /// Walks the control tree and wires window dragging onto everything not meant to be clicked.
    /// Buttons, picture boxes and hand-cursor panels such as the news cards are skipped, but their
    /// children are still visited.
    /// </summary>
    private void AttachDragToContent(Control control)
    {
        if (control is not Button and not PictureBox && !(control is Panel && control.Cursor == Cursors.Hand))
            control.MouseDown += Draggable_MouseDown;
        foreach (Control child in control.Controls)
            AttachDragToContent(child);
    }

    private Label CreateWindowControlLabel(string text, Point location)
    {
        return new Label
        {
            Text = text,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11f),
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(28, 28),
            Location = location,
            Cursor = Cursors.Hand
        };
    }

    /// <summary>
    /// Builds a 34 x 34 white panel clipped to a circle, with an 18 x 18 icon centred at (8, 8).
    /// The click handler goes on both the panel and the icon because a click on the child icon does
    /// not reach the panel.
    /// </summary>
    private Panel CreateCircleIconButton(string imageFileName, Point location, EventHandler onClick)
    {
        var size = new Size(34, 34);
        var button = new Panel
        {
            Location = location,
            Size = size,
            BackColor = Color.White,
            Cursor = Cursors.Hand
        };
        AttachHover(button, Color.White, Color.FromArgb(210, 210, 210));

        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddEllipse(0, 0, size.Width, size.Height);
        button.Region = new Region(path);

        var icon = new PictureBox
        {
            Image = LoadEmbeddedImage(imageFileName),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Size = new Size(18, 18),
            Location = new Point((size.Width - 18) / 2, (size.Height - 18) / 2),
            Cursor = Cursors.Hand
        };
        AttachImageHover(icon);
        button.Controls.Add(icon);
        button.Click += onClick;
        icon.Click += onClick;
        return button;
    }

    /// <summary>
    /// Fades BackColor from its current color toward the target over 8 ticks of 15 ms, about 120
    /// ms. Starting from the current color means a leave during a running enter fades back from
    /// wherever it is. Example: white toward 210 at step 4 gives t = 0.5 and red 255 - 45 * 0.5 =
    /// 232.
    /// </summary>
    private static void AttachHover(Control control, Color normal, Color hover)
    {
        control.BackColor = normal;
        var timer = new Timer { Interval = 15 };
        Color start = normal;
        Color target = normal;
        int step = 0;
        timer.Tick += (_, _) =>
        {
            step++;
            // t is capped at 1, so the last tick lands exactly on the target before the timer
            // stops.
            var t = Math.Min(1f, step / 8f);
            control.BackColor = Color.FromArgb(
                (int)(start.A + (target.A - start.A) * t),
                (int)(start.R + (target.R - start.R) * t),
                (int)(start.G + (target.G - start.G) * t),
                (int)(start.B + (target.B - start.B) * t));
            if (t >= 1f)
                timer.Stop();
        };
        void animate(Color destination)
        {
            start = control.BackColor;
            target = destination;
            step = 0;
            timer.Start();
        }
        control.MouseEnter += (_, _) => animate(hover);
        control.MouseLeave += (_, _) => animate(normal);
    }

    /// <summary>
    /// Precomputes five copies at brightness 1.0, 0.93, 0.86, 0.79 and 0.72 and steps through them
    /// on a 15 ms timer. It moves forward on mouse enter and backward on leave, stopping at either
    /// end. Does nothing for a picture without an image.
    /// </summary>
    private static void AttachImageHover(PictureBox picture)
    {
        var normal = picture.Image;
        if (normal is null)
            return;
        var frames = Enumerable.Range(0, 5)
            .Select(index => DarkenImage(normal, 1f - (index * 0.07f)))
            .ToArray();
        var timer = new Timer { Interval = 15 };
        int frame = 0;
        int direction = 1;
        timer.Tick += (_, _) =>
        {
            // Clamping keeps the index inside the array when a tick arrives at an end; reaching
            // frame 0 or 4 stops the timer.
            frame = Math.Clamp(frame + direction, 0, frames.Length - 1);
            picture.Image = frames[frame];
            if (frame == 0 || frame == frames.Length - 1)
                timer.Stop();
        };
        picture.MouseEnter += (_, _) =>
        {
            direction = 1;
            timer.Start();
        };
        picture.MouseLeave += (_, _) =>
        {
            direction = -1;
            timer.Start();
        };
    }

    /// <summary>
    /// Redraws the source through a color matrix whose diagonal scales red, green and blue by the
    /// brightness while alpha keeps a scale of 1, so transparent areas stay transparent. Returns a
    /// new bitmap owned by the caller.
    /// </summary>
    private static DrawingImage DarkenImage(DrawingImage source, float brightness)
    {
        var bitmap = new Bitmap(source.Width, source.Height);
        using var graphics = Graphics.FromImage(bitmap);
        using var attributes = new System.Drawing.Imaging.ImageAttributes();
        var matrix = new System.Drawing.Imaging.ColorMatrix(
            new float[][]
            {
                new[] { brightness, 0, 0, 0, 0 },
                new[] { 0, brightness, 0, 0, 0 },
                new[] { 0, 0, brightness, 0, 0 },
                new float[] { 0, 0, 0, 1, 0 },
                new float[] { 0, 0, 0, 0, 0 }
            });
        attributes.SetColorMatrix(matrix);
        graphics.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
        return bitmap;
    }

    /// <summary>
    /// Only left presses start a move. The code releases the capture the control took on the press,
    /// then sends a non-client left-button-down with a caption hit test, so Windows runs its own
    /// move loop as if the title bar were dragged.
    /// </summary>
    private void Draggable_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;
        ReleaseCapture();
        SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
    }

    /// <summary>
    /// Only these controls change with the language; the hero texts, the news heading and the card
    /// placeholders keep the text set in InitializeUi. Resetting the status to the ready text also
    /// replaces any progress or error message.
    /// </summary>
    private void ApplyLanguage()
    {
        _statusLabel.Text = LocalizationService.Get("Ready");
        _changeFolderButton.Text = LocalizationService.Get("ChangeFolder");
        _toolTip.SetToolTip(_playButton, LocalizationService.Get("Play"));
        _toolTip.SetToolTip(_discordButton, LocalizationService.Get("Discord"));
        _toolTip.SetToolTip(_siteButton, LocalizationService.Get("Website"));
        _toolTip.SetToolTip(_minimizeButton, LocalizationService.Get("Minimize"));
        _toolTip.SetToolTip(_closeButton, LocalizationService.Get("Close"));
        _toolTip.SetToolTip(_languageButton, LocalizationService.Get("Language"));
        _pathLabel.Text = string.IsNullOrEmpty(_installPath)
            ? LocalizationService.Get("NoFolderSelected")
            : _installPath;
    }

    /// <summary>
    /// Writes the client locale only when a folder is set and the current language has an entry in
    /// WowLocaleCodes; otherwise the client config is left unchanged.
    /// </summary>
    private void SyncClientLocale()
    {
        if (!string.IsNullOrEmpty(_installPath) &&
            LocalizationService.WowLocaleCodes.TryGetValue(LocalizationService.CurrentLanguage, out var wowLocale))
        {
            ClientConfigService.SetLocale(_installPath, wowLocale);
        }
    }

    /// <summary>
    /// A new menu is built from AvailableLanguages on each click and shown just below the button.
    /// </summary>
    private void LanguageButton_Click(object? sender, EventArgs e)
    {
        var menu = new ContextMenuStrip();
        foreach (var (code, label) in LocalizationService.AvailableLanguages)
        {
            var item = new ToolStripMenuItem(label) { Tag = code };
            // The handler uses the captured code; the Tag holds the same value.
            item.Click += (_, _) => OnLanguageSelected(code);
            menu.Items.Add(item);
        }

        menu.Show(_languageButton, new Point(0, _languageButton.Height));
    }

    /// <summary>
    /// Saves the choice first so it survives a restart, then switches the language, relabels the UI
    /// and pushes the matching locale into the client folder.
    /// </summary>
    private void OnLanguageSelected(string code)
    {
        _launcherSettings.Language = code;
        ConfigService.SaveLauncherSettings(_launcherSettings);
        LocalizationService.SetLanguage(code);
        ApplyLanguage();
        SyncClientLocale();
    }

    /// <summary>
    /// Cancelling the dialog changes nothing. A chosen folder is normalized like a stored one, so
    /// picking C:\Games installs to C:\Games\Galvator.
    /// </summary>
    private void ChangeFolderButton_Click(object? sender, EventArgs e)
    {
        var folder = PickFolder();
        if (string.IsNullOrEmpty(folder))
            return;
        _installPath = NormalizeInstallPath(folder);
        _pathLabel.Text = _installPath;
        _launcherSettings.InstallPath = _installPath;
        ConfigService.SaveLauncherSettings(_launcherSettings);
        SyncClientLocale();
    }

    /// <summary>
    /// Blank URLs are ignored. UseShellExecute lets the shell open the URL with its default handler
    /// instead of treating it as an executable path.
    /// </summary>
    private void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Fetches the news list and fills at most three cards in order. With fewer items, the
    /// remaining cards keep their placeholders and empty URLs; any exception leaves every card as
    /// it was.
    /// </summary>
    private async System.Threading.Tasks.Task LoadNewsAsync()
    {
        try
        {
            var news = await _updateService.GetNewsAsync("https://game-site.example/news/", System.Threading.CancellationToken.None);
            // The form may have been closed during the await; returning then keeps the code away
            // from disposed labels.
            if (IsDisposed || news.Count == 0)
                return;
            for (var i = 0; i < Math.Min(3, news.Count); i++)
            {
                _newsTexts[i].Text = news[i].Summary;
                _newsDates[i].Text = news[i].PublishedAt;
                _newsUrls[i] = news[i].ArticleUrl;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens a card's article only when the index is in range and the URL parses as an absolute
    /// http or https URI. Cards still holding an empty URL do nothing.
    /// </summary>
    private void OpenNews(int index)
    {
        if (index >= 0 && index < _newsUrls.Count && !string.IsNullOrWhiteSpace(_newsUrls[index])
            && Uri.TryCreate(_newsUrls[index], UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            OpenUrl(uri.AbsoluteUri);
    }

    /// <summary>
    /// Declared async void because it is an event handler. The finally block re-enables both
    /// buttons whether the update succeeds, fails or the folder picker is cancelled.
    /// </summary>
    private async void PlayButton_Click(object? sender, EventArgs e)
    {
        try
        {
            // With no folder yet, the user must pick one before anything is downloaded; cancelling
            // ends the click quietly.
            if (string.IsNullOrEmpty(_installPath))
            {
                var folder = PickFolder();
                if (string.IsNullOrEmpty(folder))
                    return;
                _installPath = NormalizeInstallPath(folder);
                _pathLabel.Text = _installPath;
                _launcherSettings.InstallPath = _installPath;
                ConfigService.SaveLauncherSettings(_launcherSettings);
            }

            // Both buttons stay disabled during the update, so a second click can neither start
            // another update nor change the folder underneath it.
            _playButton.Enabled = false;
            _changeFolderButton.Enabled = false;
            _statusLabel.Text = LocalizationService.Get("CheckingUpdates");

            var manifest = await _updateService.GetManifestAsync(_settings.ManifestUrl, System.Threading.CancellationToken.None);
            // A Progress created here on the UI thread posts each report back to that thread, so
            // the callback can set the label directly.
            var progress = new Progress<UpdateProgress>(p => _statusLabel.Text = FormatProgress(p));
            await _updateService.CheckAndUpdateAsync(manifest, _installPath, progress, System.Threading.CancellationToken.None);
            // Applied after the update, so the locale is set on the client files as the update
            // left them.
            SyncClientLocale();
            _statusLabel.Text = LocalizationService.Get("UpToDateLaunching");
            LaunchGame();
        }
        catch (Exception ex)
        {
            // Any failure from the manifest, the update or the launch is shown with its message,
            // and the status then asks the user to retry.
            MessageBox.Show(this, LocalizationService.Get("ErrorOccurred") + "\n" + ex.Message, "RalroLio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _statusLabel.Text = LocalizationService.Get("ErrorRetry");
        }
        finally
        {
            _playButton.Enabled = true;
            _changeFolderButton.Enabled = true;
        }
    }

    /// <summary>
    /// Example: UpdatingFile with Current 2, Total 7, BytesRead 5242880 and BytesTotal 10485760
    /// shows the updating text, "2/7 - 5.0" and "10.0", each number followed by the localized unit.
    /// A missing BytesRead counts as 0, and any other stage yields an empty string, which blanks
    /// the label.
    /// </summary>
    private static string FormatProgress(UpdateProgress p)
    {
        return p.Stage switch
        {
            UpdateStage.VerifyingFile => $"{LocalizationService.Get("Checking")} {p.Current}/{p.Total}",
            UpdateStage.UpdatingFile =>
                p.BytesTotal.HasValue
                    ? $"{LocalizationService.Get("Updating")} {p.Current}/{p.Total} - {FormatMegabytes(p.BytesRead ?? 0)} / {FormatMegabytes(p.BytesTotal.Value)}"
                    : $"{LocalizationService.Get("Updating")} {p.Current}/{p.Total}",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Divides by 1024 twice and keeps one decimal using the current culture's separator, so
    /// 1572864 bytes shows as 1.5 or 1,5.
    /// </summary>
    private static string FormatMegabytes(long bytes)
        => $"{bytes / 1024d / 1024d:0.0} {LocalizationService.Get("MegabytesUnit")}";

    /// <summary>
    /// Empty or whitespace input stays empty. Otherwise the path is made absolute and must end in a
    /// folder named Galvator, matched without regard to case: D:\Games becomes D:\Games\Galvator,
    /// while D:\Games\galvator is kept as is.
    /// </summary>
    private static string NormalizeInstallPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        var full = Path.GetFullPath(path);
        return string.Equals(Path.GetFileName(full), "Galvator", StringComparison.OrdinalIgnoreCase)
            ? full
            : Path.Combine(full, "Galvator");
    }

    private void LaunchGame()
    {
        // Searches only the top level of the install folder for Galvator.exe, matching the name
        // without regard to case. If the file is absent, it warns and returns without starting
        // anything.
        var exe = Directory.EnumerateFiles(_installPath, "*.exe", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path => string.Equals(Path.GetFileName(path), "Galvator.exe", StringComparison.OrdinalIgnoreCase));
        if (exe is null)
        {
            MessageBox.Show(this, LocalizationService.Get("WowExeNotFound"), "RalroLio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The working directory is the install folder, so the game resolves its relative files
        // from there.
        Process.Start(new ProcessStartInfo(exe)
        {
            WorkingDirectory = _installPath,
            UseShellExecute = true
        });
        // Stopping the animation after launch leaves the last frame on screen.
        StopBackgroundVideo();
    }

    /// <summary>
    /// Returns the selected path, or null when the dialog is cancelled.
    /// </summary>
    private static string? PickFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = LocalizationService.Get("ChooseFolderDescription")
        };
        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// Does nothing when no frame resources are embedded, leaving the static background in place.
    /// </summary>
    private void StartBackgroundVideo()
    {
        _backgroundFrames = LoadBackgroundFrames();
        if (_backgroundFrames.Length == 0)
            return;
        _backgroundTimer = new Timer { Interval = 1000 / BackgroundFps };
        _backgroundTimer.Tick += (_, _) => ShowNextBackgroundFrame();
        _backgroundTimer.Start();
    }

    /// <summary>
    /// Collects every embedded resource named "&lt;namespace&gt;.Assets.landing.*.jpg" in ordinal
    /// name order, so frames need equal-length numbering to play in sequence (frame10 sorts before
    /// frame2). Each resource is copied into a byte array so its stream can be closed.
    /// </summary>
    private static byte[][] LoadBackgroundFrames()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var prefix = typeof(MainForm).Namespace + ".Assets.landing.";
        var frameNames = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(".jpg", StringComparison.Ordinal))
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();

        var frames = new byte[frameNames.Length][];
        for (int i = 0; i < frameNames.Length; i++)
        {
            using var stream = assembly.GetManifestResourceStream(frameNames[i])!;
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            frames[i] = copy.ToArray();
        }

        return frames;
    }

    /// <summary>
    /// Builds the next image from a read-only stream over the stored bytes and assigns it, then
    /// disposes the previous image and its stream. Assigning first means the picture never holds a
    /// disposed image, and GDI+ needs a frame's stream to stay open while its image is in use. The
    /// index wraps: with 24 frames, index 23 is followed by 0.
    /// </summary>
    private void ShowNextBackgroundFrame()
    {
        var previousImage = _background.Image;
        var previousStream = _backgroundFrameStream;
        _backgroundFrameStream = new MemoryStream(_backgroundFrames[_backgroundFrameIndex], writable: false);
        _background.Image = DrawingImage.FromStream(_backgroundFrameStream);
        _backgroundFrameIndex = (_backgroundFrameIndex + 1) % _backgroundFrames.Length;
        previousImage?.Dispose();
        previousStream?.Dispose();
    }

    /// <summary>
    /// Returns at once when the timer is already gone. The current frame and its stream stay in
    /// place, and releasing the byte arrays lets them be collected.
    /// </summary>
    private void StopBackgroundVideo()
    {
        if (_backgroundTimer is null)
            return;
        _backgroundTimer.Stop();
        _backgroundTimer.Dispose();
        _backgroundTimer = null;
        _backgroundFrames = Array.Empty<byte[]>();
    }

    /// <summary>
    /// Adds one extended style bit to the parameters used each time the window handle is created.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var createParams = base.CreateParams;
            createParams.ExStyle |= 0x02000000;
            return createParams;
        }
    }

    /// <summary>
    /// Releases the animation timer, the stream behind the shown frame and the presence connection
    /// before the base close handling runs.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _backgroundTimer?.Stop();
        _backgroundTimer?.Dispose();
        _backgroundFrameStream?.Dispose();
        _discordPresence.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// The copied stream is not disposed because the returned image reads from it for its whole
    /// lifetime; only the resource stream is closed. Position is reset to 0 so decoding starts at
    /// the beginning.
    /// </summary>
    private static DrawingImage LoadEmbeddedImage(string fileName)
    {
        using var source = OpenEmbeddedAsset(fileName);
        var copy = new MemoryStream();
        source.CopyTo(copy);
        copy.Position = 0;
        return DrawingImage.FromStream(copy);
    }

    /// <summary>
    /// Same copy-and-rewind steps as LoadEmbeddedImage, producing an Icon instead.
    /// </summary>
    private static Icon LoadEmbeddedIcon(string fileName)
    {
        using var source = OpenEmbeddedAsset(fileName);
        var copy = new MemoryStream();
        source.CopyTo(copy);
        copy.Position = 0;
        return new Icon(copy);
    }

    /// <summary>
    /// The resource name is the namespace plus ".Assets." plus the file name, for example
    /// RalroLio.Assets.logo.png. A missing resource throws FileNotFoundException; during
    /// InitializeUi, that stops the form from being constructed.
    /// </summary>
    private static Stream OpenEmbeddedAsset(string fileName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = typeof(MainForm).Namespace + ".Assets." + fileName;
        return assembly.GetManifestResourceStream(resourceName)
               ?? throw new FileNotFoundException("Ressource embarquee introuvable : " + resourceName);
    }
}
