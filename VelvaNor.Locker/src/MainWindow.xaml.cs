using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelvaNor.Common;

namespace VelvaNor.Locker;

/// <summary>
/// The lock window: full screen, topmost and borderless, with one panel per screen
/// (<see cref="PreviewRenderer.WindowScreens"/>). In a preview run it only lays out the
/// screens from the config it is given: it writes nothing and starts nothing.
///
/// Otherwise it runs the bay: the lock screen of the operating mode, and the session
/// between unlock and lock, through the library's policies. One timer tick a second drives
/// whatever waits on the clock.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Dictionary<string, FrameworkElement> _panels;
    private AppConfig _cfg;
    private string _screen = "";
    private string _pin = "";
    private string _phone = "";
    private bool _override;

    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>When the instructions close.</summary>
    private DateTime _screenUntilUtc;
    /// <summary>What runs when the video ends or fails.</summary>
    private Action? _afterVideo;
    private WebBrowser? _browser;
    /// <summary>True from unlock until the session ends or the bay is relocked.</summary>
    private bool _sessionActive;
    private SupportOverlayWindow? _support;
    private int _ticks;

    // The booking on the Welcome screen (during its session, the entry of its chain that is on),
    // and the session's clock.
    private UpcomingEvent? _booking;
    private DateTime _welcomeEndUtc;
    private (string First, string Last) _golfer;
    private DateTime _sessionStartUtc;
    /// <summary>Null for a staff unlock, which lasts until relocked.</summary>
    private DateTime? _sessionEndUtc;
    private bool _memberSession;
    /// <summary>Whether the session started apps, and through the View / GSPro start.</summary>
    private bool _launched, _advanced;
    private (int First, int Final) _warnAt;
    private MemberWarningStage _warnShown;
    private MemberTimeWarningWindow? _warning;
    private DateTime _standbyStartedUtc;
    private DateTime? _appSeenUtc;
    private SessionWatchdog? _watchdog;
    private ConnectorLinkWatch? _linkWatch;
    private string? _dbError;
    private DateTime _toastUntilUtc;

    /// <summary>How long the last window's construction took, by phase, for <c>--preview --timing</c>.</summary>
    public static string ConstructionProfile { get; private set; } = "";

    /// <summary>The config this window loaded.</summary>
    public AppConfig? CurrentConfig => _cfg;

    private static bool Preview => App.PreviewScreen is not null;

    public MainWindow()
    {
        var sw = Stopwatch.StartNew();
        InitializeComponent();
        long xaml = sw.ElapsedMilliseconds;
        _panels = new()
        {
            ["Splash"] = SplashPanel, ["MainMenu"] = MainMenuPanel, ["PinEntry"] = PinEntryPanel,
            ["VideoPlayer"] = VideoPlayerPanel, ["Instructions"] = InstructionsPanel, ["Idle"] = IdlePanel,
            ["Welcome"] = WelcomePanel, ["SessionEnded"] = SessionEndedPanel, ["Standby"] = StandbyPanel,
            ["StandbyNeedsAssistance"] = StandbyNeedsAssistancePanel, ["ActivationRequired"] = ActivationRequiredPanel,
            ["MemberPhone"] = MemberPhonePanel, ["MemberTime"] = MemberTimePanel, ["MemberTimeBooked"] = MemberTimeBookedPanel,
        };
        BuildKeypad(PinKeypad, PinKey_Click);
        BuildKeypad(PhoneKeypad, PhoneKey_Click);
        _cfg = LoadConfig();
        long config = sw.ElapsedMilliseconds - xaml;
        ApplyConfig();
        ShowScreen("ActivationRequired");
        ConstructionProfile = $"xaml={xaml}ms config={config}ms content={sw.ElapsedMilliseconds - xaml - config}ms";
        if (Preview) return;
        // Alt+F4 must not open the bay; the application's own shutdown still closes it.
        Closing += (_, e) => e.Cancel = true;
        _tick.Tick += (_, _) => OnTick();
        Loaded += (_, _) =>
        {
            _tick.Start();
            Lock();
        };
    }

    /// <summary>The saved settings; a preview takes its own config or reads the file without writing it.</summary>
    private static AppConfig LoadConfig()
    {
        if (!Preview) return AppConfig.Load();
        // Load would save a file it migrates; the preview reads it as it is.
        string path = AppConfig.GetConfigFilePath();
        return App.PreviewConfig ?? (File.Exists(path) ? PreviewRenderer.LoadConfigReadOnly(path) : new AppConfig());
    }

    /// <summary>
    /// A second start with <c>--relock</c>: ends any session and shows the lock screen again,
    /// with the settings as they are saved now.
    /// </summary>
    public void RelockRequested()
    {
        if (Preview) return;
        EndSession();
        StopVideo();
        CloseInstructions();
        _cfg = AppConfig.Load();
        ApplyConfig();
        _support?.ApplyConfig(_cfg);
        Lock();
    }

    /// <summary>
    /// Covers the screen with the mode's first screen. While the bay is not activated that is
    /// ActivationRequired in every mode, and nothing on it leads anywhere.
    /// </summary>
    private void Lock()
    {
        if (!IsVisible) Show();
        Activate();
        UpdateSupport();
        if (!_cfg.IsActivated)
        {
            ShowScreen("ActivationRequired");
        }
        else if (!BookingMode)
        {
            ShowScreen("Splash");
        }
        else
        {
            try { CustomerDatabase.Initialize(); }
            catch (Exception ex) { DbFailed(ex); }
            ShowIdleOrWelcome();
        }
    }

    /// <summary>The booking on now gets its Welcome; with none, Idle.</summary>
    private void ShowIdleOrWelcome()
    {
        if (ActiveBooking() is { } booking) ShowWelcome(booking, ChainEnd(booking, booking.EndTime));
        else ShowScreen("Idle");
    }

    private UpcomingEvent? ActiveBooking()
    {
        try { return CustomerDatabase.GetActiveMyBayEvent(); }
        catch (Exception ex) { DbFailed(ex); return null; }
    }

    /// <summary>When the booking ends, carried over back-to-back entries for the same golfer.</summary>
    private DateTime ChainEnd(UpcomingEvent booking, DateTime fallback)
    {
        try
        {
            var from = booking.EndTime - BookingContinuation.Tolerance;
            return BookingContinuation.ChainEnd(booking, CustomerDatabase.GetMyBayEventsStartingBetween(from, from.AddHours(12)));
        }
        catch (Exception ex) { DbFailed(ex); return fallback; }
    }

    /// <summary>Logs a failed database read once, not every tick.</summary>
    private void DbFailed(Exception ex)
    {
        if (ex.Message != _dbError) Log("bookings", "Could not read the customer database: " + ex.Message, Severity.Warn);
        _dbError = ex.Message;
    }

    /// <summary>
    /// A booking or member session: starts the session apps off the UI thread, one watchdog
    /// and one link watch, then (after the intro video when asked) Standby until the
    /// simulator is up.
    /// </summary>
    private void StartSession(DateTime endUtc, (int First, int Final) warnAt, bool advanced, bool intro)
    {
        _sessionActive = true;
        _sessionStartUtc = _standbyStartedUtc = DateTime.UtcNow;
        _sessionEndUtc = endUtc;
        _warnAt = warnAt;
        _warnShown = MemberWarningStage.None;
        _appSeenUtc = null;
        _advanced = advanced;
        // A launch mode that puts nothing on the bay has nothing to start or stand by for.
        _launched = advanced || SessionWatchdog.ComponentsFor(_cfg.SessionLaunchMode).Count > 0;
        var cfg = _cfg;
        if (_launched)
        {
            Task.Run(() =>
            {
                try
                {
                    if (advanced) SessionAppLauncher.LaunchAdvancedForSession(cfg);
                    else SessionAppLauncher.LaunchForSession(cfg);
                }
                catch (Exception ex) { Log("session.launch", "The session apps did not start: " + ex.Message, Severity.Error); }
            });
        }
        _watchdog = SessionWatchdog.StartIfEnabled(cfg);
        _linkWatch = ConnectorLinkWatch.StartIfEnabled(cfg);
        if (intro) PlayVideo(cfg.GetAbsoluteVideoPath(), AfterIntro);
        else AfterIntro();
    }

    private void AfterIntro()
    {
        if (_launched) ShowScreen("Standby");
        else StepAside();
    }

    /// <summary>Standby until StandbyPolicy releases it; the assistance screen when the launch monitor is not ready.</summary>
    private void StandbyTick(DateTime now)
    {
        if (_appSeenUtc is null && SessionAppLauncher.IsSessionAppRunning()) _appSeenUtc = now;
        bool deviceNotReady = SessionAppLauncher.LaunchMonitorNotReady && StandbyPolicy.LaunchMonitorMatters(_cfg.SessionLaunchMode);
        switch (StandbyPolicy.Decide(_standbyStartedUtc, now, _appSeenUtc, deviceNotReady))
        {
            case StandbyDecision.Release: StepAside(); break;
            case StandbyDecision.NeedsAssistance: if (_screen != "StandbyNeedsAssistance") ShowScreen("StandbyNeedsAssistance"); break;
            default: if (_screen != "Standby") ShowScreen("Standby"); break;
        }
    }

    /// <summary>The session's clock: the end moving, the time warnings, and the end itself.</summary>
    private void SessionTick(DateTime now, DateTime end)
    {
        // Every half minute, and once more at the end, the end is read again: a back-to-back
        // entry carries a booking on, and a booking landing shortens a member's time to keep
        // the gap before it. A booking's chain is read on from the entry that is on now, as the
        // sync deletes entries an hour after they end; one starting at the end is the next booking.
        if (_ticks % 30 == 0 || end <= now)
        {
            DateTime moved = end;
            if (_memberSession)
            {
                try { moved = MemberSessionPolicy.ClampEndUtc(end, CustomerDatabase.GetNextMyBayEvent()?.StartTime, _cfg.MemberBookingGapMinutes); }
                catch (Exception ex) { DbFailed(ex); }
            }
            else if (_booking is not null)
            {
                if (ActiveBooking() is { } on && on.StartTime < end) _booking = on;
                moved = ChainEnd(_booking, end);
            }
            if (moved != end)
            {
                _sessionEndUtc = end = moved;
                _warning?.UpdateEnd(end);
            }
        }

        var remaining = end - now;
        if (remaining <= TimeSpan.Zero)
        {
            EndSession();
            ShowEnded(_golfer, _sessionStartUtc, end);
            _screenUntilUtc = now.AddSeconds(5);
            return;
        }
        var d = SessionWarningPolicy.Decide(remaining, _warnAt.First, _warnAt.Final, _warnShown);
        if (d.Show)
        {
            _warning ??= new MemberTimeWarningWindow();
            if (d.Shown == MemberWarningStage.Final) _warning.ShowFinal(end, _cfg);
            else _warning.ShowFirst(end, _cfg);
        }
        else if (d.Hide)
        {
            _warning?.HideWarning();
        }
        _warnShown = d.Shown;
    }

    /// <summary>Unlocks: the lock window steps aside for the session.</summary>
    private void StepAside()
    {
        _screen = "";
        Hide();
        UpdateSupport();
    }

    /// <summary>A staff unlock (code, tutorial, custom button, Manager Override): a session with no end time, until relocked.</summary>
    private void UnlockStaff()
    {
        _sessionActive = true;
        StepAside();
    }

    /// <summary>
    /// Ends the session: closes what it started when the settings say so (in bookings mode the
    /// watched program too), stops the watchers, hides the overlays, and covers the screen again.
    /// </summary>
    private void EndSession()
    {
        if (!_sessionActive) return;
        _sessionActive = false;
        _sessionEndUtc = null;
        _watchdog?.Stop();
        _watchdog = null;
        _linkWatch?.Stop();
        _linkWatch = null;
        _support?.HideOverlay();
        _warning?.HideWarning();
        StopVideo();
        if (_launched && _cfg.CloseSimulatorAtSessionEnd)
        {
            var cfg = _cfg;
            bool advanced = _advanced;
            Task.Run(() =>
            {
                try
                {
                    if (advanced) SessionAppLauncher.StopAdvancedForSession(cfg);
                    else SessionAppLauncher.StopForSession(cfg);
                }
                catch (Exception ex) { Log("session.stop", "The session apps did not stop: " + ex.Message, Severity.Error); }
            });
        }
        string watched = (_cfg.MonitoredProcessName ?? "").Trim();
        if (BookingMode && _cfg.CloseSimulatorAtSessionEnd && watched.Length > 0)
        {
            Task.Run(() =>
            {
                foreach (var process in Process.GetProcessesByName(watched))
                {
                    try
                    {
                        process.Kill(entireProcessTree: true);
                        Log("session.stop", $"{watched} (pid {process.Id}) closed at the session's end", Severity.Info);
                    }
                    catch (Exception ex) { Log("session.stop", $"{watched} did not close: " + ex.Message, Severity.Error); }
                }
            });
        }
        _launched = false;
        if (!IsVisible) Show();
        Activate();
    }

    /// <summary>The support pill, shown while a session runs with the lock window aside.</summary>
    private void UpdateSupport()
    {
        if (SupportOverlayVisibility.ShouldShow(_cfg, _sessionActive, lockScreenVisible: IsVisible, videoPlaying: _screen == "VideoPlayer"))
        {
            _support ??= new SupportOverlayWindow(_cfg);
            _support.ShowOverlay();
        }
        else
        {
            _support?.HideOverlay();
        }
    }

    private void OnTick()
    {
        var now = DateTime.UtcNow;
        _ticks++;
        try
        {
            if (_sessionActive && _sessionEndUtc is { } end) SessionTick(now, end);
            switch (_screen)
            {
                case "Idle":
                case "MemberPhone":
                case "MemberTime":
                case "MemberTimeBooked":
                    // Idle and the member screens give way to a booking that is on.
                    if (now >= _toastUntilUtc) WalkInToast.Visibility = Visibility.Collapsed;
                    if (!_sessionActive && _ticks % 5 == 0 && ActiveBooking() is { } booking) ShowWelcome(booking, ChainEnd(booking, booking.EndTime));
                    break;
                case "Welcome":
                    // A booking nobody started is over at its end.
                    if (now >= _welcomeEndUtc) ShowIdleOrWelcome();
                    break;
                case "SessionEnded":
                    if (now >= _screenUntilUtc) ShowIdleOrWelcome();
                    break;
                case "Standby":
                case "StandbyNeedsAssistance":
                    StandbyTick(now);
                    break;
                case "Instructions":
                    if (now >= _screenUntilUtc)
                    {
                        CloseInstructions();
                        ShowScreen("MainMenu");
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Log("locker.tick", ex.Message, Severity.Error);
        }
    }

    private bool BookingMode => string.Equals(_cfg.OperatingMode, "ReservationCalendar", StringComparison.OrdinalIgnoreCase);

    // ---- screens ----

    /// <summary>Shows one screen of the preview, with a sample booking or member where it needs one.</summary>
    public void ShowPreviewScreen(string screen)
    {
        var now = DateTime.UtcNow;
        var sample = new UpcomingEvent { AttendeeName = "Alex Morgan", StartTime = now, EndTime = now.AddHours(1) };
        switch (screen)
        {
            case "PinEntry": BeginPin(adminOverride: false); break;
            case "Instructions": ShowInstructions(); break;
            case "Welcome": ShowWelcome(sample, sample.EndTime); break;
            case "SessionEnded": ShowEnded(Names(sample), now.AddHours(-1), now); break;
            case "MemberPhone": BeginPhone(); break;
            case "MemberTime":
                ShowMemberTime("5550101234", MemberSessionPolicy.Options(now, null,
                    _cfg.MemberMaxSessionMinutes, _cfg.MemberMinFreeMinutes, _cfg.MemberBookingGapMinutes));
                break;
            case "MemberTimeBooked": ShowBooked(now.AddMinutes(20)); break;
            default: ShowScreen(screen); break;
        }
    }

    /// <summary>Makes one panel visible; the others collapse and lose their passing messages.</summary>
    private void ShowScreen(string screen)
    {
        _screen = screen;
        foreach (var (name, panel) in _panels)
            panel.Visibility = name == screen ? Visibility.Visible : Visibility.Collapsed;
        MenuMessage.Text = "";
        WalkInToast.Visibility = Visibility.Collapsed;
        UpdateChrome();
    }

    /// <summary>The current screen's background and the message along the bottom.</summary>
    public void UpdateChrome()
    {
        var c = _cfg;
        switch (_screen)
        {
            case "Splash": Backdrop(c.UseSplashBackgroundImage, c.SplashBackgroundImagePath, c.SplashBackgroundColor); break;
            case "MainMenu": Backdrop(c.UseMenuBackgroundImage, c.MenuBackgroundImagePath, c.MenuBackgroundColor); break;
            case "PinEntry": Backdrop(c.UsePinBackgroundImage, c.PinBackgroundImagePath, c.PinBackgroundColor); break;
            default: Backdrop(false, "", ""); break;
        }
        bool message = c.ShowCustomMessage && !string.IsNullOrWhiteSpace(c.CustomMessage)
            && _screen is "Splash" or "MainMenu" or "PinEntry" or "Idle" or "Welcome";
        CustomMessage.Visibility = Shown(message);
        CustomMessage.FontSize = _screen == "Splash" ? c.SplashCustomMessageFontSize : 20;
    }

    /// <summary>The settings' texts, sizes, logo and buttons on every panel, after the theme.</summary>
    private void ApplyConfig()
    {
        var c = _cfg;
        if (Application.Current is { } app) ThemeManager.ApplyTheme(app, c);
        SetResourceReference(FontFamilyProperty, "ThemeFontFamily");

        var logo = Picture(c.GetAbsoluteLogoPath());
        foreach (var image in new[] { SplashLogo, IdleLogo, WelcomeLogo, EndedLogo })
            image.Height = c.LockScreenLogoSize;
        foreach (var image in new[] { SplashLogo, IdleLogo, WelcomeLogo, EndedLogo, MenuLogo, PinLogo, VideoLogo, StandbyLogo, AssistanceLogo, ActivationLogo })
        {
            image.Source = logo;
            image.Visibility = Shown(logo is not null);
        }

        SplashTitle.Text = c.SplashTitle;
        SplashTitle.FontSize = c.SplashTitleFontSize;
        SplashSubtitle.Text = c.SplashSubtitle;
        SplashSubtitle.FontSize = c.SplashSubtitleFontSize;
        SplashHint.FontSize = c.SplashHintFontSize;
        // Empty = the card colour; "Transparent" hides the box. Its opacity is the box's alone.
        Brush box = string.Equals(c.SplashOverlayColor?.Trim(), "Transparent", StringComparison.OrdinalIgnoreCase) ? Brushes.Transparent
            : ConfigValidation.IsHexColour(c.SplashOverlayColor) ? ThemeManager.Brush(c.SplashOverlayColor, "#FFFFFF")
            : (Brush)FindResource("SurfaceBrush");
        box = box.Clone();
        box.Opacity = Math.Clamp(c.SplashTextBoxOpacity, 0, 1);
        SplashBox.Background = box;

        ReturningGolferButton.Visibility = Shown(c.ShowReturningGolferButton);
        TutorialButton.Visibility = Shown(c.ShowTutorialButton);
        InstructionsButton.Visibility = Shown(c.InstructionsEnabled && c.ShowInstructionsButton);
        CustomButton1.Content = c.CustomButton1Label;
        CustomButton1.Visibility = Shown(c.ShowCustomButton1);
        CustomButton2.Content = c.CustomButton2Label;
        CustomButton2.Visibility = Shown(c.ShowCustomButton2);
        OverrideButton.Content = c.ManagerOverrideButtonText;
        OverrideButton.Visibility = Shown(c.ShowManagerOverrideButton);

        IdleEyebrow.Text = c.IdleEyebrow;
        IdleEyebrow.Visibility = Shown(!string.IsNullOrWhiteSpace(c.IdleEyebrow));
        Colour(IdleEyebrow, c.IdleEyebrowColor, "AccentBrush");
        IdleTitle.Text = c.IdleTitle;
        IdleTitle.FontSize = c.IdleTitleFontSize;
        Colour(IdleTitle, c.IdleTitleColor, "TextPrimaryBrush");
        IdleSubtitle.Text = c.IdleSubtitle;
        IdleSubtitle.FontSize = c.IdleSubtitleFontSize;
        Colour(IdleSubtitle, c.IdleSubtitleColor, "TextSecondaryBrush");
        // With member sign-in on, the Sign In button takes the subtitle's place.
        IdleSubtitle.Visibility = Shown(!c.MemberModeEnabled);
        SignInButton.Content = c.MemberSignInButtonText;
        SignInButton.Visibility = Shown(c.MemberModeEnabled);

        WelcomeTitle.FontSize = c.WelcomeTitleFontSize;
        WelcomeTime.FontSize = c.WelcomeSessionTimeFontSize;
        StartButton.Content = c.WelcomeStartButtonText;
        AdvancedButton.Visibility = Shown(c.AdvancedModeEnabled);
        EndedTitle.FontSize = c.SessionEndedTitleFontSize;
        EndedSubtitle.FontSize = c.SessionEndedSubtitleFontSize;
        AssistanceHelp.Text = string.IsNullOrWhiteSpace(c.SupportHelpPhone)
            ? "Please ask a member of staff." : "Call or text " + c.SupportHelpPhone;
        CustomMessage.Text = c.CustomMessage;
    }

    /// <summary>The PIN keypad, or the admin password box for Manager Override.</summary>
    private void BeginPin(bool adminOverride)
    {
        _override = adminOverride;
        _pin = "";
        PinDots.Text = "";
        OverridePassword.Clear();
        PinTitle.Text = adminOverride ? _cfg.ManagerOverrideButtonText : _cfg.PinScreenTitle;
        PinDots.Visibility = Shown(!adminOverride);
        PinKeypad.Visibility = Shown(!adminOverride);
        OverridePassword.Visibility = Shown(adminOverride);
        OverrideOk.Visibility = Shown(adminOverride);
        PinMessage.Text = "";
        ShowScreen("PinEntry");
        if (adminOverride && !Preview) OverridePassword.Focus();
    }

    /// <summary>The web page or PDF the instructions screen shows.</summary>
    private void ShowInstructions()
    {
        bool pdf = string.Equals(_cfg.InstructionsMode, "pdf", StringComparison.OrdinalIgnoreCase);
        string target = pdf ? AppConfig.Absolute(_cfg.InstructionsPdfPath, AppContext.BaseDirectory) : WebAddress(_cfg.InstructionsUrl);
        InstructionsTarget.Text = target;
        ShowScreen("Instructions");
        if (Preview) return;
        // It closes by itself and goes back to the menu (OnTick).
        _screenUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, _cfg.InstructionsDurationSeconds));
        try
        {
            _browser = new WebBrowser();
            InstructionsPanel.Children.Add(_browser);
            _browser.Navigate(new Uri(target));
        }
        catch (Exception ex)
        {
            Log("instructions", $"Could not show {target}: {ex.Message}", Severity.Warn);
        }
    }

    private void CloseInstructions()
    {
        if (_browser is null) return;
        InstructionsPanel.Children.Remove(_browser);
        _browser.Dispose();
        _browser = null;
    }

    private void ShowWelcome(UpcomingEvent booking, DateTime endUtc)
    {
        _booking = booking;
        _welcomeEndUtc = endUtc;
        var (first, last) = Names(booking);
        WelcomeTitle.Text = Fill(_cfg.WelcomeTitleTemplate, first, last, booking.StartTime, endUtc);
        WelcomeTime.Text = Fill(_cfg.WelcomeSessionTimeTemplate, first, last, booking.StartTime, endUtc);
        ShowScreen("Welcome");
    }

    private void ShowEnded((string First, string Last) name, DateTime startUtc, DateTime endUtc)
    {
        EndedTitle.Text = Fill(_cfg.SessionEndedTitleTemplate, name.First, name.Last, startUtc, endUtc);
        EndedSubtitle.Text = Fill(_cfg.SessionEndedSubtitleTemplate, name.First, name.Last, startUtc, endUtc);
        ShowScreen("SessionEnded");
    }

    private void BeginPhone()
    {
        _phone = "";
        PhoneDigits.Text = "";
        PhoneMessage.Text = "";
        ShowScreen("MemberPhone");
    }

    private void ShowMemberTime(string phone, IReadOnlyList<MemberTimeOption> options)
    {
        MemberTimeTitle.Text = $"{MemberSessionPolicy.MaskPhone(phone)}: how long would you like to play?";
        MemberOptions.Children.Clear();
        foreach (var option in options)
        {
            var button = new Button
            {
                Content = MemberSessionPolicy.FormatDuration(option.Minutes),
                Tag = option,
                Style = (Style)FindResource("TouchButtonStyle"),
                MinWidth = 200,
            };
            button.Click += MemberOption_Click;
            MemberOptions.Children.Add(button);
        }
        ShowScreen("MemberTime");
    }

    private void ShowBooked(DateTime nextUtc)
    {
        MemberBooked.Text = _cfg.MemberBookedMessage.Replace("{nextTime}", nextUtc.ToLocalTime().ToString("t"));
        ShowScreen("MemberTimeBooked");
    }

    // ---- taps ----

    private void Splash_Tap(object sender, MouseButtonEventArgs e) => ShowScreen("MainMenu");

    private void ReturningGolfer_Click(object sender, RoutedEventArgs e) => BeginPin(adminOverride: false);

    private void Override_Click(object sender, RoutedEventArgs e) => BeginPin(adminOverride: true);

    private void PinBack_Click(object sender, RoutedEventArgs e) => ShowScreen("MainMenu");

    private void Instructions_Click(object sender, RoutedEventArgs e) => ShowInstructions();

    private void SignIn_Click(object sender, RoutedEventArgs e) => BeginPhone();

    private void MemberBack_Click(object sender, RoutedEventArgs e) => ShowIdleOrWelcome();

    private void PinKey_Click(object sender, RoutedEventArgs e)
    {
        _pin = Typed(_pin, (string)((Button)sender).Content, 4);
        PinDots.Text = new string('●', _pin.Length);
        if (_pin.Length == 4) CheckEntry(AuthChannel.Pin, _cfg.UnlockCode, _pin);
    }

    private void PhoneKey_Click(object sender, RoutedEventArgs e)
    {
        _phone = Typed(_phone, (string)((Button)sender).Content, 15);
        PhoneDigits.Text = _phone;
    }

    private void OverridePassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OverrideOk_Click(sender, e);
    }

    private void OverrideOk_Click(object sender, RoutedEventArgs e) =>
        CheckEntry(AuthChannel.AdminPassword, _cfg.AdminPassword, OverridePassword.Password);

    /// <summary>
    /// The unlock code or the admin password, under the lockout that outlives restarts: a
    /// paused channel is not checked at all, a right entry unlocks, a wrong one counts.
    /// </summary>
    private void CheckEntry(AuthChannel channel, string stored, string input)
    {
        var store = AuthLockoutStore.Default;
        var wait = store.Remaining(channel);
        string? message = null;
        if (wait > TimeSpan.Zero)
        {
            message = AuthLockoutPolicy.LockedMessage(wait);
        }
        else if (Credentials.Verify(stored, input))
        {
            store.RecordSuccess(channel);
            UnlockStaff();
            return;
        }
        else
        {
            var outcome = store.RecordFailure(channel, channel == AuthChannel.Pin ? "lock screen keypad" : "lock screen Manager Override");
            string wrong = channel == AuthChannel.Pin ? "Wrong code." : "Wrong password.";
            message = outcome.LockedFor is { } held ? AuthLockoutPolicy.LockedMessage(held)
                : $"{wrong} {outcome.FailuresLeft} {(outcome.FailuresLeft == 1 ? "try" : "tries")} left.";
        }
        BeginPin(_override);
        PinMessage.Text = message;
    }

    /// <summary>Watch Tutorial: the intro video, then the bay unlocks.</summary>
    private void Tutorial_Click(object sender, RoutedEventArgs e) => PlayVideo(_cfg.GetAbsoluteVideoPath(), UnlockStaff);

    /// <summary>
    /// A custom button, checked again at the tap (its file may have gone since it was saved). A
    /// video plays and returns to the menu; anything else opens and the bay unlocks.
    /// </summary>
    private void Custom_Click(object sender, RoutedEventArgs e)
    {
        bool first = (string)((Button)sender).Tag == "1";
        string type = first ? _cfg.CustomButton1ActionType : _cfg.CustomButton2ActionType;
        string target = (first ? _cfg.CustomButton1Target : _cfg.CustomButton2Target).Trim();
        if (CustomActionPolicy.Reject(type, target) is { } why)
        {
            Log("menu.custom", $"Custom button {(first ? 1 : 2)}: {why}", Severity.Warn);
            MenuMessage.Text = why;
            return;
        }
        if (type == "PlayLocalVideo")
        {
            PlayVideo(target, () => ShowScreen("MainMenu"));
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Log("menu.custom", $"Custom button {(first ? 1 : 2)}: could not open {target} ({ex.Message})", Severity.Error);
            MenuMessage.Text = "Could not open it. Please ask a member of staff.";
            return;
        }
        UnlockStaff();
    }

    /// <summary>Plays a video full screen, then runs <paramref name="then"/> (also when it cannot play).</summary>
    private void PlayVideo(string path, Action then)
    {
        _afterVideo = then;
        ShowScreen("VideoPlayer");
        try
        {
            Video.Source = new Uri(path);
            Video.Play();
        }
        catch (Exception ex)
        {
            Log("video", $"Could not play {path}: {ex.Message}", Severity.Warn);
            VideoDone();
        }
    }

    private void VideoDone()
    {
        var then = _afterVideo;
        StopVideo();
        then?.Invoke();
    }

    private void StopVideo()
    {
        _afterVideo = null;
        Video.Stop();
        Video.Source = null;
    }

    /// <summary>A tap on Idle with no booking on: the walk-in message for 3 seconds, unless Sign In is the walk-in path.</summary>
    private void Idle_Tap(object sender, MouseButtonEventArgs e)
    {
        if (_cfg.MemberModeEnabled || string.IsNullOrWhiteSpace(_cfg.WalkInToastMessage)) return;
        WalkInToast.Text = _cfg.WalkInToastMessage;
        WalkInToast.Visibility = Visibility.Visible;
        _toastUntilUtc = DateTime.UtcNow.AddSeconds(3);
    }

    /// <summary>
    /// Start, or View / GSPro: counts the arrival, then starts the session to the booking's
    /// end. A golfer not seen before watches the intro video first when that is on.
    /// </summary>
    private void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_booking is not { } booking || _sessionActive) return;
        _golfer = Names(booking);
        bool firstVisit = true;
        try
        {
            var customer = CustomerDatabase.FindCustomer(booking.AttendeeEmail, booking.AttendeePhone, _golfer.First, _golfer.Last);
            if (customer is not null)
            {
                firstVisit = customer.TimesArrived == 0;
                CustomerDatabase.IncrementTimesArrived(customer.Id);
            }
        }
        catch (Exception ex) { DbFailed(ex); }
        _memberSession = false;
        StartSession(ChainEnd(booking, booking.EndTime), SessionWarningPolicy.BookingMinutes(_cfg),
            advanced: sender == AdvancedButton, intro: firstVisit && _cfg.AutoPlayIntroForNewCustomers);
    }

    /// <summary>
    /// Member sign-in: refused while the last good calendar sync is too old; an unknown
    /// number, or one that may not sign in, reads as not found. Then the time picker, or the
    /// booked message when no option fits before the next booking.
    /// </summary>
    private void PhoneOk_Click(object sender, RoutedEventArgs e)
    {
        var now = DateTime.UtcNow;
        // The calendar sync writes its status into the saved settings as it runs, so it is read fresh.
        var synced = AppConfig.Load();
        var gate = MemberSyncPolicy.Evaluate(now,
            MemberSyncPolicy.LastSuccessUtc(synced.CalendarLastOkSyncIso, synced.CalendarLastSyncIso, synced.CalendarLastSyncStatus),
            synced.CalendarLastSyncStatus, _cfg.MemberSyncMaxAgeMinutes);
        if (!gate.Allowed)
        {
            Log("member.signin", "Member sign-in refused: " + gate.Reason, Severity.Warn);
            PhoneMessage.Text = "Sign-in is not available right now. Please ask a member of staff.";
            return;
        }
        Customer? member;
        UpcomingEvent? next;
        try
        {
            member = CustomerDatabase.GetCustomerByPhone(_phone);
            next = CustomerDatabase.GetNextMyBayEvent();
        }
        catch (Exception ex)
        {
            DbFailed(ex);
            PhoneMessage.Text = _cfg.MemberNotFoundMessage;
            return;
        }
        if (member is null || !MemberSessionPolicy.MaySignIn(member.IsMember, _cfg.MemberRequireMemberFlag))
        {
            PhoneMessage.Text = _cfg.MemberNotFoundMessage;
            return;
        }
        _golfer = (member.FirstName, member.LastName);
        var options = MemberSessionPolicy.Options(now, next?.StartTime,
            _cfg.MemberMaxSessionMinutes, _cfg.MemberMinFreeMinutes, _cfg.MemberBookingGapMinutes);
        if (options.Count == 0) ShowBooked(next?.StartTime ?? now);
        else ShowMemberTime(_phone, options);
    }

    /// <summary>The chosen time: a member session to that end, with the member warnings.</summary>
    private void MemberOption_Click(object sender, RoutedEventArgs e)
    {
        if (_sessionActive || ((Button)sender).Tag is not MemberTimeOption option) return;
        _booking = null;
        _memberSession = true;
        StartSession(option.EndUtc, SessionWarningPolicy.MemberMinutes(_cfg), advanced: false, intro: false);
    }

    private void Video_Done(object sender, RoutedEventArgs e) => VideoDone();

    private void Video_Failed(object sender, ExceptionRoutedEventArgs e)
    {
        Log("video", "The video could not play: " + e.ErrorException?.Message, Severity.Warn);
        VideoDone();
    }

    // ---- helpers ----

    private static void Log(string eventType, string message, Severity severity)
    {
        try { ActivityLog.Write(eventType, message, severity); }
        catch { /* the log must never stop the lock screen */ }
    }

    /// <summary>Keys 1-9, ⌫ and 0, three to a row.</summary>
    private void BuildKeypad(System.Windows.Controls.Primitives.UniformGrid pad, RoutedEventHandler click)
    {
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0" })
        {
            var button = new Button { Content = key, Style = (Style)MainGrid.FindResource("Key") };
            button.Click += click;
            pad.Children.Add(button);
        }
    }

    /// <summary>The digits after one key: ⌫ takes the last one off; a digit past <paramref name="max"/> is ignored.</summary>
    private static string Typed(string digits, string key, int max) =>
        key == "⌫" ? (digits.Length > 0 ? digits[..^1] : digits) : digits.Length < max ? digits + key : digits;

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>A set hex colour, or the theme brush <paramref name="key"/> when it is empty.</summary>
    private static void Colour(TextBlock text, string? hex, string key)
    {
        if (ConfigValidation.IsHexColour(hex)) text.Foreground = ThemeManager.Brush(hex, "#000000");
        else text.SetResourceReference(TextBlock.ForegroundProperty, key);
    }

    /// <summary>The screen's picture when it uses one and it loads, else its colour, else the theme background.</summary>
    private void Backdrop(bool usePicture, string picture, string colour)
    {
        if (usePicture && Picture(AppConfig.Absolute(picture, AppConfig.DataFolder)) is { } image)
            MainGrid.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
        else if (ConfigValidation.IsHexColour(colour))
            MainGrid.Background = ThemeManager.Brush(colour, "#000000");
        else
            MainGrid.SetResourceReference(Panel.BackgroundProperty, "BackgroundBrush");
    }

    /// <summary>A picture file, read once; null when it is not there or does not load.</summary>
    private static BitmapImage? Picture(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch { return null; }
    }

    /// <summary>The instructions page, with https:// added when it has no scheme.</summary>
    private static string WebAddress(string raw)
    {
        string u = (raw ?? "").Trim();
        return u.Length == 0 || u.Contains("://", StringComparison.Ordinal) ? u : "https://" + u;
    }

    /// <summary>The golfer's first and last name from the booking (its title when it names no one).</summary>
    private static (string First, string Last) Names(UpcomingEvent booking)
    {
        string name = (string.IsNullOrWhiteSpace(booking.AttendeeName) ? booking.Summary : booking.AttendeeName).Trim();
        int space = name.IndexOf(' ');
        return space < 0 ? (name, "") : (name[..space], name[(space + 1)..].Trim());
    }

    /// <summary>A screen template with {firstName}, {lastName}, {startTime} and {endTime} filled in.</summary>
    private static string Fill(string template, string first, string last, DateTime startUtc, DateTime endUtc) =>
        (template ?? "")
            .Replace("{firstName}", first)
            .Replace("{lastName}", last)
            .Replace("{startTime}", startUtc.ToLocalTime().ToString("t"))
            .Replace("{endTime}", endUtc.ToLocalTime().ToString("t"));
}
