/*
 * Main window of the studio clock. It builds the settings UI, loads the persisted settings into
 * its controls and, on a 100 ms timer, renders the clock into one reused NDI video frame. That
 * frame is sent to the NDI sender and copied to the preview and to an optional full-screen window.
 * Almost every control change ends in SaveSoon, which restarts a short debounce timer so the
 * settings are written once activity stops, and the _loading flag holds back saving and side
 * effects until the constructor has filled the controls. An optional HTTP server mirrors toggle
 * and text state: its API calls are moved onto the UI thread with BeginInvoke and applied to the
 * same controls, and keyboard shortcuts in ProcessCmdKey drive those controls too. Shutdown stops
 * the timers, saves, and disposes the sender, frame, logo and renderer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Forms;
using Newtonsoft.Json;
using NDIStudioClock.Ndi;
using NDIStudioClock.UI;

namespace NDIStudioClock;

/// <summary>
/// Owns the NDI sender, the frame buffer, the web server and all controls; every method here runs
/// on the UI thread, and web callbacks are moved onto it with BeginInvoke.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Loaded once in the constructor and changed in place: CollectSettings copies the controls
    /// back into it, and CommitSourceName writes the source name into it directly.
    /// </summary>
    private readonly ClockSettings _settings;
    private readonly ClockRenderer _renderer = new();

    // NDI
    private NdiSender? _sender;
    /// <summary>
    /// The single frame buffer drawn and sent on every tick; only ChangeFormat replaces it,
    /// building the new frame before it disposes the old one.
    /// </summary>
    private NdiVideoFrame? _frame;
    /// <summary>
    /// Set by InitNdi when the library can't start; while set, no sender is created and
    /// NdiLib.Destroy is skipped at shutdown.
    /// </summary>
    private string? _ndiError;
    /// <summary>
    /// Cleared and possibly set again on each RecreateSender, so a later source-name commit can
    /// retry after a failure.
    /// </summary>
    private string? _senderError;
    private string _ndiVersion = "";

    // Web control
    private SimpleHTTPServer? _web;

    // Rendering
    private readonly Timer _timer = new() { Interval = 100 };
    /// <summary>
    /// Counts timer ticks; every tenth tick refreshes the NDI status, which is once a second at the
    /// 100 ms interval and every 100 ms in frame-rate test mode.
    /// </summary>
    private int _tick;
    /// <summary>
    /// HH:mm:ss of the last rendered frame; setting it to "" forces a full redraw on the next tick
    /// even within the same second.
    /// </summary>
    private string _lastSecond = "";
    /// <summary>
    /// Decoded copy of the logo file, disposed whenever it is replaced or cleared.
    /// </summary>
    private Image? _logo;
    /// <summary>
    /// Path the logo was last loaded from. It is kept even when loading fails, so a broken file is
    /// not reopened every second.
    /// </summary>
    private string? _logoPath;

    // Settings persist on a short debounce so dragging the port spinner doesn't write once a step
    private readonly Timer _saveTimer = new() { Interval = 600 };
    /// <summary>
    /// True until the constructor has pushed the settings into the controls; SaveSoon, SaveSettings
    /// and several change handlers return early while it is set.
    /// </summary>
    private bool _loading = true;

    // Header / footer
    private readonly StatusLight _ndiStatus = new() { BackColor = Theme.Window };
    private readonly Button _onAir = new();
    /// <summary>
    /// Backing field for OnAir, which also styles the header button and syncs the web button.
    /// </summary>
    private bool _onAirState;
    private readonly Label _footer;
    /// <summary>
    /// Worked out by BuildBody from the card heights and used by the constructor for both
    /// ClientSize and MinimumSize.
    /// </summary>
    private int _minClientHeight;

    // Preview
    private readonly Card _previewCard = new() { Title = "Preview" };
    private readonly PreviewPanel _preview = new();
    /// <summary>
    /// Non-null only while a full-screen window is open; CollectSettings stores its presence as the
    /// Fullscreen setting.
    /// </summary>
    private FullscreenForm? _fullscreen;

    // Controls
    private readonly FieldBox _sourceName = new();
    private readonly DropDown _format = new();
    private readonly ToggleSwitch _transparent = new() { Text = "Transparent background" };
    private readonly ToggleSwitch _fpsTest = new() { Text = "Frame-rate test pattern" };
    private readonly DropDown _layout = new();
    private readonly DropDown _columns = new();
    private readonly ToggleSwitch _twelveHour = new() { Text = "12-hour clock (AM/PM)" };
    private readonly ToggleSwitch _showHands = new() { Text = "Show clock hands" };

    private readonly ColorSwatch _bgColor;
    private readonly ColorSwatch _onColor;
    private readonly ColorSwatch _offColor;
    private readonly FieldBox _logoField = new() { PlaceholderText = "No logo – PNG or JPG shown above the clock" };
    private readonly FieldBox _infoText = new() { PlaceholderText = "Shown to the right of the clock in the two-column layout, e.g. Wi-Fi name and password" };

    private readonly DropDown _screen = new();
    private readonly Button _fullscreenButton = Theme.MakeButton("Show full screen");

    private readonly ToggleSwitch _countdownEnable = new() { Text = "Show countdown" };
    private readonly ToggleSwitch _autoOnAir = new() { Text = "Go on air at zero" };
    private readonly FieldBox _countdownText = new() { PlaceholderText = "Text above the countdown, e.g. ON AIR IN" };
    private readonly TimeField _countdownTime = new() { Width = 110 };

    private readonly ToggleSwitch _webEnable = new() { Text = "Enable web control and API" };
    /// <summary>
    /// Whole numbers from 1 to 65535; the value is cast to int wherever a port is needed.
    /// </summary>
    private readonly ValueBox _port = new() { Minimum = 1, Maximum = 65535, Decimals = 0, Width = 90 };
    private readonly StatusLight _webStatus = new() { BackColor = Theme.Card, Text = "Stopped" };
    // Browser access
    private readonly Link _controlLink = new("") { Visible = false };
    private readonly Link _apiLink = new("") { Visible = false };
    private readonly Button _allowNetwork = Theme.MakeButton("Allow network access…");

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Order matters: settings load first because the colour swatches need them, NDI and the frame
    /// come before the sender, and controls are filled while _loading is still true.
    /// </summary>
    public MainForm()
    {
        // The swatches below take their initial colours from the loaded settings, so loading has
        // to come first.
        _settings = ClockSettings.Load();
        _bgColor = new ColorSwatch("Background", _settings.Background);
        _onColor = new ColorSwatch("On air", _settings.OnAirColor);
        _offColor = new ColorSwatch("Off air", _settings.OffAirColor);

        Text = "Studio Clock";
        // Any failure to read the icon from the executable leaves the default form icon in place.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* default icon */ }
        BackColor = Theme.Window;
        ForeColor = Theme.Text;
        Font = Theme.Base;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        DoubleBuffered = true;

        var header = BuildHeader();
        var footer = BuildFooter(out _footer);
        var body = BuildBody();
        // The Fill body is added first; the header and footer added after it are docked first, and
        // the body takes the space left between them.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
        // Width starts at 1120 and height at the minimum the layout needs.
        ClientSize = new Size(1120, _minClientHeight);
        // MinimumSize counts the whole window, so the border and title-bar difference between
        // Width and ClientSize is added to the client figures.
        MinimumSize = new Size(1000 + (Width - ClientSize.Width), _minClientHeight + (Height - ClientSize.Height));

        // Any NDI failure is stored in _ndiError rather than thrown, so the window still opens
        // without NDI.
        InitNdi();
        var (w, h, n, d) = ClockSettings.ParseFormat(_settings.Format);
        _frame = new NdiVideoFrame(w, h, n, d, 16f / 9f);
        RecreateSender();

        // Runs with _loading still true, so the OnAir setter styles the button even when the value
        // is unchanged and nothing is saved.
        ApplySettingsToControls();

        // From here on, control changes save and restart services; RestoreWindowBounds follows so
        // it can use the MinimumSize set above.
        _loading = false;
        RestoreWindowBounds();

        // Clock + NDI on a timer
        _timer.Tick += (_, _) => Tick();
        // Acts as a one-shot: it stops itself before saving, so each burst of changes gives a
        // single write.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveSettings(); };

        // The web server, full screen and frame timer start only once the window is shown.
        // BeginInvoke in the web callbacks needs the window handle, and full screen opens over a
        // window that is already visible.
        Shown += (_, _) =>
        {
            if (_webEnable.Checked) StartWeb();
            if (_settings.Fullscreen) ToggleFullscreen();
            RefreshNdiStatus();
            _timer.Start();
        };
        // Every closing path, including closing from the title bar, goes through Shutdown.
        FormClosing += (_, _) => Shutdown();
    }

    // ---- Layout ---------------------------------------------------------------------------

    private Panel BuildHeader()
    {
        // Fixed 66 px header. Its children are placed by hand in the Layout handler below, and
        // that handler runs again whenever the NDI status text changes width.
        var top = new Panel { Dock = DockStyle.Top, Height = 66, BackColor = Theme.Window };
        var title = new Label
        {
            Text = "Studio Clock",
            Font = Theme.Title,
            ForeColor = Theme.Text,
            AutoSize = true,
            BackColor = Theme.Window,
        };
        var subtitle = new Label
        {
            Text = "NDI clock, countdown and on-air source",
            Font = Theme.Small,
            ForeColor = Theme.TextDim,
            AutoSize = true,
            BackColor = Theme.Window,
        };
        _onAir.Text = "ON AIR";
        _onAir.Font = Theme.Tally;
        _onAir.FlatStyle = FlatStyle.Flat;
        _onAir.Size = new Size(150, 40);
        _onAir.Cursor = Cursors.Hand;
        _onAir.UseVisualStyleBackColor = false;
        _onAir.FlatAppearance.BorderSize = 2;
        _onAir.Click += (_, _) => OnAir = !OnAir;
        new ToolTip().SetToolTip(_onAir, "Toggle on air (F1)");
        top.Controls.AddRange(new Control[] { title, subtitle, _ndiStatus, _onAir });
        top.Layout += (_, _) =>
        {
            const int pad = 16;
            // Title and subtitle stacked on the left; ON AIR at the right with the NDI light beside it
            int topY = (top.Height - (title.Height + subtitle.Height)) / 2 - 1;
            // topY centres the title and subtitle as a block, 1 px higher. A 30 px title with a 16
            // px subtitle gives (66 - 46) / 2 - 1 = 9.
            title.Location = new Point(pad, topY);
            subtitle.Location = new Point(pad + 1, title.Bottom);
            _onAir.Location = new Point(top.Width - pad - _onAir.Width, (top.Height - _onAir.Height) / 2);
            // The status light sits 24 px to the left of the ON AIR button, so its right edge
            // stays put as its text grows leftward.
            _ndiStatus.Location = new Point(_onAir.Left - 24 - _ndiStatus.Width, (top.Height - _ndiStatus.Height) / 2);
        };
        // Applies the off-air look before settings load; the OnAir setter restyles it later.
        StyleOnAir(false);
        return top;
    }

    /// <summary>
    /// The label comes back through an out parameter because the constructor must assign the
    /// readonly _footer field itself.
    /// </summary>
    private static Panel BuildFooter(out Label footer)
    {
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Theme.Window, Padding = new Padding(16, 0, 16, 0) };
        footer = new Label
        {
            Dock = DockStyle.Fill,
            Font = Theme.Small,
            ForeColor = Theme.TextDim,
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Theme.Window,
        };
        var shortcuts = new Label
        {
            Dock = DockStyle.Right,
            AutoSize = true,
            Font = Theme.Small,
            ForeColor = Theme.TextDim,
            TextAlign = ContentAlignment.MiddleRight,
            BackColor = Theme.Window,
            Text = "F1 on air   ·   F2 countdown   ·   F3 columns   ·   F11 full screen   ·   Ctrl+1…4 clock   ·   Ctrl+T transparent   ·   Ctrl+H hands   ·   Ctrl+L logo",
        };
        // The Fill label is added before the right-docked shortcuts, so the shortcuts are docked
        // first and the label gets the remaining width.
        bar.Controls.Add(footer);
        bar.Controls.Add(shortcuts);
        return bar;
    }

    /// <summary>
    /// Left column: preview, info text and countdown cards; right column: output, clock and web
    /// cards. It also computes _minClientHeight from the right column's cards.
    /// </summary>
    private Panel BuildBody()
    {
        // Outer padding container. The right column is added before the left so the 440 px left
        // column docks first and the right column fills the rest.
        var pad = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window, Padding = new Padding(16, 2, 16, 10) };

        var left = new VStack { Dock = DockStyle.Left, Width = 440 };
        var right = new VStack { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 0, 0) };
        // The preview card is tagged VStack.Fill and keeps AutoScroll off, so its size follows the
        // column rather than its content.
        _previewCard.Tag = VStack.Fill;
        _previewCard.AutoScroll = false;
        _previewCard.Controls.Add(_preview);
        _previewCard.Layout += (_, _) =>
        {
            // Preview height is what the card has left after padding, gap and a 32 px strip scaled
            // by DPI, with a floor of 60. At 144 DPI the strip is 32 × 144 / 96 = 48 px.
            _preview.Height = Math.Max(60, _previewCard.ClientSize.Height - _previewCard.Padding.Vertical - _previewCard.Gap - (int)(32 * DeviceDpi / 96f));
        };

        var outputCard = new Card { Title = "Output" };
        _sourceName.PlaceholderText = "Studio Clock";
        // Each option's value is its index in ClockSettings.Formats, which is how ChangeFormat and
        // CollectSettings read the choice back.
        _format.Options = ClockSettings.Formats.Select((f, i) => new EnumOption(i, f)).ToArray();
        _format.Width = 150;
        outputCard.Controls.Add(new HRow(true,
            new LabeledRow("Format", _format) { Width = 270, CaptionWidth = 60 },
            new LabeledRow("Source name", _sourceName) { CaptionWidth = 90 }));
        outputCard.Controls.Add(new HRow(false, _transparent, _fpsTest) { Height = 30, Gap = 24 });
        // Option values are indexes into Screen.AllScreens as listed at build time; SelectedScreen
        // falls back to the primary screen when an index no longer exists.
        _screen.Options = Screen.AllScreens.Select((sc, i) => new EnumOption(i,
            $"{i + 1}: {sc.Bounds.Width}×{sc.Bounds.Height} at {sc.Bounds.X},{sc.Bounds.Y}{(sc.Primary ? "  (primary)" : "")}")).ToArray();
        _screen.Width = 300;
        _fullscreenButton.Width = 150;
        _fullscreenButton.Click += (_, _) => ToggleFullscreen();
        new ToolTip().SetToolTip(_fullscreenButton, "Show the clock full screen on the chosen screen (F11). Esc or double-click closes it.");
        outputCard.Controls.Add(new HRow(true,
            new LabeledRow("Screen", _screen) { Width = 380, CaptionWidth = 60 },
            _fullscreenButton));
        outputCard.FitHeight();

        var countdownCard = new Card { Title = "Countdown" };
        // Each quick button sets the target to now plus N minutes and switches the countdown on.
        var plusOne = SmallButton("+1 min", () => SetCountdownFromNow(1));
        var plusFive = SmallButton("+5 min", () => SetCountdownFromNow(5));
        var plusFifteen = SmallButton("+15 min", () => SetCountdownFromNow(15));
        var countdownTips = new ToolTip();
        countdownTips.SetToolTip(plusOne, "Count down to one minute from now");
        countdownTips.SetToolTip(plusFive, "Count down to five minutes from now");
        countdownTips.SetToolTip(plusFifteen, "Count down to fifteen minutes from now");
        countdownTips.SetToolTip(_countdownTime, "Time of day to count down to (HH:mm:ss). Arrow keys step minutes, Shift+arrows hours.");
        countdownCard.Controls.Add(new LabeledRow("Text", _countdownText) { CaptionWidth = 80 });
        countdownCard.Controls.Add(new LabeledRow("Time of day",
            new HRow(false, _countdownTime, plusOne, plusFive, plusFifteen)) { CaptionWidth = 80 });
        countdownCard.Controls.Add(new HRow(false, _countdownEnable, _autoOnAir) { Height = 30, Gap = 24 });
        countdownCard.FitHeight();

        var infoCard = new Card { Title = "Info text" };
        // The inner text box is made multiline and sized 12 px shorter than its field.
        _infoText.Inner.Multiline = true;
        _infoText.Inner.AcceptsReturn = true;
        _infoText.Inner.ScrollBars = ScrollBars.Vertical;
        _infoText.Height = 92;
        _infoText.Inner.Height = _infoText.Height - 12;
        infoCard.Controls.Add(_infoText);
        infoCard.FitHeight();

        left.Controls.Add(_previewCard);
        left.Controls.Add(infoCard);
        left.Controls.Add(countdownCard);

        var clockCard = new Card { Title = "Clock" };
        // Layouts pairs a display name with a ClockLayout value; the dropdown value is the array
        // index, which CurrentLayout maps back to the layout.
        _layout.Options = ClockSettings.Layouts.Select((l, i) => new EnumOption(i, l.name)).ToArray();
        _layout.Width = 220;
        _columns.Options = ClockSettings.ColumnLabels.Select((l, i) => new EnumOption(i, l)).ToArray();
        clockCard.Controls.Add(new HRow(true,
            new LabeledRow("Clock", _layout) { Width = 320, CaptionWidth = 60 },
            new LabeledRow("Layout", _columns) { CaptionWidth = 60, ControlWidth = 340 }));
        clockCard.Controls.Add(new HRow(false, _twelveHour, _showHands) { Height = 30, Gap = 24 });
        clockCard.Controls.Add(new SectionHeader("Colours"));
        clockCard.Controls.Add(new HRow(false, _bgColor, _onColor, _offColor) { Height = 62, Gap = 12 });
        clockCard.Controls.Add(new SectionHeader("Logo"));
        var browse = Theme.MakeButton("Browse…");
        browse.Width = 90;
        browse.Click += (_, _) => BrowseLogo();
        var clear = Theme.MakeButton("Clear");
        clear.Width = 64;
        clear.Click += (_, _) => _logoField.Text = "";
        clockCard.Controls.Add(new HRow(true, browse, clear, _logoField));
        clockCard.FitHeight();

        var webCard = new Card { Title = "Web control" };
        // Set again in ApplySettingsToControls; while _loading is true neither assignment restarts
        // the server.
        _port.Value = _settings.Port;
        webCard.Controls.Add(new HRow(true,
            new LabeledRow("Port", _port) { Width = 160, CaptionWidth = 40 },
            _webEnable) { Height = 34 });
        _allowNetwork.Width = 170;
        _allowNetwork.Visible = false;
        // The reservation is made by AllowNetworkAccess, wired up in OnLoad; the button only
        // appears while the server is limited to this computer.
        new ToolTip().SetToolTip(_allowNetwork, "Reserves http://*:port/ for all users (asks for administrator rights once) so phones and other PCs can reach the page.");
        webCard.Controls.Add(new HRow(true, _allowNetwork, _webStatus) { Height = 30 });
        // Holds the control page and API links that OnWebStarted fills in.
        var linksRow = new HRow(false, _controlLink, _apiLink) { Height = 24, Gap = 24 };
        webCard.Controls.Add(linksRow);
        webCard.FitHeight();

        right.Controls.Add(outputCard);
        right.Controls.Add(clockCard);
        right.Controls.Add(webCard);

        pad.Controls.Add(right);
        pad.Controls.Add(left);

        // Lock the minimum size from the layout itself so nothing can be pushed off screen
        int extra = pad.Padding.Vertical + outputCard.Height + clockCard.Height + webCard.Height + 2 * right.Gap;
        // The 94 px is the fixed 66 px header plus the 28 px footer, so the right column's three
        // cards always fit at the minimum height.
        _minClientHeight = 94 + extra;
        return pad;
    }

    /// <summary>
    /// Compact 60 px button in the small font that runs onClick when clicked.
    /// </summary>
    private static Button SmallButton(string text, Action onClick)
    {
        var b = Theme.MakeButton(text);
        b.Font = Theme.Small;
        b.Width = 60;
        b.Click += (_, _) => onClick();
        return b;
    }

    // ---- Settings ↔ controls -------------------------------------------------------------

    private void ApplySettingsToControls()
    {
        // Values are set before any change handler is attached further down, so filling the
        // controls triggers none of them.
        _sourceName.Text = _settings.SourceName;
        // A saved format not in the list gives IndexOf -1, which becomes the first format.
        _format.Value = Math.Max(0, Array.IndexOf(ClockSettings.Formats, _settings.Format));
        _transparent.Checked = _settings.Transparent;
        // An unknown saved layout leaves -1 here; CurrentLayout clamps that to the first layout.
        _layout.Value = Array.FindIndex(ClockSettings.Layouts, l => l.layout == _settings.Layout);
        _columns.Value = _settings.TwoColumns ? 1 : 0;
        _twelveHour.Checked = _settings.Clock12HourFormat;
        // A missing ShowClockHands value means hands are shown.
        _showHands.Checked = _settings.ShowClockHands ?? true;
        _logoField.Text = _settings.Logo;
        _infoText.Text = NormalizeLines(_settings.InfoText);

        // Matches the saved monitor by device name, because indexes can shift when displays
        // change.
        int monitor = Array.FindIndex(Screen.AllScreens, sc => sc.DeviceName == _settings.FullscreenScreen);
        // When the saved monitor is gone, the primary screen's index is selected instead.
        _screen.Value = monitor >= 0 ? monitor : Array.FindIndex(Screen.AllScreens, sc => sc.Primary);
        _countdownText.Text = _settings.CountdownText;
        // Only the time of day is kept; the saved date part is ignored.
        _countdownTime.Value = _settings.CountDownTime.TimeOfDay;
        _countdownEnable.Checked = _settings.CountdownEnable;
        _autoOnAir.Checked = _settings.AutoOnAir;
        _webEnable.Checked = _settings.EnableHttp ?? false;
        _port.Value = _settings.Port;
        // While loading, this always applies the styling, even when the value matches the current
        // state.
        OnAir = _settings.OnAir;

        // The name commits on leaving the box or on Enter rather than on each keystroke, because
        // each commit disposes and recreates the NDI sender.
        _sourceName.Inner.Leave += (_, _) => CommitSourceName();
        _sourceName.Inner.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; CommitSourceName(); } };
        // Format changes made during loading are ignored; the frame was already built from the
        // saved format.
        _format.ValueChanged += (_, _) => { if (!_loading) ChangeFormat(); };
        _transparent.CheckedChanged += (_, _) => Changed("transparent", _transparent.Checked);
        // Test mode ticks every 10 ms instead of 100 ms to show frame pacing; the normal clock
        // redraws only when the second changes.
        _fpsTest.CheckedChanged += (_, _) => _timer.Interval = _fpsTest.Checked ? 10 : 100;
        _layout.ValueChanged += (_, _) => SaveSoon();
        // Toggle changes go through Changed, which updates the matching web button and then
        // schedules a save.
        _columns.ValueChanged += (_, _) => Changed("twocolumns", TwoColumns);
        _twelveHour.CheckedChanged += (_, _) => Changed("12hclock", _twelveHour.Checked);
        _showHands.CheckedChanged += (_, _) => Changed("showclockhands", _showHands.Checked);
        _bgColor.ColorChanged += (_, _) => SaveSoon();
        _onColor.ColorChanged += (_, _) => SaveSoon();
        _offColor.ColorChanged += (_, _) => SaveSoon();
        _logoField.TextChanged += (_, _) => SaveSoon();
        // Text edits are pushed to the web page's matching text box and saved on the debounce.
        _infoText.TextChanged += (_, _) => { _web?.SetTextBoxText("infotext", _infoText.Text); SaveSoon(); };
        _screen.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            SaveSoon();
            // If full screen is currently running on the old monitor, move it
            if (_fullscreen != null) { ToggleFullscreen(); ToggleFullscreen(); }
        };
        _countdownText.TextChanged += (_, _) => { _web?.SetTextBoxText("countdowntext", _countdownText.Text); SaveSoon(); };
        // Pushed as hh:mm:ss, the same format HandleApiCall parses for this id.
        _countdownTime.ValueChanged += (_, _) => { _web?.SetTextBoxText("countdowntime", _countdownTime.Value.ToString(@"hh\:mm\:ss")); SaveSoon(); };
        _countdownEnable.CheckedChanged += (_, _) => Changed("enablecountdown", _countdownEnable.Checked);
        _autoOnAir.CheckedChanged += (_, _) => Changed("autoonair", _autoOnAir.Checked);
        // Turning this on starts the server and turning it off stops it; the setting is saved
        // either way.
        _webEnable.CheckedChanged += (_, _) =>
        {
            if (_loading) return;
            if (_webEnable.Checked) StartWeb(); else StopWeb();
            SaveSoon();
        };
        // A new port restarts a running server, because StartWeb stops the old one before creating
        // the new one.
        _port.ValueChanged += (_, _) =>
        {
            if (_loading) return;
            SaveSoon();
            if (_webEnable.Checked) StartWeb();
        };
    }

    /// <summary>
    /// Normalises line breaks to CRLF so a multiline box shows them consistently.
    /// </summary>
    private static string NormalizeLines(string text) => text.Replace("\r\n", "\n").Replace("\n", "\r\n");

    /// <summary>
    /// Shared handler for toggles that have a web button: it mirrors the new state to the page
    /// under webId, then schedules a save.
    /// </summary>
    private void Changed(string webId, bool state)
    {
        _web?.SetButtonState(webId, state);
        SaveSoon();
    }

    /// <summary>
    /// Copies every control back into _settings; only SaveSettings calls it, right before writing.
    /// </summary>
    private void CollectSettings()
    {
        // A blank name is stored as "Studio Clock", the same fallback CommitSourceName and
        // RecreateSender use.
        _settings.SourceName = string.IsNullOrWhiteSpace(_sourceName.Text) ? "Studio Clock" : _sourceName.Text.Trim();
        // A null dropdown value maps to the first format.
        _settings.Format = ClockSettings.Formats[_format.Value ?? 0];
        _settings.OnAir = OnAir;
        _settings.Transparent = _transparent.Checked;
        _settings.Layout = CurrentLayout;
        _settings.TwoColumns = TwoColumns;
        _settings.Clock12HourFormat = _twelveHour.Checked;
        _settings.ShowClockHands = _showHands.Checked;
        _settings.Background = _bgColor.Color;
        _settings.OnAirColor = _onColor.Color;
        _settings.OffAirColor = _offColor.Color;
        _settings.Logo = _logoField.Text.Trim();
        _settings.InfoText = _infoText.Text;
        // Stores the device name so ApplySettingsToControls can find the same monitor even if the
        // screen order changes.
        _settings.FullscreenScreen = SelectedScreen.DeviceName;
        _settings.Fullscreen = _fullscreen != null;
        _settings.CountdownText = _countdownText.Text;
        // Saved as today's date plus the time of day; only the time matters on load.
        _settings.CountDownTime = DateTime.Today + _countdownTime.Value;
        _settings.CountdownEnable = _countdownEnable.Checked;
        _settings.AutoOnAir = _autoOnAir.Checked;
        _settings.EnableHttp = _webEnable.Checked;
        _settings.Port = (int)_port.Value;
        // When maximised or minimised, RestoreBounds holds the normal-window bounds, so the saved
        // size is the one to restore to.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.WindowX = bounds.X;
        _settings.WindowY = bounds.Y;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.Maximized = WindowState == FormWindowState.Maximized;
    }

    /// <summary>
    /// Restarting the 600 ms timer pushes the save back on each change. Five changes 200 ms apart
    /// give one save 600 ms after the last.
    /// </summary>
    private void SaveSoon()
    {
        if (_loading) return;
        // Stop then Start resets the interval even if the timer is already running.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>
    /// Immediate save used by the debounce timer, Ctrl+S and Shutdown; it does nothing while
    /// _loading is true.
    /// </summary>
    private void SaveSettings()
    {
        if (_loading) return;
        CollectSettings();
        _settings.Save();
    }

    /// <summary>
    /// Index 1 of ColumnLabels means two columns and any other value means one; a null value counts
    /// as one.
    /// </summary>
    private bool TwoColumns => _columns.Value == 1;
    /// <summary>
    /// Clamps the dropdown index into range, so null or -1 gives the first layout.
    /// </summary>
    private ClockLayout CurrentLayout => ClockSettings.Layouts[Math.Clamp(_layout.Value ?? 0, 0, ClockSettings.Layouts.Length - 1)].layout;

    /// <summary>
    /// Single place where the on-air state changes, whether from the button, F1, the API or the
    /// countdown reaching zero.
    /// </summary>
    private bool OnAir
    {
        get => _onAirState;
        set
        {
            // An unchanged value is skipped except during loading, so the first assignment always
            // applies the styling.
            if (_onAirState == value && !_loading) return;
            _onAirState = value;
            StyleOnAir(value);
            _web?.SetButtonState("onair", value);
            SaveSoon();
        }
    }

    /// <summary>
    /// On air shows a solid OnAir fill with white text; off air shows a surface fill with muted
    /// text and a border tinted towards OnAir.
    /// </summary>
    private void StyleOnAir(bool on)
    {
        if (on)
        {
            _onAir.BackColor = Theme.OnAir;
            _onAir.ForeColor = Color.White;
            _onAir.FlatAppearance.BorderColor = Theme.Mix(Theme.OnAir, Color.White, 0.25f);
            _onAir.FlatAppearance.MouseOverBackColor = Theme.Mix(Theme.OnAir, Color.White, 0.10f);
            _onAir.FlatAppearance.MouseDownBackColor = Theme.Mix(Theme.OnAir, Color.Black, 0.15f);
        }
        else
        {
            _onAir.BackColor = Theme.Surface;
            _onAir.ForeColor = Theme.TextMuted;
            _onAir.FlatAppearance.BorderColor = Theme.Mix(Theme.OnAir, Theme.Surface, 0.45f);
            _onAir.FlatAppearance.MouseOverBackColor = Theme.Card;
            _onAir.FlatAppearance.MouseDownBackColor = Theme.Window;
        }
    }

    // ---- NDI ------------------------------------------------------------------------------

    private void InitNdi()
    {
        // Any failure leaves a user-facing message in _ndiError; the version string is read only
        // after a successful Initialize.
        try
        {
            if (!NdiLib.Initialize())
            {
                // A failed Initialize is reported as an unsupported CPU when the library says so,
                // otherwise as a general failure.
                _ndiError = NdiLib.IsSupportedCpu() ? "NDI failed to initialise" : "This CPU is not supported by NDI";
                return;
            }
            // Raw version text; ShortNdiVersion pulls the number out of it for the footer.
            _ndiVersion = NdiLib.Version();
        }
        catch (DllNotFoundException) { _ndiError = "NDI 6 runtime not found – install the NDI 6 Runtime from ndi.video"; }
        catch (Exception ex) { _ndiError = "NDI unavailable: " + ex.Message; }
    }

    /// <summary>
    /// Disposes any current sender and creates a new one under the saved source name; a failure is
    /// kept in _senderError and shown by RefreshNdiStatus.
    /// </summary>
    private void RecreateSender()
    {
        // The old sender is disposed before the new one is created, so two senders never run at
        // once.
        _sender?.Dispose();
        _sender = null;
        _senderError = null;
        // Without a working NDI library no sender is attempted, and the status shows _ndiError.
        if (_ndiError != null) return;
        try
        {
            // Takes the name from _settings, not from the text box, so CommitSourceName must store
            // the name before calling this.
            _sender = new NdiSender(string.IsNullOrWhiteSpace(_settings.SourceName) ? "Studio Clock" : _settings.SourceName,
                false, null);
        }
        catch (Exception ex) { _senderError = ex.Message; }
        // Updates the header light at once instead of waiting for the next tenth tick.
        RefreshNdiStatus();
    }

    /// <summary>
    /// Trims the name, falls back to "Studio Clock" when blank, and recreates the sender only when
    /// the name changed or no sender exists.
    /// </summary>
    private void CommitSourceName()
    {
        var name = string.IsNullOrWhiteSpace(_sourceName.Text) ? "Studio Clock" : _sourceName.Text.Trim();
        // With a null sender, for example after a failed creation, committing the same name still
        // retries.
        if (name == _settings.SourceName && _sender != null) return;
        _settings.SourceName = name;
        // Writes the trimmed or fallback name back so the box shows what NDI uses.
        if (_sourceName.Text != name) _sourceName.Text = name;
        RecreateSender();
        SaveSoon();
    }

    /// <summary>
    /// Parses the chosen format and swaps in a new frame buffer when the size or frame rate
    /// differs.
    /// </summary>
    private void ChangeFormat()
    {
        var (w, h, n, d) = ClockSettings.ParseFormat(ClockSettings.Formats[_format.Value ?? 0]);
        // An unchanged width, height and rate fraction keeps the current frame.
        if (w == _frame!.Width && h == _frame.Height && n == _frame.FrameRateN && d == _frame.FrameRateD) return;
        var old = _frame;
        // The field points at the new frame before the old one is disposed, so later code never
        // sees the disposed buffer.
        _frame = new NdiVideoFrame(w, h, n, d, 16f / 9f);
        old.Dispose();
        // Forces a redraw on the next tick so the new buffer isn't sent empty until the second
        // changes.
        _lastSecond = "";
        SaveSoon();
    }

    /// <summary>
    /// The light is red with the error text if NDI or the sender failed, grey with "No NDI source"
    /// when there is no sender, and otherwise green when at least one receiver is connected.
    /// </summary>
    private void RefreshNdiStatus()
    {
        if (_ndiError != null || _senderError != null)
        {
            _ndiStatus.LightColor = Theme.Error;
            _ndiStatus.Text = _ndiError ?? _senderError;
        }
        else if (_sender == null)
        {
            _ndiStatus.LightColor = Theme.TextDim;
            _ndiStatus.Text = "No NDI source";
        }
        else
        {
            // Connection count and tally are read every time the status refreshes, about once a
            // second in normal mode.
            int connections = _sender.Connections();
            bool onProgram = _sender.Tally().OnProgram;
            _ndiStatus.LightColor = connections > 0 ? Theme.Ok : Theme.TextDim;
            // One connection gives "1 receiver", zero gives "no receivers", and any other count
            // gives "N receivers".
            string receivers = connections switch { 1 => "1 receiver", 0 => "no receivers", _ => $"{connections} receivers" };
            _ndiStatus.Text = "NDI \"" + _sender.Name + "\"  ·  " + receivers + (onProgram ? "  ·  on program" : "");
        }
        // The status text changes width with its content, so relayout the header
        _ndiStatus.Parent?.PerformLayout();

        string ver = ShortNdiVersion();
        // An empty version string makes the footer say the runtime is not loaded; the settings
        // file path is always shown.
        _footer.Text = (ver.Length > 0 ? "NDI " + ver : "NDI runtime not loaded") + "   ·   Settings: " + ClockSettings.FilePath;
    }

    /// <summary>
    /// Returns the last match of three or four dot-separated numbers in the version text; with no
    /// match it returns the whole text trimmed, which is "" when NDI never initialised.
    /// </summary>
    private string ShortNdiVersion()
    {
        // Last dotted version-looking fragment is usually the SDK/runtime version; the runtime path itself can contain dots
        var matches = Regex.Matches(_ndiVersion, @"\d+\.\d+\.\d+(\.\d+)?");
        // matches[^1] takes the last match.
        return matches.Count > 0 ? matches[^1].Value : _ndiVersion.Trim();
    }

    // ---- Frame ----------------------------------------------------------------------------

    private void Tick()
    {
        // The status refresh runs before the early returns below, so it happens even in seconds
        // when nothing is redrawn.
        if (++_tick % 10 == 0) RefreshNdiStatus();
        // Test mode renders and sends every tick; the preview and full screen are updated only on
        // every tenth tick to keep that copy work down.
        if (_fpsTest.Checked)
        {
            // The bitmap from WrapBitmap is the surface the renderer draws on, and it is disposed
            // before _frame itself is sent.
            using var bmp = _frame!.WrapBitmap();
            _renderer.RenderFpsTest(bmp, _transparent.Checked ? Color.Transparent : _bgColor.Color);
            if (_tick % 10 == 0) { UpdatePreview(bmp); UpdateFullscreen(bmp); }
            _sender?.Send(_frame);
            return;
        }

        // Redraw once per second
        var now = DateTime.Now;
        // The HH:mm:ss string is compared with the last rendered one; the clock redraws only when
        // it changes.
        var second = now.ToString("HH:mm:ss");
        // At the 100 ms interval this skips about nine ticks in ten.
        if (second == _lastSecond) return;
        _lastSecond = second;

        // Reaching zero arms on air (and ends the countdown), by the same rule the countdown is
        // drawn with, so a target set past midnight has not passed yet
        bool showCountdown = _countdownEnable.Checked;
        // Only armed when both countdown and auto on-air are on; SecondsLeft is the renderer's own
        // rule, so the switch happens exactly when the drawn countdown reaches zero.
        if (showCountdown && _autoOnAir.Checked && ClockRenderer.SecondsLeft(_countdownTime.Value, now) <= 0)
        {
            OnAir = true;
            showCountdown = false;
            // Unchecking fires Changed, which updates the web button and saves, so the countdown
            // stays off after zero.
            _countdownEnable.Checked = false;
        }

        // Loads or releases the logo before the frame is built, because the frame record holds the
        // current _logo reference.
        EnsureLogo();
        // Snapshot of every control that affects the picture, passed to the renderer as one
        // record.
        var frame = new ClockFrame(
            Now: now,
            Layout: CurrentLayout,
            OnAir: OnAir,
            Transparent: _transparent.Checked,
            Background: _bgColor.Color,
            OnAirColor: _onColor.Color,
            OffAirColor: _offColor.Color,
            TwelveHour: _twelveHour.Checked,
            ShowHands: _showHands.Checked,
            Countdown: showCountdown,
            CountdownText: _countdownText.Text,
            CountdownTime: _countdownTime.Value,
            Logo: _logo,
            InfoText: _infoText.Text,
            TwoColumns: TwoColumns);
        // The same rendered bitmap feeds the NDI frame, the preview and the full-screen window.
        using (var bmp = _frame!.WrapBitmap())
        {
            _renderer.Render(bmp, frame);
            UpdatePreview(bmp);
            UpdateFullscreen(bmp);
        }
        // Sent after the bitmap is disposed; with no sender nothing is sent but the preview still
        // updates.
        _sender?.Send(_frame);
    }

    /// <summary>
    /// Does nothing when no full-screen window is open or it was already disposed.
    /// </summary>
    private void UpdateFullscreen(Bitmap source)
    {
        if (_fullscreen == null || _fullscreen.IsDisposed) return;
        // Each call passes a new copy of the bitmap, because the source is disposed when Tick
        // leaves its using block.
        _fullscreen.SetFrame(new Bitmap(source));
    }

    /// <summary>
    /// Returns the screen chosen in the dropdown, or the primary screen when the index is null or
    /// out of range, for example after a monitor was unplugged.
    /// </summary>
    private Screen SelectedScreen
    {
        get
        {
            var screens = Screen.AllScreens;
            int index = _screen.Value ?? -1;
            // If PrimaryScreen is null, the first listed screen is used.
            return index >= 0 && index < screens.Length ? screens[index] : (Screen.PrimaryScreen ?? screens[0]);
        }
    }

    /// <summary>
    /// Closes the window if one is open, otherwise opens a new one on SelectedScreen; the screen
    /// handler calls it twice to move the window to a new monitor.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (_fullscreen != null)
        {
            // The field is cleared before Close so the closing window's FormClosed handler sees it
            // has already been replaced.
            var open = _fullscreen;
            _fullscreen = null;
            open.Close();
            return;
        }
        var form = new FullscreenForm(SelectedScreen);
        // Runs for any close, including closes started inside the full-screen window; it resets
        // the button text and saves the new Fullscreen state.
        form.FormClosed += (_, _) =>
        {
            // Clears the field only if it still refers to this form, so a replacement opened by a
            // close-then-open pair is kept.
            if (_fullscreen == form) _fullscreen = null;
            _fullscreenButton.Text = "Show full screen";
            SaveSoon();
        };
        _fullscreen = form;
        _fullscreenButton.Text = "Close full screen";
        form.Show();
        // Forces a redraw on the next tick so the new window gets a frame without waiting for the
        // second to change.
        _lastSecond = "";
        // Saves the Fullscreen flag so the window reopens at next start.
        SaveSoon();
    }

    /// <summary>
    /// Scales the frame into a new bitmap the size of the preview area and hands it to the preview
    /// with a line of format info and the on-air state.
    /// </summary>
    private void UpdatePreview(Bitmap source)
    {
        var rect = _preview.ImageRect;
        // Areas smaller than 16×9 are skipped, which also covers a collapsed or minimised preview.
        if (rect.Width < 16 || rect.Height < 9) return;
        // A new premultiplied bitmap each call, cleared to transparent so a transparent frame
        // stays transparent in the preview.
        var scaled = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.Clear(Color.Transparent);
            g.DrawImage(source, new Rectangle(0, 0, scaled.Width, scaled.Height));
        }
        // For example 1920×1080 · <format label> · opaque; the label is the raw entry from
        // ClockSettings.Formats.
        string info = $"{_frame!.Width}×{_frame.Height}  ·  {ClockSettings.Formats[_format.Value ?? 0]}  ·  {(_transparent.Checked ? "transparent" : "opaque")}";
        _preview.SetFrame(scaled, _transparent.Checked, info, OnAir);
    }

    /// <summary>
    /// Keeps _logo in step with the logo field: it loads when the path changes to an existing file
    /// and releases the logo when the field is empty or the file is gone.
    /// </summary>
    private void EnsureLogo()
    {
        string path = _logoField.Text.Trim();
        // A path that no longer exists is treated like an empty field, so deleting the file
        // removes the logo on the next redraw.
        if (path.Length > 0 && File.Exists(path))
        {
            // The same path is not reloaded, so edits to the file under an unchanged path are not
            // picked up.
            if (path != _logoPath)
            {
                // Copy so the file stays unlocked
                try
                {
                    // If reading or decoding fails, the logo is cleared but _logoPath keeps the
                    // path, so the same broken file is not retried every second.
                    using var stream = File.OpenRead(path);
                    using var img = Image.FromStream(stream);
                    var copy = new Bitmap(img);
                    _logo?.Dispose();
                    _logo = copy;
                    _logoPath = path;
                }
                catch { _logo?.Dispose(); _logo = null; _logoPath = path; }
            }
        }
        else if (_logo != null || _logoPath != null)
        {
            // Runs only when something is loaded or remembered, so an empty field costs nothing
            // each tick.
            _logo?.Dispose();
            _logo = null;
            _logoPath = null;
        }
    }

    /// <summary>
    /// File picker for the logo that starts from the current field text.
    /// </summary>
    private void BrowseLogo()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Choose a logo",
            Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|All files|*.*",
            FileName = _logoField.Text,
        };
        // Setting the field schedules a save; the next redraw loads the image through EnsureLogo.
        if (dialog.ShowDialog(this) == DialogResult.OK) _logoField.Text = dialog.FileName;
    }

    /// <summary>
    /// Targets now plus the given minutes and switches the countdown on.
    /// </summary>
    private void SetCountdownFromNow(int minutes)
    {
        // Can roll past midnight. 23:58:30 plus 5 minutes gives 00:03:30 on the next day.
        var target = DateTime.Now.AddMinutes(minutes);
        // Only hours, minutes and whole seconds are kept; the date and milliseconds are dropped.
        _countdownTime.Value = new TimeSpan(target.Hour, target.Minute, target.Second);
        // Turning it on fires Changed, so the web button and saved settings follow.
        if (!_countdownEnable.Checked) _countdownEnable.Checked = true;
    }

    // ---- Web control ----------------------------------------------------------------------

    private void StartWeb()
    {
        // Any running server is stopped first, so only one server exists at a time.
        StopWeb();
        // The port comes from the spinner, not from _settings, so an unsaved port change already
        // applies.
        int port = (int)_port.Value;
        // Shows "Starting…" until the Started event reports success or failure.
        _webStatus.LightColor = Theme.Warn;
        _webStatus.Text = "Starting…";
        _web = new SimpleHTTPServer(port, BuildWebControls());
        // Server events are posted to the UI thread with BeginInvoke, because they touch controls.
        _web.OnApiCall += (id, value) => BeginInvoke(() => HandleApiCall(id, value));
        _web.Started += (server, error) => BeginInvoke(() => OnWebStarted(server, error));
    }

    /// <summary>
    /// Stops the server, resets the status to "Stopped" and hides the links and the network button.
    /// </summary>
    private void StopWeb()
    {
        // Already stopped means nothing to do.
        if (_web == null) return;
        _web.Stop();
        _web = null;
        _webStatus.LightColor = Theme.TextDim;
        _webStatus.Text = "Stopped";
        _controlLink.Visible = _apiLink.Visible = _allowNetwork.Visible = false;
    }

    /// <summary>
    /// Shows the outcome of a start: an error, a server reachable only on this computer, or one
    /// reachable from the network.
    /// </summary>
    private void OnWebStarted(SimpleHTTPServer server, Exception? error)
    {
        // A result from a server that has since been replaced or stopped is ignored.
        if (server != _web) return;
        int port = server.Port;
        if (error != null)
        {
            _webStatus.LightColor = Theme.Error;
            // An HttpListenerException is reported as the port being in use or blocked; any other
            // error shows its own message.
            _webStatus.Text = error is HttpListenerException ? $"Port {port} is in use or blocked" : error.Message;
            _controlLink.Visible = _apiLink.Visible = _allowNetwork.Visible = false;
            return;
        }
        // Network access shows the machine's host name; local-only access shows localhost.
        string host = server.LocalOnly ? "localhost" : Dns.GetHostName().ToLowerInvariant();
        _controlLink.Text = $"http://{host}:{port}/";
        // The clickable URL always uses localhost, which works from this computer in both modes,
        // while the text shows the address other devices would use.
        _controlLink.Url = $"http://localhost:{port}/";
        _apiLink.Text = $"http://{host}:{port}/api";
        _apiLink.Url = $"http://localhost:{port}/api";
        _controlLink.Visible = _apiLink.Visible = true;
        if (server.LocalOnly)
        {
            _webStatus.LightColor = Theme.Warn;
            _webStatus.Text = "This computer only";
            _allowNetwork.Visible = true;
        }
        else
        {
            _webStatus.LightColor = Theme.Ok;
            _webStatus.Text = "Reachable from the network";
            _allowNetwork.Visible = false;
        }
        _webStatus.Parent?.PerformLayout();
    }

    /// <summary>
    /// Adds a URL reservation for http://*:port/ (all users, all network interfaces) by running netsh
    /// elevated, then restarts the web server if it is enabled.
    /// </summary>
    private void AllowNetworkAccess()
    {
        // Reserves the port currently in the spinner.
        int port = (int)_port.Value;
        try
        {
            // Runs netsh with the urlacl arguments shown; the reservation is what lets the server
            // leave local-only mode.
            var psi = new ProcessStartInfo("netsh", $"http add urlacl url=http://*:{port}/ sddl=D:(A;;GX;;;WD)")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // "runas" with UseShellExecute requests elevation; a failed start, such as a declined
            // elevation prompt, goes to the catch below.
            using var process = Process.Start(psi);
            // Waits up to 15 seconds for netsh so the restart below usually follows the
            // reservation; after that it moves on anyway.
            process?.WaitForExit(15000);
        }
        catch (Exception ex)
        {
            // On failure the server is not restarted.
            MessageBox.Show(this, "Could not reserve the URL:\n" + ex.Message, "Allow network access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A restart lets the server pick up the new reservation.
        if (_webEnable.Checked) StartWeb();
    }

    /// <summary>
    /// Applies one API call on the UI thread: toggle ids become control states, and text ids set
    /// the matching text boxes.
    /// </summary>
    private void HandleApiCall(string id, string value)
    {
        // Only the exact text "true" means on; anything else, including "True", means off for
        // toggle ids.
        bool on = value == "true";
        switch (id)
        {
            case "onair": OnAir = on; break;
            case "enablecountdown": _countdownEnable.Checked = on; break;   // fires Changed() and syncs the button
            case "autoonair": _autoOnAir.Checked = on; break;
            case "12hclock": _twelveHour.Checked = on; break;
            case "transparent": _transparent.Checked = on; break;
            case "showclockhands": _showHands.Checked = on; break;
            case "twocolumns": _columns.Value = on ? 1 : 0; break;
            case "countdowntext":
                _countdownText.Text = value;
                break;
            case "infotext":
                // A literal backslash-n also counts as a line break
                _infoText.Text = NormalizeLines(value.Replace("\\n", "\n"));
                break;
            case "countdowntime":
                // HH:mm input gains ":00". "14:30" becomes "14:30:00"; input that still doesn't
                // parse is ignored.
                if (value.Length == 5) value += ":00";
                if (TimeSpan.TryParseExact(value, @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var span))
                    _countdownTime.Value = span;
                break;
        }
        // The applied state is echoed to the page even when the control already had that value, so
        // the page always matches.
        if (id is "onair" or "enablecountdown" or "autoonair" or "12hclock" or "transparent" or "showclockhands" or "twocolumns")
            _web?.SetButtonState(id, on);
    }

    /// <summary>
    /// Describes the web page's controls, built from the current state each time the server starts;
    /// the ids here are the same ones used by Changed and HandleApiCall.
    /// </summary>
    private List<GalneTra.ButtonGroup> BuildWebControls()
    {
        // The list mixes button groups and text boxes; the text boxes are added to a list of
        // GalneTra.ButtonGroup.
        var list = new List<GalneTra.ButtonGroup>();
        var general = new GalneTra.ButtonGroup { Name = "General", GroupType = GalneTra.GroupType.IndividualToggle };
        general.AddButton(new GalneTra.Button { Name = "On air", Id = "onair", State = OnAir });
        list.Add(general);

        var countdown = new GalneTra.ButtonGroup { Name = "Countdown", GroupType = GalneTra.GroupType.IndividualToggle };
        countdown.AddButton(new GalneTra.Button { Name = "Enabled", Id = "enablecountdown", State = _countdownEnable.Checked });
        countdown.AddButton(new GalneTra.Button { Name = "Auto on air", Id = "autoonair", State = _autoOnAir.Checked });
        list.Add(countdown);
        list.Add(new GalneTra.TextBox { Name = "Countdown Text", Id = "countdowntext", Type = "text", Text = _countdownText.Text });
        list.Add(new GalneTra.TextBox { Name = "Countdown Time", Id = "countdowntime", Type = "time", Text = _countdownTime.Value.ToString(@"hh\:mm\:ss") });
        list.Add(new GalneTra.TextBox { Name = "Info Text", Id = "infotext", Type = "text", Text = _infoText.Text });

        var clock = new GalneTra.ButtonGroup { Name = "Clock settings", GroupType = GalneTra.GroupType.IndividualToggle };
        clock.AddButton(new GalneTra.Button { Name = "12h (AM/PM)", Id = "12hclock", State = _twelveHour.Checked });
        clock.AddButton(new GalneTra.Button { Name = "Transparent", Id = "transparent", State = _transparent.Checked });
        clock.AddButton(new GalneTra.Button { Name = "Show hands", Id = "showclockhands", State = _showHands.Checked });
        clock.AddButton(new GalneTra.Button { Name = "Two columns", Id = "twocolumns", State = TwoColumns });
        list.Add(clock);
        return list;
    }

    // ---- Keyboard -------------------------------------------------------------------------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Shortcuts are handled here rather than in KeyDown so they work whichever control has
        // focus, and returning true stops the key going further.
        switch (keyData)
        {
            case Keys.F1: OnAir = !OnAir; return true;
            case Keys.F2: _countdownEnable.Checked = !_countdownEnable.Checked; return true;
            case Keys.F3: _columns.Value = TwoColumns ? 0 : 1; return true;
            case Keys.F11: ToggleFullscreen(); return true;
            case Keys.Control | Keys.T: _transparent.Checked = !_transparent.Checked; return true;
            case Keys.Control | Keys.H: _showHands.Checked = !_showHands.Checked; return true;
            case Keys.Control | Keys.L: BrowseLogo(); return true;
            case Keys.Control | Keys.S: SaveSettings(); return true;
        }
        // Ctrl plus a digit picks a layout, unless Alt is also held.
        if (keyData.HasFlag(Keys.Control) && !keyData.HasFlag(Keys.Alt))
        {
            var key = keyData & Keys.KeyCode;
            // Top-row and numpad 1–9 both map to indexes 0–8. Ctrl+3 gives index 2, and any other
            // key gives -1.
            int number = key is >= Keys.D1 and <= Keys.D9 ? key - Keys.D1 :
                         key is >= Keys.NumPad1 and <= Keys.NumPad9 ? key - Keys.NumPad1 : -1;
            // Digits beyond the number of layouts fall through to normal key handling.
            if (number >= 0 && number < ClockSettings.Layouts.Length)
            {
                _layout.Value = number;
                return true;
            }
        }
        // Unhandled keys continue through normal processing.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ---- Lifetime -------------------------------------------------------------------------

    protected override void OnHandleCreated(EventArgs e)
    {
        // The base call comes first so Handle is valid for the DWM call.
        base.OnHandleCreated(e);
        // Dark title bar: attribute 20 on current Windows builds, 19 on older ones
        try
        {
            int dark = 1;
            // A non-zero result means the attribute was rejected, so the older attribute number is
            // tried.
            if (DwmSetWindowAttribute(Handle, 20, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(Handle, 19, ref dark, sizeof(int));
        }
        catch { }
    }

    /// <summary>
    /// The network-access click handler is attached here rather than in BuildBody.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Clicking reserves the URL for the current port and restarts the server if it is enabled.
        _allowNetwork.Click += (_, _) => AllowNetworkAccess();
    }

    /// <summary>
    /// Applies the saved window bounds if they still overlap a working area, and maximises again if
    /// the window was maximised.
    /// </summary>
    private void RestoreWindowBounds()
    {
        // No saved size, for example on first run, keeps the centred default.
        if (_settings.WindowWidth <= 0 || _settings.WindowHeight <= 0) return;
        // A saved size smaller than the current minimum is grown up to it.
        var rect = new Rectangle(_settings.WindowX, _settings.WindowY, Math.Max(_settings.WindowWidth, MinimumSize.Width), Math.Max(_settings.WindowHeight, MinimumSize.Height));
        // Bounds that overlap no screen, such as a disconnected monitor, are not restored, so the
        // window can't open out of sight.
        bool onScreen = Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(rect));
        if (!onScreen) return;
        // Switching to Manual makes the assigned Bounds apply instead of centring on screen.
        StartPosition = FormStartPosition.Manual;
        Bounds = rect;
        if (_settings.Maximized) WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// Stops the timers first so no tick renders into a disposed frame, saves, then releases the
    /// full-screen window, web server, sender, frame, logo, renderer and NDI library.
    /// </summary>
    private void Shutdown()
    {
        // A pending debounced save is dropped here because SaveSettings writes straight away
        // below.
        _timer.Stop();
        _saveTimer.Stop();
        // Saved before the full-screen window closes, so Fullscreen is stored as true and full
        // screen reopens at next start.
        SaveSettings();
        // The field is cleared before Close, as in ToggleFullscreen.
        if (_fullscreen != null) { var open = _fullscreen; _fullscreen = null; open.Close(); }
        StopWeb();
        _sender?.Dispose();
        _sender = null;
        _frame?.Dispose();
        _logo?.Dispose();
        _renderer.Dispose();
        // Destroy runs only when Initialize succeeded; any exception from it is swallowed while
        // the window closes.
        if (_ndiError == null) { try { NdiLib.Destroy(); } catch { } }
    }
}
