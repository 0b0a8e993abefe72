/*
 * Runs the client's single window: it signs the user in by password or by a browser-based Google
 * flow, shows their plan, and switches the system DNS on and off through a large round connect
 * button. On load it draws the last cached profile at once and refreshes it in the background. In
 * parallel it reads a remote config that can replace the DNS addresses, button texts, links and
 * about text, and can raise an update banner. `_isConnected` and `_isProcessing` are shared by the
 * connect, logout, exit and profile paths to decide how the button is drawn and whether a click is
 * accepted. Closing is always routed through a confirmation modal that resets DNS first when it is
 * active, and a window hook calls an app-level DNS cleanup when Windows ends the session.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TorlaVan.Models;
using TorlaVan.Services;
using System.Windows.Interop;
using System.Windows.Shell;

namespace TorlaVan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each service is created once in the constructor and kept for the life of the window;
        /// none is replaced later.
        /// </summary>
        private readonly ApiService _apiService;
        private readonly StorageService _storageService;
        private readonly DnsManagerService _dnsService;
        private readonly PingService _pingService;
        private readonly UpdateManagerService _updateManagerService;

        /// <summary>
        /// Loaded once in the constructor and then changed in place; every change to the token,
        /// username or cached profile is followed by `SaveSettings` so the stored copy matches this
        /// object.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Null until the cached or fetched profile arrives. A null profile gives a null expiry,
        /// which `IsSubscriptionExpired` treats as not expired, so connecting is not blocked before
        /// the profile is known.
        /// </summary>
        private ProfileResponse? _currentProfile;
        /// <summary>
        /// Null until `FetchRemoteConfigAsync` succeeds. Every read goes through `?.` with a
        /// built-in fallback text or URL, so the UI works without it.
        /// </summary>
        private AppConfigResponse? _remoteConfig;
        /// <summary>
        /// Mirrors what the connect button currently shows. It is set by `SetConnectionUiState` and
        /// also cleared by the logout action.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Re-entrancy guard for `BtnConnect_Click`. While it is true, further clicks return at
        /// once, and `ApplyProfileToUi` leaves the button's connecting look alone.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Win32 message ids for the end-session query and the end-session notice, matched in
        /// `WndProc`.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;

        /// <summary>
        /// Callbacks for the two modal buttons, stored by `ShowModal` and cleared by `HideModal`.
        /// There is only one pair, so a new modal replaces the callbacks of one still open.
        /// </summary>
        private Action? _modalPrimaryAction;
        private Action? _modalSecondaryAction;
        /// <summary>
        /// WAV bytes of the connect chime, generated on the first play and reused after that. It is
        /// static, so it is shared by every window instance.
        /// </summary>
        private static byte[]? _cachedConnectSound;

        /// <summary>
        /// Rendered once when the type is initialized. If rendering throws, this is null and the
        /// connected state then shows no taskbar overlay.
        /// </summary>
        private static readonly ImageSource? ConnectedOverlayIcon = CreateConnectedOverlayIcon();

        /// <summary>
        /// Only loads settings here. Everything that needs the window's visuals or the network is
        /// deferred to `MainWindow_Loaded`, and template parts are not looked up before then.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            _apiService = new ApiService();
            _storageService = new StorageService();
            _dnsService = new DnsManagerService();
            _pingService = new PingService();
            _updateManagerService = new UpdateManagerService();
            _settings = _storageService.LoadSettings();
            
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// The native window handle first exists at this point, so this is the earliest place the
        /// message hook can be attached.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            if (PresentationSource.FromVisual(this) is HwndSource hwndSource)
            {
                hwndSource.AddHook(WndProc);
            }
        }

        /// <summary>
        /// Watches raw window messages so DNS can be cleaned up when Windows logs off or shuts
        /// down. That path does not raise the normal close flow with its confirmation modal.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_QUERYENDSESSION || msg == WM_ENDSESSION)
            {
                // Both messages can arrive during one shutdown, so this call can run twice in a
                // row.
                App.PerformShutdownDnsCleanup();
            }
            // Returns zero and leaves `handled` false, so WPF's own handling of every message,
            // including these two, still runs and the session end is not blocked.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Startup sequence. The remote config and ping run fire-and-forget, the button is synced
        /// to the real system DNS state, and then either the dashboard (token present) or the login
        /// panel is shown.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Discarded tasks. Their failures never reach this handler, and
            // `FetchRemoteConfigAsync` catches its own errors.
            _ = FetchRemoteConfigAsync();
            _ = UpdatePingAsync();

            // Check current DNS config status to sync button state
            bool currentDnsActive = _dnsService.IsTorlaVanActive();
            // Reads the live system state rather than a saved flag, so DNS left active by an
            // earlier run shows as connected.
            SetConnectionUiState(currentDnsActive);

            // A stored token means a session exists. The UI is shown from the cache first and
            // checked against the server afterwards.
            if (!string.IsNullOrEmpty(_settings.Token))
            {
                // Optimistically show dashboard and cached plan state first to eliminate network freezing!
                if (_settings.CachedProfile != null)
                {
                    _currentProfile = _settings.CachedProfile;
                    ApplyProfileToUi(_currentProfile, _settings.Username ?? "کاربر گرامی");
                }
                else
                {
                    // Default plan display if there is no cache (e.g. previous version session)
                    ApplyProfileToUi(new ProfileResponse(), _settings.Username ?? "کاربر گرامی");
                }
                
                // The dashboard appears before any network call completes. A stale plan can
                // therefore show until the background refresh below replaces it.
                ShowDashboard();

                // Fetch latest profile from server silently in the background
                _ = Task.Run(async () =>
                {
                    // Runs on a thread-pool thread, so every UI change below is marshalled through
                    // `Dispatcher.Invoke`. The token was checked non-empty above, which justifies
                    // the `!`.
                    var (success, profile, _, unauthorized) = await _apiService.GetProfileAsync(_settings.Token!);
                    // A failure that is not `unauthorized`, such as a network error, changes
                    // nothing, and the cached dashboard stays as drawn.
                    if (success && profile != null)
                    {
                        _currentProfile = profile;
                        _settings.CachedProfile = profile;
                        _storageService.SaveSettings(_settings);

                        Dispatcher.Invoke(() =>
                        {
                            ApplyProfileToUi(profile, _settings.Username ?? "کاربر گرامی");
                        });
                    }
                    else if (unauthorized)
                    {
                        // A rejected token clears the stored session and sends the user back to
                        // login with a session-expired message. The DNS state is not touched here.
                        _storageService.ClearSession();
                        Dispatcher.Invoke(() =>
                        {
                            ShowLogin();
                            TxtLoginError.Text = "نشست قبلی منقضی شده است. لطفاً مجدداً وارد شوید.";
                            LoginErrorBorder.Visibility = Visibility.Visible;
                        });
                    }
                });
            }
            else
            {
                ShowLogin();
            }
        }

        /// <summary>
        /// Fetches the remote config, applies its DNS overrides and button texts, re-measures
        /// latency, and decides whether to offer an update. Any exception is swallowed, so a config
        /// failure leaves the built-in defaults in force.
        /// </summary>
        private async Task FetchRemoteConfigAsync()
        {
            try
            {
                var config = await _apiService.GetRemoteConfigAsync();
                if (config != null)
                {
                    _remoteConfig = config;

                    // Override Primary and Secondary DNS dynamically from remote config
                    if (!string.IsNullOrWhiteSpace(config.PrimaryDns))
                    {
                        // The DNS addresses are static on `DnsManagerService`, so this override
                        // affects every later ping and DNS change in the process. Blank values
                        // keep the current address, and the value is trimmed of surrounding
                        // spaces.
                        DnsManagerService.PrimaryDns = config.PrimaryDns.Trim();
                    }
                    if (!string.IsNullOrWhiteSpace(config.SecondaryDns))
                    {
                        DnsManagerService.SecondaryDns = config.SecondaryDns.Trim();
                    }

                    // Redraws the button so its text comes from the new `UiConfig` texts while
                    // keeping the current connected or disconnected state.
                    Dispatcher.Invoke(() =>
                    {
                        // Update disconnect button text if already connected
                        SetConnectionUiState(_isConnected);
                    });

                    // Measured again because the primary DNS used as the ping target may have just
                    // changed.
                    _ = UpdatePingAsync();

                    // Recover pending update if it resides in the folder, even when the server config update flag is false!
                    var newExePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TorlaVan.new.exe");
                    // An already-downloaded update file counts only if it is larger than 51200
                    // bytes (50 KiB). A smaller file is ignored, and the server's update flag is
                    // then consulted instead.
                    if (File.Exists(newExePath) && new FileInfo(newExePath).Length > 51200)
                    {
                        ShowUpdateBannerWithSlideAnimation();
                    }
                    else if (config.UpdateAvailable && !string.IsNullOrWhiteSpace(config.UpdateUrl))
                    {
                        // Downloads off the UI thread. The banner is shown only when the service
                        // reports success; a false result leaves the UI unchanged.
                        _ = Task.Run(async () =>
                        {
                            var success = await _updateManagerService.CheckAndDownloadUpdateAsync(config);
                            if (success)
                            {
                                ShowUpdateBannerWithSlideAnimation();
                            }
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Marks the click handled before handing control to the update service, so the click does
        /// not bubble to enclosing elements.
        /// </summary>
        private void BtnRestartUpdate_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            _updateManagerService.ApplyUpdateAndRestart();
        }

        private void ShowUpdateBannerWithSlideAnimation()
        {
            // Marshalled to the UI thread because one caller is a thread-pool task.
            Dispatcher.Invoke(() =>
            {
                // Redundancy check: Do not re-trigger animation loop if banner is already fully visible on screen!
                if (UpdateBanner.Visibility == Visibility.Visible && UpdateBanner.Opacity > 0.8)
                {
                    // A banner that is already visible and above 0.8 opacity is left alone, so
                    // repeated calls do not restart the slide from the top.
                    return;
                }

                UpdateBanner.Visibility = Visibility.Visible;

                // The banner slides down from 30 units above its final position while fading in
                // from 0 to 1. Both animations run for 450 ms with the same ease-out curve, so
                // they finish together.
                var slideAnimation = new DoubleAnimation
                {
                    From = -30,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(450),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                var fadeAnimation = new DoubleAnimation
                {
                    From = 0.0,
                    To = 1.0,
                    Duration = TimeSpan.FromMilliseconds(450),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                BannerTranslate.BeginAnimation(TranslateTransform.YProperty, slideAnimation);
                UpdateBanner.BeginAnimation(OpacityProperty, fadeAnimation);
            });
        }

        /// <summary>
        /// Switches to the login panel. It prefills the last username and puts focus on the
        /// password, or puts focus on the username when none is stored.
        /// </summary>
        private void ShowLogin()
        {
            LoginPanel.Visibility = Visibility.Visible;
            DashboardPanel.Visibility = Visibility.Collapsed;
            BtnLogout.Visibility = Visibility.Collapsed;
            
            if (!string.IsNullOrEmpty(_settings.Username))
            {
                TxtUsername.Text = _settings.Username;
                TxtPassword.Focus();
            }
            else
            {
                TxtUsername.Focus();
            }
        }

        /// <summary>
        /// Shows the dashboard and queues a redraw of the connect button.
        /// </summary>
        private void ShowDashboard()
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            DashboardPanel.Visibility = Visibility.Visible;
            BtnLogout.Visibility = Visibility.Visible;

            // Re-sync connection state visual after layout render
            Dispatcher.BeginInvoke(() =>
            {
                // Queued at Loaded priority so it runs after the dashboard's layout pass. The
                // button's template parts that `SetConnectionUiState` looks up by name may not
                // exist while the panel is still collapsed.
                SetConnectionUiState(_isConnected);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Shared static brushes used by the ping indicator, the modal icons and the connect button
        /// states.
        /// </summary>
        private static readonly SolidColorBrush BrushAccentRed = new SolidColorBrush(Color.FromRgb(255, 59, 92));
        /// <summary>
        /// The Glow variants reuse their accent colour with alpha 38 of 255, about 15% opacity, for
        /// soft backgrounds.
        /// </summary>
        private static readonly SolidColorBrush BrushAccentRedGlow = new SolidColorBrush(Color.FromArgb(38, 255, 59, 92));
        private static readonly SolidColorBrush BrushAccentGreen = new SolidColorBrush(Color.FromRgb(0, 230, 118));
        private static readonly SolidColorBrush BrushAccentGreenGlow = new SolidColorBrush(Color.FromArgb(38, 0, 230, 118));
        private static readonly SolidColorBrush BrushAccentYellow = new SolidColorBrush(Color.FromRgb(255, 179, 0));
        private static readonly SolidColorBrush BrushAccentYellowGlow = new SolidColorBrush(Color.FromArgb(38, 255, 179, 0));
        private static readonly SolidColorBrush BrushTextSecondary = new SolidColorBrush(Color.FromRgb(142, 142, 168));
        private static readonly SolidColorBrush BrushTextMuted = new SolidColorBrush(Color.FromRgb(90, 90, 114));

        /// <summary>
        /// Shows a neutral loading state, then measures latency to the current primary DNS and
        /// colours the dot and text by the result. It writes UI elements directly, so it must run
        /// on the UI thread.
        /// </summary>
        private async Task UpdatePingAsync()
        {
            // Loading state color
            PingDot.Fill = BrushTextMuted;
            TxtPingValue.Text = "... ms";
            TxtPingValue.Foreground = BrushTextSecondary;

            // A null result means no measurement came back and is shown as an error in red.
            var ping = await _pingService.MeasureLatencyAsync(DnsManagerService.PrimaryDns, 2000);

            // Grading by value: 45 ms is green (under 80), 120 ms is yellow (80 to 149), and 200
            // ms is red (150 or more).
            if (ping.HasValue)
            {
                TxtPingValue.Text = $"{ping.Value} ms";
                
                // Adaptive indicator colors based on latency grade
                if (ping.Value < 80)
                {
                    PingDot.Fill = BrushAccentGreen;
                    TxtPingValue.Foreground = BrushAccentGreen;
                }
                else if (ping.Value < 150)
                {
                    PingDot.Fill = BrushAccentYellow;
                    TxtPingValue.Foreground = BrushAccentYellow;
                }
                else
                {
                    PingDot.Fill = BrushAccentRed;
                    TxtPingValue.Foreground = BrushAccentRed;
                }
            }
            else
            {
                TxtPingValue.Text = "خطا";
                PingDot.Fill = BrushAccentRed;
                TxtPingValue.Foreground = BrushAccentRed;
            }
        }

        /// <summary>
        /// Decides whether the plan has ended. Blank or unparseable input counts as not expired, so
        /// a profile without an expiry is treated as active everywhere this is used.
        /// </summary>
        private bool IsSubscriptionExpired(string? expiresAt)
        {
            if (string.IsNullOrWhiteSpace(expiresAt)) return false;

            // Tried first so a string with an explicit UTC offset is compared as an absolute
            // instant.
            if (DateTimeOffset.TryParse(expiresAt, out var expiryDateTimeOffset))
            {
                return expiryDateTimeOffset < DateTimeOffset.Now;
            }

            // Fallback for strings that `DateTimeOffset` cannot parse; these are compared against
            // local time.
            if (DateTime.TryParse(expiresAt, out var expiryDateTime))
            {
                return expiryDateTime < DateTime.Now;
            }

            return false;
        }

        /// <summary>
        /// Builds the plan line on the dashboard from the expiry string.
        /// </summary>
        private string FormatRemainingDays(string? expiresAt)
        {
            // A blank expiry shows the plain active-subscription label instead of a day count.
            if (string.IsNullOrWhiteSpace(expiresAt)) return "اشتراک فعال";

            DateTime expiryDateTime;
            if (DateTimeOffset.TryParse(expiresAt, out var expiryDateTimeOffset))
            {
                expiryDateTime = expiryDateTimeOffset.LocalDateTime;
            }
            else if (!DateTime.TryParse(expiresAt, out expiryDateTime))
            {
                // An unparseable expiry is shown exactly as the server sent it.
                return expiresAt;
            }

            var remaining = expiryDateTime - DateTime.Now;
            // Whole days rounded up. For example, 2.3 days left gives 3. An expiry 0.4 days in the
            // past gives `Ceiling(-0.4)` = 0, but with negative seconds it falls through to the
            // expired text.
            var days = (int)Math.Ceiling(remaining.TotalDays);
            
            if (days > 0)
            {
                return $"{days} روز باقیمانده";
            }
            else if (days == 0 && remaining.TotalSeconds > 0)
            {
                return "آخرین روز اشتراک";
            }
            else
            {
                return "اشتراک منقضی شده";
            }
        }

        /// <summary>
        /// Writes the username and plan into the dashboard. There are two looks, expired (red,
        /// "expired" tier badge) and active (remaining days and tier), and then the connect button
        /// is refreshed if it is idle.
        /// </summary>
        private void ApplyProfileToUi(ProfileResponse profile, string username)
        {
            TxtDisplayName.Text = username;

            // Expired colours are created as new brushes on each call, while the active look
            // reuses the shared static brushes.
            if (IsSubscriptionExpired(profile.PlanExpiresAt))
            {
                TxtPlanExpires.Text = "اشتراک منقضی شده";
                TxtPlanExpires.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 75, 90));

                BadgePlan.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(35, 255, 75, 90));
                BadgePlan.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 75, 90));
                
                TxtPlanTier.Text = "منقضی";
                TxtPlanTier.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 75, 90));
            }
            else
            {
                TxtPlanExpires.Text = FormatRemainingDays(profile.PlanExpiresAt);
                TxtPlanExpires.Foreground = BrushAccentRed;

                BadgePlan.Background = BrushAccentRedGlow;
                BadgePlan.BorderBrush = BrushAccentRed;
                
                // An empty tier shows as PRO; any other tier is upper-cased with the invariant
                // culture.
                TxtPlanTier.Text = string.IsNullOrEmpty(profile.PlanTier) ? "PRO" : profile.PlanTier.ToUpperInvariant();
                TxtPlanTier.Foreground = BrushAccentRed;
            }

            // If currently not connected, reset the connect button text/state
            if (!_isConnected && !_isProcessing)
            {
                // Skipped while connected or mid-connect, so a profile arriving in the background
                // cannot overwrite the green or spinning button. When disconnected, this is what
                // switches the button to the expired look.
                SetConnectionUiState(false);
            }
        }

        /// <summary>
        /// Password sign-in. It validates both fields, calls the login API, then stores the token
        /// and fetches and caches the profile before showing the dashboard.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            var username = TxtUsername.Text.Trim();
            var password = TxtPassword.Password;

            // The username is trimmed before this check, but the password is not, so a password of
            // only spaces is sent as typed.
            if (string.IsNullOrEmpty(username))
            {
                ShowLoginError("لطفاً نام کاربری یا ایمیل را وارد نمایید.");
                TxtUsername.Focus();
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowLoginError("لطفاً رمز عبور را وارد نمایید.");
                TxtPassword.Focus();
                return;
            }

            // Disabled for the whole request to stop double submits, and enabled again on both the
            // success and the failure path at the end.
            BtnLogin.IsEnabled = false;
            LoginErrorBorder.Visibility = Visibility.Collapsed;

            var (success, response, message) = await _apiService.LoginAsync(username, password);

            // Success needs all three: the call succeeded, a response exists, and the token is
            // non-empty.
            if (success && response != null && !string.IsNullOrEmpty(response.Token))
            {
                _settings.Token = response.Token;
                _settings.Username = response.WebUsername ?? username;
                // The token is saved straight away, so it survives even if the profile fetch below
                // fails.
                _settings.RememberMe = true; // Always enabled, no checkbox needed
                
                _storageService.SaveSettings(_settings);

                // Fetch profile immetiately
                var (profileSuccess, profile, _, _) = await _apiService.GetProfileAsync(response.Token);
                // A failed profile fetch becomes an empty profile. With no expiry it counts as
                // active, and the tier shows PRO.
                _currentProfile = profile ?? new ProfileResponse();
                
                _settings.CachedProfile = _currentProfile;
                _storageService.SaveSettings(_settings);

                ApplyProfileToUi(_currentProfile, response.WebUsername ?? username);
                ShowDashboard();
            }
            else
            {
                // The server's message is shown when present, otherwise a generic
                // invalid-credentials text.
                ShowLoginError(message ?? "نام کاربری یا رمز عبور نامعتبر است.");
            }

            BtnLogin.IsEnabled = true;
        }

        /// <summary>
        /// Browser-based Google sign-in. It gets a login URL and state key, opens the URL in the
        /// default browser, then polls the server with the state key until it reports completion or
        /// the attempts run out.
        /// </summary>
        private async void BtnGoogleLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnGoogleLogin.IsEnabled = false;
                LoginErrorBorder.Visibility = Visibility.Collapsed;

                // Both values are required: the URL is opened, and the key identifies this sign-in
                // when polling.
                var (loginUrl, stateKey) = await _apiService.StartGoogleAuthAsync();
                if (string.IsNullOrEmpty(loginUrl) || string.IsNullOrEmpty(stateKey))
                {
                    ShowLoginError("خطا در ایجاد نشست احراز هویت با گوگل.");
                    BtnGoogleLogin.IsEnabled = true;
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = loginUrl,
                    UseShellExecute = true
                });

                ShowLoginError("مرورگر برای انتخاب حساب گوگل باز شد. لطفاً فرآیند ورود را تکمیل نمایید...");
                // Set after `ShowLoginError`, which always resets the colour to red, so this
                // progress note appears in blue instead.
                TxtLoginError.Foreground = System.Windows.Media.Brushes.LightSkyBlue; // Informational color

                // 60 polls with a 2000 ms wait before each one gives a window of about two minutes
                // plus the poll calls' own time.
                const int maxAttempts = 60;
                for (int i = 0; i < maxAttempts; i++)
                {
                    await Task.Delay(2000);

                    // Polls that are not `completed` simply continue the loop. Only a completed
                    // result ends the wait early, either as a success or with the server's failure
                    // message.
                    var (completed, success, token, username, message) = await _apiService.PollGoogleAuthAsync(stateKey);
                    if (completed)
                    {
                        // A completed poll with a token saves the session and fetches the profile
                        // exactly as password login does.
                        if (success && !string.IsNullOrEmpty(token))
                        {
                            // Success! Save credentials and navigate to dashboard
                            _settings.Token = token;
                            _settings.Username = username ?? "کاربر گرامی";
                            _settings.RememberMe = true;
                            _storageService.SaveSettings(_settings);

                            var (profileSuccess, profile, _, _) = await _apiService.GetProfileAsync(token);
                            _currentProfile = profile ?? new ProfileResponse();
                            
                            _settings.CachedProfile = _currentProfile;
                            _storageService.SaveSettings(_settings);

                            ApplyProfileToUi(_currentProfile, username ?? "کاربر گرامی");
                            ShowDashboard();
                            return;
                        }
                        else
                        {
                            ShowLoginError(message ?? "فرآیند ورود با گوگل تکمیل نشد.");
                            TxtLoginError.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 153, 170)); // Back to red
                            BtnGoogleLogin.IsEnabled = true;
                            return;
                        }
                    }
                }

                // Reached only when every attempt returned not completed.
                ShowLoginError("زمان احراز هویت با گوگل به پایان رسید.");
                TxtLoginError.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 153, 170));
            }
            catch (Exception ex)
            {
                ShowLoginError("خطا در ورود با گوگل: " + ex.Message);
                TxtLoginError.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 153, 170));
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the loop, so the
                // button is always enabled again.
                BtnGoogleLogin.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows a message in the login error box, always in the red colour; callers that want
        /// another colour change it afterwards.
        /// </summary>
        private void ShowLoginError(string message)
        {
            TxtLoginError.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 153, 170));
            TxtLoginError.Text = message;
            LoginErrorBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Selects the icon and colours of the modal.
        /// </summary>
        public enum ModalType { Warning, Question, Error, Info }

        /// <summary>
        /// Reuses one overlay for every dialog: it sets the texts, the icon styled by type, and the
        /// one- or two-button layout, and stores the callbacks that the button handlers invoke.
        /// Opening a modal replaces any callbacks already stored.
        /// </summary>
        private void ShowModal(string title, string message, string primaryText, Action? onPrimary = null,
                               string? secondaryText = null, Action? onSecondary = null, ModalType type = ModalType.Warning)
        {
            TxtModalTitle.Text = title;
            TxtModalMessage.Text = message;
            TxtModalPrimaryBtn.Text = primaryText;

            // Update styling colors and icon paths based on message type
            switch (type)
            {
                // Only Warning uses yellow. The other three types share the red accent and differ
                // only by their icon geometry.
                case ModalType.Warning:
                    ModalIconBorder.BorderBrush = BrushAccentYellow;
                    ModalIconBorder.Background = BrushAccentYellowGlow;
                    ModalIconShadow.Color = BrushAccentYellow.Color;
                    ModalIconPath.Fill = BrushAccentYellow;
                    ModalIconPath.Data = System.Windows.Media.Geometry.Parse("M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z");
                    break;
                case ModalType.Question:
                    ModalIconBorder.BorderBrush = BrushAccentRed;
                    ModalIconBorder.Background = BrushAccentRedGlow;
                    ModalIconShadow.Color = BrushAccentRed.Color;
                    ModalIconPath.Fill = BrushAccentRed;
                    ModalIconPath.Data = System.Windows.Media.Geometry.Parse("M17 7l-1.41 1.41L18.17 11H8v2h10.17l-2.58 2.58L17 17l5-5zM4 5h8V3H4c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h8v-2H4V5z");
                    break;
                case ModalType.Error:
                    ModalIconBorder.BorderBrush = BrushAccentRed;
                    ModalIconBorder.Background = BrushAccentRedGlow;
                    ModalIconShadow.Color = BrushAccentRed.Color;
                    ModalIconPath.Fill = BrushAccentRed;
                    ModalIconPath.Data = System.Windows.Media.Geometry.Parse("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z");
                    break;
                case ModalType.Info:
                    ModalIconBorder.BorderBrush = BrushAccentRed;
                    ModalIconBorder.Background = BrushAccentRedGlow;
                    ModalIconShadow.Color = BrushAccentRed.Color;
                    ModalIconPath.Fill = BrushAccentRed;
                    ModalIconPath.Data = System.Windows.Media.Geometry.Parse("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z");
                    break;
            }

            // Without a secondary text, the secondary button is hidden and the primary button
            // spans all three grid columns. With one, the primary moves to column 2 and spans one
            // column.
            if (string.IsNullOrEmpty(secondaryText))
            {
                BtnModalSecondary.Visibility = Visibility.Collapsed;
                System.Windows.Controls.Grid.SetColumnSpan(BtnModalPrimary, 3);
                System.Windows.Controls.Grid.SetColumn(BtnModalPrimary, 0);
            }
            else
            {
                BtnModalSecondary.Visibility = Visibility.Visible;
                System.Windows.Controls.Grid.SetColumnSpan(BtnModalPrimary, 1);
                System.Windows.Controls.Grid.SetColumn(BtnModalPrimary, 2);
                TxtModalSecondaryBtn.Text = secondaryText;
            }

            // Stored and not invoked here; `BtnModalPrimary_Click` and `BtnModalSecondary_Click`
            // run them after the overlay closes.
            _modalPrimaryAction = onPrimary;
            _modalSecondaryAction = onSecondary;
            ModalOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Hides the overlay and drops both callbacks, so a stale callback cannot run on a later
        /// click.
        /// </summary>
        private void HideModal()
        {
            ModalOverlay.Visibility = Visibility.Collapsed;
            _modalPrimaryAction = null;
            _modalSecondaryAction = null;
        }

        private void BtnModalPrimary_Click(object sender, RoutedEventArgs e)
        {
            // Captured before `HideModal` clears the field. This also lets the action open a new
            // modal without that modal's callbacks being wiped afterwards.
            var action = _modalPrimaryAction;
            HideModal();
            action?.Invoke();
        }

        private void BtnModalSecondary_Click(object sender, RoutedEventArgs e)
        {
            var action = _modalSecondaryAction;
            HideModal();
            action?.Invoke();
        }

        /// <summary>
        /// Toggles the connection. Disconnected goes to connecting and then connected or back;
        /// connected resets DNS and goes to disconnected. An expired plan blocks only the connect
        /// direction.
        /// </summary>
        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a connect or disconnect is still running.
            if (_isProcessing) return;

            // Block if subscription is expired and we are not currently connected
            if (!_isConnected && IsSubscriptionExpired(_currentProfile?.PlanExpiresAt))
            {
                // An expired plan gets a modal whose primary button opens the renewal site. Errors
                // opening the browser are swallowed, and `_isProcessing` is never set on this
                // path.
                ShowModal(
                    "پایان اعتبار اشتراک",
                    "مهلت اشتراک حساب کاربری شما به پایان رسیده است.\nبرای اتصال و استفاده از دی‌ان‌اس ضدتحریم Welvonor، لطفاً نسبت به تمدید اشتراک در وب‌سایت اقدام فرمایید.",
                    "تمدید در وب‌سایت",
                    () =>
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = "https://dns-portal.example",
                                UseShellExecute = true
                            });
                        }
                        catch { }
                    },
                    "بستن");
                return;
            }

            // Set before the first await and cleared in the `finally`, so the guard is released
            // even if an awaited call throws.
            _isProcessing = true;

            try
            {
                // Direction is chosen from the state the button shows, not from a fresh system
                // query.
                if (!_isConnected)
                {
                    // Start optimistic embedded spinner state IMMEDIATELY! Before any network await
                    SetConnectingUiState();

                    // 1. Parallel network calls with max speed (IP Registration, DNS setter, with 800ms spinner animation clock)
                    var registerIpTask = !string.IsNullOrEmpty(_settings.Token) ? _apiService.RegisterIpAsync(_settings.Token) : Task.FromResult((true, ""));
                    // IP registration and the DNS change start together. Without a token, an
                    // already-completed placeholder result stands in for registration, so the wait
                    // below has the same shape in both cases.
                    var setDnsTask = _dnsService.SetTorlaVanAsync();
                    // Keeps the spinner on screen for at least 800 ms even when both calls return
                    // sooner.
                    var animationDelayTask = Task.Delay(800);

                    // Waits for all three; the registration result itself is never inspected.
                    await Task.WhenAll(registerIpTask, setDnsTask, animationDelayTask);

                    // Already complete after `WhenAll`, so this await only reads the result.
                    var (dnsSuccess, dnsMessage) = await setDnsTask;

                    // The button turns green only when the DNS call reports success; a failed IP
                    // registration does not stop the connect.
                    if (dnsSuccess)
                    {
                        // Update ping indicator after new DNS settings have been applied
                        _ = UpdatePingAsync();

                        // 2. Fetch and cache the plan details securely in the background if token exist
                        if (!string.IsNullOrEmpty(_settings.Token))
                        {
                            // Refreshes the plan in the background after connecting. A null
                            // profile leaves the current one in place, and the UI update is
                            // marshalled to the UI thread.
                            _ = Task.Run(async () =>
                            {
                                var (success, prof, msg, unauth) = await _apiService.GetProfileAsync(_settings.Token);
                                if (prof != null)
                                {
                                    _currentProfile = prof;
                                    _settings.CachedProfile = prof;
                                    _storageService.SaveSettings(_settings);

                                    Dispatcher.Invoke(() =>
                                    {
                                        ApplyProfileToUi(prof, _settings.Username ?? "کاربر");
                                    });
                                }
                            });
                        }

                        // Stops the spinner and applies the green connected look before the chime
                        // starts.
                        SetConnectionUiState(true);

                        // Play beautiful, nice sound.
                        PlayConnectSound();
                    }
                    else
                    {
                        // On failure the error modal shows the service's own message, and the
                        // button returns to the disconnected look.
                        ShowModal("خطا در تنظیم DNS", dnsMessage, "متوجه شدم", type: ModalType.Error);
                        SetConnectionUiState(false);
                    }
                }
                else
                {
                    // DISCONNECT SEQUENCE
                    var (success, message) = await _dnsService.ResetDnsToDhcpAsync();
                    // A failed reset only raises the error modal. The button is switched to
                    // disconnected either way.
                    if (!success)
                    {
                        ShowModal("خطا در بازگردانی DNS", message, "متوجه شدم", type: ModalType.Error);
                    }

                    // Finalize to absolute clean disconnected state and update ping indicator latency back to normal
                    SetConnectionUiState(false);
                    _ = UpdatePingAsync();
                }
            }
            finally
            {
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Spins the refresh icon once and re-measures latency.
        /// </summary>
        private async void BtnRefreshPing_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The icon is found by name inside the clicked control's template, and each cast
                // is checked, so a missing or differently typed part just skips the spin. Any
                // exception is swallowed, so the ping still runs.
                if (sender is System.Windows.Controls.Control ctrl && ctrl.Template != null)
                {
                    if (ctrl.Template.FindName("RefreshPath", ctrl) is System.Windows.Shapes.Path refreshPath)
                    {
                        if (refreshPath.RenderTransform is System.Windows.Media.RotateTransform rt)
                        {
                            var spinAnim = new DoubleAnimation
                            {
                                From = 0,
                                To = 360,
                                Duration = TimeSpan.FromMilliseconds(450)
                            };
                            rt.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, spinAnim);
                        }
                    }
                }
            }
            catch { }

            // Awaited here, unlike the fire-and-forget calls elsewhere.
            await UpdatePingAsync();
        }

        /// <summary>
        /// Asks for confirmation, then resets DNS if needed, clears the session and returns to
        /// login.
        /// </summary>
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            ShowModal(
                "خروج از حساب کاربری",
                "آیا مطمئن هستید که می‌خواهید از حساب خود خارج شوید؟\nدر صورت خروج، اتصال دی‌ان‌اس به طور خودکار خاموش خواهد شد.",
                "خروج از حساب",
                async () =>
                {
                    // Also checks the live system state, so DNS left active by an earlier run is
                    // reset even if the button shows disconnected.
                    if (_isConnected || _dnsService.IsTorlaVanActive())
                    {
                        await _dnsService.ResetDnsToDhcpAsync();
                        _isConnected = false;
                        SetConnectionUiState(false);
                    }

                    // Nulls the in-memory token as well, so later token checks in this window see
                    // no session whatever `ClearSession` does to storage.
                    _storageService.ClearSession();
                    _settings.Token = null;
                    ShowLogin();
                    TxtPassword.Clear();
                },
                "انصراف",
                type: ModalType.Question
            );
        }

        /// <summary>
        /// Gives the connect button its gold connecting look and starts the orbit spinner. Each
        /// part is found by name in the template and skipped if it is absent or of another type.
        /// </summary>
        private void SetConnectingUiState()
        {
            // Smooth, professional embedded animating gold spinner design matching UI
            if (BtnConnect.Template.FindName("AmbientGlow", BtnConnect) is Ellipse ambientGlow) 
            {
                ambientGlow.Fill = new SolidColorBrush(Color.FromArgb(50, 255, 179, 0)); // Gold Glow
                if (ambientGlow.Effect is DropShadowEffect ambientGlowShadow) 
                { 
                    ambientGlowShadow.Color = BrushAccentYellow.Color; 
                    ambientGlowShadow.Opacity = 0.55; 
                    ambientGlowShadow.BlurRadius = 45.0; 
                }
            }
            
            if (BtnConnect.Template.FindName("OrbitSpinner", BtnConnect) is Ellipse orbitSpinner) 
            { 
                orbitSpinner.Visibility = Visibility.Visible; 
                // A fresh transform is created on each call. Its origin is set to the centre (0.5,
                // 0.5) so the spinner orbits in place.
                var rotateTransform = new RotateTransform(0); 
                orbitSpinner.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5); 
                orbitSpinner.RenderTransform = rotateTransform; 
                // One full turn every 1100 ms, repeating until `SetConnectionUiState` clears the
                // animation.
                var rotationAnimation = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromMilliseconds(1100), RepeatBehavior = RepeatBehavior.Forever }; 
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotationAnimation); 
            }
            
            if (BtnConnect.Template.FindName("OuterRim", BtnConnect) is Border outerRim) 
            { 
                outerRim.BorderBrush = new LinearGradientBrush(Color.FromRgb(140, 90, 15), Color.FromRgb(40, 25, 5), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)); 
                outerRim.Background = new SolidColorBrush(Color.FromRgb(14, 10, 6)); 
            }
            
            if (BtnConnect.Template.FindName("InnerDisc", BtnConnect) is Border innerDisc) 
            { 
                innerDisc.BorderBrush = new LinearGradientBrush(Color.FromRgb(180, 120, 20), Color.FromRgb(50, 30, 8), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)); 
                innerDisc.Background = new LinearGradientBrush(Color.FromRgb(36, 24, 10), Color.FromRgb(16, 10, 4), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)); 
            }
            
            if (BtnConnect.Template.FindName("PowerIcon", BtnConnect) is System.Windows.Shapes.Path powerIcon) 
            { 
                powerIcon.Fill = BrushAccentYellow; 
                powerIcon.Data = System.Windows.Media.Geometry.Parse("M13 3h-2v10h2V3zm4.83 2.17l-1.42 1.42C17.99 7.86 19 9.81 19 12c0 3.87-3.13 7-7 7s-7-3.13-7-7c0-2.19 1.01-4.14 2.58-5.42L6.17 5.17C4.23 6.82 3 9.26 3 12c0 4.97 4.03 9 9 9s9-4.03 9-9c0-2.74-1.23-5.18-3.17-6.83z"); 
            }
            
            if (BtnConnect.Template.FindName("IconGlow", BtnConnect) is DropShadowEffect iconGlow) 
            { 
                iconGlow.Color = BrushAccentYellow.Color; 
                iconGlow.Opacity = 0.7; 
            }
            
            if (BtnConnect.Template.FindName("TxtBtnState", BtnConnect) is System.Windows.Controls.TextBlock txtBtnState) 
            { 
                txtBtnState.Text = "در حال اتصال ...‏"; 
                txtBtnState.Foreground = BrushAccentYellow; 
            }
        }

        /// <summary>
        /// Single place that draws the button's idle states: connected (green), disconnected with
        /// an expired plan (grey with a lock icon), and disconnected (red). It also stops the
        /// spinner and updates the taskbar overlay.
        /// </summary>
        private void SetConnectionUiState(bool connected)
        {
            // Written first, so the flag reflects the new state even when the template parts below
            // cannot be found.
            _isConnected = connected;
            
            // Update taskbar / dock overlay live
            try 
            { 
                // The taskbar info is created on first use. When called on the UI thread, `Invoke`
                // runs the delegate synchronously, and any exception is ignored.
                Dispatcher.Invoke(() => 
                {
                    if (TaskbarItemInfo == null) TaskbarItemInfo = new TaskbarItemInfo();
                    TaskbarItemInfo.Overlay = connected ? ConnectedOverlayIcon : null;
                    TaskbarItemInfo.Description = connected ? "TorlaVan - متصل" : "TorlaVan Client";
                }); 
            } 
            catch { }

            // All visual changes depend on `AmbientGlow` being found. If the template has not been
            // applied, only the flag and the taskbar change.
            if (BtnConnect.Template.FindName("AmbientGlow", BtnConnect) is Ellipse ambientGlow) 
            {
                if (BtnConnect.Template.FindName("OrbitSpinner", BtnConnect) is Ellipse orbitSpinner) 
                { 
                    orbitSpinner.Visibility = Visibility.Collapsed; 
                    // Passing null to `BeginAnimation` removes the running rotation started by
                    // `SetConnectingUiState`.
                    if (orbitSpinner.RenderTransform is RotateTransform rt) rt.BeginAnimation(RotateTransform.AngleProperty, null); 
                }
                
                // Connected takes priority over the expiry check, so an active connection stays
                // green even after the plan expires.
                if (connected) 
                {
                    ambientGlow.Fill = new SolidColorBrush(Color.FromArgb(60, 0, 230, 118));
                    if (ambientGlow.Effect is DropShadowEffect ambientGlowShadow) 
                    { 
                        ambientGlowShadow.Color = BrushAccentGreen.Color; 
                        ambientGlowShadow.Opacity = 0.55; 
                        ambientGlowShadow.BlurRadius = 50.0; 
                    }
                    
                    if (BtnConnect.Template.FindName("OuterRim", BtnConnect) is Border outerRim) 
                    { 
                        outerRim.BorderBrush = new LinearGradientBrush(Color.FromRgb(0, 200, 100), Color.FromRgb(0, 60, 30), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)); 
                        outerRim.Background = new SolidColorBrush(Color.FromRgb(4, 18, 10)); 
                    }
                    
                    if (BtnConnect.Template.FindName("InnerDisc", BtnConnect) is Border innerDisc) 
                    { 
                        innerDisc.BorderBrush = new LinearGradientBrush(BrushAccentGreen.Color, Color.FromRgb(0, 80, 40), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)); 
                        innerDisc.Background = new LinearGradientBrush(Color.FromRgb(10, 46, 24), Color.FromRgb(4, 20, 10), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)); 
                    }
                    
                    if (BtnConnect.Template.FindName("PowerIcon", BtnConnect) is System.Windows.Shapes.Path powerIcon) 
                    { 
                        powerIcon.Fill = System.Windows.Media.Brushes.White; 
                        powerIcon.Data = System.Windows.Media.Geometry.Parse("M13 3h-2v10h2V3zm4.83 2.17l-1.42 1.42C17.99 7.86 19 9.81 19 12c0 3.87-3.13 7-7 7s-7-3.13-7-7c0-2.19 1.01-4.14 2.58-5.42L6.17 5.17C4.23 6.82 3 9.26 3 12c0 4.97 4.03 9 9 9s9-4.03 9-9c0-2.74-1.23-5.18-3.17-6.83z"); 
                    }
                    
                    if (BtnConnect.Template.FindName("IconGlow", BtnConnect) is DropShadowEffect iconGlow) 
                    { 
                        iconGlow.Color = BrushAccentGreen.Color; 
                        iconGlow.Opacity = 0.8; 
                    }
                    
                    if (BtnConnect.Template.FindName("TxtBtnState", BtnConnect) is System.Windows.Controls.TextBlock txtBtnState) 
                    { 
                        // The button's label comes from the remote config when present, otherwise
                        // from a built-in text.
                        txtBtnState.Text = _remoteConfig?.UiConfig?.DisconnectBtnText ?? "قطع اتصال"; 
                        txtBtnState.Foreground = System.Windows.Media.Brushes.White; 
                    }
                }
                else if (IsSubscriptionExpired(_currentProfile?.PlanExpiresAt))
                {
                    // Disabled / expired style: charcoal/silver neutral states
                    if (BtnConnect.Template.FindName("AmbientGlow", BtnConnect) is Ellipse ambientDisabled) 
                    {
                        // Expired look: no glow, dark grey rim and disc, a lock icon in the
                        // secondary text colour, and a fixed expired label.
                        ambientDisabled.Fill = System.Windows.Media.Brushes.Transparent;
                        if (ambientDisabled.Effect is DropShadowEffect ambDisabledShadow) ambDisabledShadow.Opacity = 0.0;
                    }
                    
                    if (BtnConnect.Template.FindName("OuterRim", BtnConnect) is Border outerDisabled) 
                    { 
                        outerDisabled.BorderBrush = new SolidColorBrush(Color.FromRgb(36, 36, 50)); 
                        outerDisabled.Background = new SolidColorBrush(Color.FromRgb(10, 10, 16)); 
                    }
                    
                    if (BtnConnect.Template.FindName("InnerDisc", BtnConnect) is Border innerDisabled) 
                    { 
                        innerDisabled.BorderBrush = new SolidColorBrush(Color.FromRgb(48, 48, 64)); 
                        innerDisabled.Background = new LinearGradientBrush(Color.FromRgb(18, 18, 26), Color.FromRgb(10, 10, 14), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)); 
                    }
                    
                    if (BtnConnect.Template.FindName("PowerIcon", BtnConnect) is System.Windows.Shapes.Path powerDisabled) 
                    { 
                        powerDisabled.Fill = BrushTextSecondary; 
                        powerDisabled.Data = System.Windows.Media.Geometry.Parse("M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z"); 
                    }
                    
                    if (BtnConnect.Template.FindName("IconGlow", BtnConnect) is DropShadowEffect iconDisabled) iconDisabled.Opacity = 0.0;
                    
                    if (BtnConnect.Template.FindName("TxtBtnState", BtnConnect) is System.Windows.Controls.TextBlock txtDisabled) 
                    { 
                        txtDisabled.Text = "اشتراک منقضی"; 
                        txtDisabled.Foreground = BrushTextSecondary; 
                    }
                }
                else 
                {
                    // Normal disconnected look with red accents. The label comes from the config's
                    // connect text or a built-in fallback.
                    ambientGlow.Fill = new SolidColorBrush(Color.FromArgb(45, 255, 59, 92));
                    if (ambientGlow.Effect is DropShadowEffect ambientGlowShadow) 
                    { 
                        ambientGlowShadow.Color = BrushAccentRed.Color; 
                        ambientGlowShadow.Opacity = 0.45; 
                        ambientGlowShadow.BlurRadius = 45.0; 
                    }
                    
                    if (BtnConnect.Template.FindName("OuterRim", BtnConnect) is Border outerRim) 
                    { 
                        outerRim.BorderBrush = new LinearGradientBrush(Color.FromRgb(110, 26, 44), Color.FromRgb(30, 8, 14), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1)); 
                        outerRim.Background = new SolidColorBrush(Color.FromRgb(12, 4, 8)); 
                    }
                    
                    if (BtnConnect.Template.FindName("InnerDisc", BtnConnect) is Border innerDisc) 
                    { 
                        innerDisc.BorderBrush = new LinearGradientBrush(Color.FromRgb(140, 30, 52), Color.FromRgb(40, 8, 16), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)); 
                        innerDisc.Background = new LinearGradientBrush(Color.FromRgb(36, 11, 19), Color.FromRgb(16, 4, 8), new System.Windows.Point(0, 0), new System.Windows.Point(0, 1)); 
                    }
                    
                    if (BtnConnect.Template.FindName("PowerIcon", BtnConnect) is System.Windows.Shapes.Path powerIcon) 
                    { 
                        powerIcon.Fill = System.Windows.Media.Brushes.White; 
                        powerIcon.Data = System.Windows.Media.Geometry.Parse("M13 3h-2v10h2V3zm4.83 2.17l-1.42 1.42C17.99 7.86 19 9.81 19 12c0 3.87-3.13 7-7 7s-7-3.13-7-7c0-2.19 1.01-4.14 2.58-5.42L6.17 5.17C4.23 6.82 3 9.26 3 12c0 4.97 4.03 9 9 9s9-4.03 9-9c0-2.74-1.23-5.18-3.17-6.83z"); 
                    }
                    
                    if (BtnConnect.Template.FindName("IconGlow", BtnConnect) is DropShadowEffect iconGlow) 
                    { 
                        iconGlow.Color = BrushAccentRed.Color; 
                        iconGlow.Opacity = 0.6; 
                    }
                    
                    if (BtnConnect.Template.FindName("TxtBtnState", BtnConnect) is System.Windows.Controls.TextBlock txtBtnState) 
                    { 
                        txtBtnState.Text = _remoteConfig?.UiConfig?.ConnectBtnText ?? "اتصال"; 
                        txtBtnState.Foreground = System.Windows.Media.Brushes.White; 
                    }
                }
            }
        }

        /// <summary>
        /// Plays the chime on a thread-pool thread so the blocking `PlaySync` does not freeze the
        /// UI.
        /// </summary>
        private static void PlayConnectSound()
        {
            Task.Run(() =>
            {
                try
                {
                    // Lazy creation is not locked. Two near-simultaneous plays could each generate
                    // the bytes, and the result is the same either way.
                    if (_cachedConnectSound == null)
                    {
                        // Generate the classic dual-tone soft modern chime sound
                        _cachedConnectSound = GenerateMinimalChime();
                    }
                    
                    using (var ms = new MemoryStream(_cachedConnectSound))
                    using (var player = new System.Media.SoundPlayer(ms))
                    {
                        // A new stream and player wrap the cached bytes on each play and are
                        // disposed when playback ends.
                        player.PlaySync();
                    }
                }
                catch
                {
                    // Fallback sound if any exception
                    try
                    {
                        // Any failure building or playing the chime falls back to the system
                        // asterisk sound, whose own failure is ignored.
                        System.Media.SystemSounds.Asterisk.Play();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Synthesizes a two-note chime as an in-memory 16-bit mono PCM WAV at 44100 Hz: a short
        /// soft note, then a longer decaying note with a quiet overtone.
        /// </summary>
        private static byte[] GenerateMinimalChime()
        {
            int sampleRate = 44100;
            double f1 = 587.33; // D5
            double f2 = 880.00; // A5
            
            // 44100 × 0.08 = 3528 samples for the first note and 44100 × 0.20 = 8820 for the
            // second, 12348 samples in total.
            int n1 = (int)(sampleRate * 0.08); // 80ms
            int n2 = (int)(sampleRate * 0.20); // 200ms
            int totalSamples = n1 + n2;
            
            short[] samples = new short[totalSamples];
            // Peak amplitudes stay well inside the 16-bit range: 7500 × 0.7 = 5250 for the first
            // note, and at most 7500 × 1.12 = 8400 for the second.
            double vol = 7500.0; // Professional, elegant amplitude

            // First note (subtle pre-chime)
            for (int i = 0; i < n1; i++)
            {
                double t = (double)i / sampleRate;
                // A half-sine envelope rises from 0 to 1 at the middle and back to 0, so the note
                // starts and ends without a click.
                double envelope = Math.Sin(Math.PI * i / n1);
                double val = Math.Sin(2 * Math.PI * f1 * t);
                samples[i] = (short)(val * envelope * (vol * 0.7));
            }

            // Second note (main clean pluck with a soft harmony overtone)
            for (int i = 0; i < n2; i++)
            {
                double t = (double)i / sampleRate;
                
                // Professional envelope: fast attack with a smooth exponential decay
                double decay = Math.Exp(-5.5 * i / n2);
                // A quarter-sine ramp reaches 1 at i = n2 / 12 = 735 samples (about 17 ms) and
                // stays there. Combined with exp(-5.5·i/n2), the note ends near 0.4% of its peak.
                double attackProtector = Math.Sin(Math.Min(1.0, (12.0 * i / n2)) * Math.PI / 2.0);
                double envelope = decay * attackProtector;

                // Pure fundamental + soft octave harmony (1st overtone)
                double val = Math.Sin(2 * Math.PI * f2 * t) + 0.12 * Math.Sin(2 * Math.PI * (f2 * 2) * t);
                // Written after the first note's samples, so the two notes play back to back.
                samples[n1 + i] = (short)(val * envelope * vol);
            }

            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);
            
            // Standard WAV file header for PCM 16-Bit Mono
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF chunk size is the 36 header bytes after this field plus the data: 36 +
            // 12348 × 2 = 24732.
            writer.Write(36 + totalSamples * 2);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            // The fmt chunk is 16 bytes: format 1 (PCM), 1 channel, the sample rate, the byte
            // rate, the block align and the bits per sample.
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(sampleRate);
            // Byte rate for mono 16-bit is sampleRate × 2 = 88200 bytes per second, and the block
            // align is 2 bytes per sample frame.
            writer.Write(sampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(totalSamples * 2);
            
            // `BinaryWriter` writes each short little-endian, which is the byte order WAV PCM data
            // uses.
            for (int i = 0; i < totalSamples; i++) writer.Write(samples[i]);
            
            return ms.ToArray();
        }

        /// <summary>
        /// Every close request is cancelled and turned into the exit prompt, unless the prompt has
        /// already been confirmed.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_isExitingConfirmed)
            {
                base.OnClosing(e);
                return;
            }

            // Cancelling keeps the window open while the modal asks. The confirmed path later
            // calls `Shutdown`, which passes through here with the flag set.
            e.Cancel = true;
            PromptExit();
        }

        /// <summary>
        /// Set only by the confirm actions in `PromptExit`, just before `Shutdown`.
        /// </summary>
        private bool _isExitingConfirmed = false;

        /// <summary>
        /// Lets the custom title bar drag the window, which only works while the left button is
        /// held down.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            PromptExit();
        }

        /// <summary>
        /// Shows one of two exit modals: a warning that resets DNS first when it is active, or a
        /// plain question otherwise.
        /// </summary>
        private void PromptExit()
        {
            // Once exit is confirmed, further close requests show no second modal.
            if (_isExitingConfirmed) return;

            // Checks the live system state too, so DNS set outside this session is still reset on
            // exit.
            if (_isConnected || _dnsService.IsTorlaVanActive())
            {
                ShowModal(
                    "تایید خروج از برنامه",
                    "اتصال دی‌ان‌اس در سیستم شما فعال است.\nبا خروج، اتصال قطع شده و تنظیمات شبکه ویندوز به صورت خودکار به حالت اولیه بازمی‌گردد.\n\nآیا برای بستن برنامه اطمینان دارید؟",
                    "خروج و قطع اتصال",
                    async () =>
                    {
                        // The flag is set before the await, so a close request that arrives during
                        // the reset passes straight through `OnClosing`. A failed reset does not
                        // stop the shutdown.
                        _isExitingConfirmed = true;
                        try { await _dnsService.ResetDnsToDhcpAsync(); } catch { }
                        System.Windows.Application.Current.Shutdown();
                    },
                    "انصراف",
                    type: ModalType.Warning
                );
            }
            else
            {
                ShowModal(
                    "خروج از برنامه",
                    "آیا برای بستن و خروج از برنامه اطمینان دارید؟",
                    "خروج از برنامه",
                    () =>
                    {
                        // With no DNS active, nothing needs resetting before shutdown.
                        _isExitingConfirmed = true;
                        System.Windows.Application.Current.Shutdown();
                    },
                    "انصراف",
                    type: ModalType.Question
                );
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            OpenBrowserUrl("https://dns-portal.example");
        }

        /// <summary>
        /// Each link button uses the URL from the remote config when present, otherwise a built-in
        /// one.
        /// </summary>
        private void BtnOpenWebsite_Click(object sender, RoutedEventArgs e)
        {
            OpenBrowserUrl(_remoteConfig?.UiConfig?.WebsiteUrl ?? "https://dns-portal.example");
        }

        private void BtnOpenTelegram_Click(object sender, RoutedEventArgs e)
        {
            OpenBrowserUrl(_remoteConfig?.UiConfig?.TelegramChannelUrl ?? "https://t.me/dnsportal_channel");
        }

        private void BtnOpenBot_Click(object sender, RoutedEventArgs e)
        {
            OpenBrowserUrl(_remoteConfig?.UiConfig?.TelegramBotUrl ?? "https://t.me/DnsPortalBot");
        }

        /// <summary>
        /// The about dialog's title, body and button text each fall back independently to built-in
        /// values.
        /// </summary>
        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            string title = _remoteConfig?.UiConfig?.AboutTitle ?? "درباره رایزر دی‌ان‌اس";
            string message = _remoteConfig?.UiConfig?.AboutMessage ?? 
                "رایزر دی‌ان‌اس | TorlaVan Client\n\n• سرویس هوشمند کاهش پینگ و رفع تحریم بازی‌ها\n• بهینه‌سازی اختصاصی استیم، اپیک‌گیمز، بتل‌نت، هوش مصنوعی و دیسکورد\n• پایداری حداکثری و ترافیک Clean Direct\n\nوب‌سایت: dns-portal.example\nکانال تلگرام: @dnsportal_channel";
            string btnText = _remoteConfig?.UiConfig?.AboutButtonText ?? "متوجه شدم";

            ShowModal(title, message, btnText, type: ModalType.Info);
        }

        /// <summary>
        /// Opens a URL through the shell's default handler. Any failure is swallowed, so a bad URL
        /// does nothing visible.
        /// </summary>
        private static void OpenBrowserUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        /// <summary>
        /// Draws the 32×32 taskbar overlay: a dark disc, a green disc and a white check mark. It
        /// returns null if rendering fails.
        /// </summary>
        private static ImageSource? CreateConnectedOverlayIcon()
        {
            try
            {
                var drawingVisual = new DrawingVisual();
                using (DrawingContext dc = drawingVisual.RenderOpen())
                {
                    var circleBg = new SolidColorBrush(Color.FromArgb(255, 10, 14, 22));
                    var greenAccent = new SolidColorBrush(Color.FromRgb(0, 230, 118));
                    var checkPen = new Pen(System.Windows.Media.Brushes.White, 3.2)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round
                    };

                    // Both discs are centred at (16, 16). The dark one, radius 15.5, nearly fills
                    // the 32-pixel square, and the green one, radius 13, leaves a dark ring of 2.5
                    // around it.
                    dc.DrawEllipse(circleBg, null, new System.Windows.Point(16, 16), 15.5, 15.5);
                    dc.DrawEllipse(greenAccent, null, new System.Windows.Point(16, 16), 13, 13);

                    var checkGeometry = new PathGeometry();
                    // Open, unfilled figure, so only the pen stroke with round caps and joins is
                    // drawn as the check.
                    var checkFigure = new PathFigure { StartPoint = new System.Windows.Point(10.5, 16.5), IsFilled = false };
                    checkFigure.Segments.Add(new LineSegment(new System.Windows.Point(14.5, 20.5), true));
                    checkFigure.Segments.Add(new LineSegment(new System.Windows.Point(22.5, 11.5), true));
                    checkGeometry.Figures.Add(checkFigure);
                    dc.DrawGeometry(null, checkPen, checkGeometry);
                }

                // 32×32 pixels at 96 DPI, so one drawing unit maps to one pixel.
                var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(drawingVisual);
                // Frozen so the static bitmap can be used by any window and thread without further
                // changes.
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }
    }
}
