/*
 * Loads the saved connector settings, builds the WPF window from a markup string, wires every
 * named control and the tray menu to their handlers, and starts the timers that keep the connector
 * polling. The constructor reads connector.json from a DorbeRio folder under LocalApplicationData
 * and creates the HTTP clients and the bridge. Start must then run once, because it installs the
 * dispatcher synchronization context before its first await. Closing the window only hides it
 * until ExitApplication sets stopping, so the process stays alive in the tray. The static helpers
 * at the end read loosely typed values out of deserialized JSON dictionaries, turning missing or
 * malformed entries into "", 0, false or an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace DorbeRio.TacticoolConnector
{
    internal sealed partial class ConnectorController
    {
        /// <summary>
        /// Current-user Run key; the autostart checkbox shows whether its "DorbeRio" value exists,
        /// and toggling the box writes or deletes that value.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private readonly Application application;
        private readonly string dataDirectory;
        private readonly ConnectorConfiguration configuration;
        private readonly HttpClient http;
        private readonly HttpClient updateHttp;
        /// <summary>
        /// One serializer for everything here: it reads and writes connector.json and builds
        /// request bodies, accepting up to 16 MiB of JSON text nested at most 100 levels deep.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 100 };
        private readonly AuthBridge bridge;
        /// <summary>
        /// Unix milliseconds taken once in the constructor.
        /// </summary>
        private readonly long sessionStartedAt;
        private Window window;
        private WinForms.NotifyIcon trayIcon;
        private WinForms.ToolStripMenuItem updateMenu;
        /// <summary>
        /// Plain system families until PrepareEmbeddedFonts loads the embedded ones, so Label works
        /// from the start.
        /// </summary>
        private FontFamily bodyFont = SystemFonts.MessageFontFamily, displayFont = SystemFonts.MessageFontFamily;
        /// <summary>
        /// Only pairTimer and streamTimer are created in this file; StopPollingTimers skips any of
        /// the other four that is still null.
        /// </summary>
        private DispatcherTimer pairTimer, registryTimer, readinessTimer, dashboardTimer, updateTimer, streamTimer;
        private WebView2 videoWebView;
        private Image giveawayImage;
        private FrameworkElement giveawayImageFallback;
        private RegistrySnapshot previousSnapshot;
        /// <summary>
        /// pairAuthorizeUrl is what OpenPairButton opens; while it is empty, OpenUrl ignores it
        /// because IsUrl rejects "".
        /// </summary>
        private string pairId = "", pairPollToken = "", pairAuthorizeUrl = "";
        /// <summary>
        /// stopping is the only thing that lets the Closing handler close the window instead of
        /// hiding it.
        /// </summary>
        private bool pairingBusy, syncBusy, syncInProgress, updateBusy, videoViewReady, videoViewLoading, isBackgroundSyncing, stopping;
        private string pendingHash = "";
        private int pendingStableReads;
        private string currentView = "";
        private string selectedPlayerId = "";
        private string competitionBaselineWeekKey = "";
        private bool competitionBaselineEnabled, competitionBaselineNeeded;
        private long competitionBaselineStartAtMs, competitionBaselineEndAtMs, nextCompetitionBaselineAttemptAtMs, nextCompetitionScheduleRefreshAtMs, serverClockOffsetMs;
        private long nextProfileStatsRefreshAtMs;
        private IList<object> publicPlayerRows = new List<object>();
        private string currentGiveawayUrl = "";
        private UpdateRelease pendingUpdate;
        private string updatePackagePath = "";
        private bool backgroundWaitingForOfficialNetwork, queuedBackgroundHasCompetitionPosition;
        private Dictionary<string, object> queuedBackgroundPayload;
        private string queuedBackgroundRegistryStamp = "";
        private double queuedBackgroundXp7Total, queuedBackgroundSuccesses7Total, queuedBackgroundSurvival7BestSeconds, queuedBackgroundCompetitionRankedKills;
        private ConnectorState State;

        /// <summary>
        /// Only prepares state and never shows anything; the window and tray icon are built in
        /// Start.
        /// </summary>
        public ConnectorController(Application application)
        {
            this.application = application;
            // CreateDirectory does nothing when the folder already exists; the folder holds
            // connector.json, connector.log and dashboard-cache.json.
            dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorbeRio");
            Directory.CreateDirectory(dataDirectory);
            // A missing or unreadable file gives a fresh, unpaired configuration.
            try
            {
                configuration = json.Deserialize<ConnectorConfiguration>(File.ReadAllText(Path.Combine(dataDirectory, "connector.json")));
            }
            catch
            {
            }
            configuration = configuration ?? new ConnectorConfiguration();
            // Two separate clients: regular calls time out after 30 s, while updateHttp allows 10
            // minutes.
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            updateHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // PlainToken is passed as a method, not as a string, so the bridge reads whichever
            // token is stored at the time it makes a call.
            bridge = new AuthBridge(http, BridgeUrl, PlainToken, Path.Combine(dataDirectory, "dashboard-cache.json"));
            sessionStartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Created here rather than in Start, so ExitApplication can always stop it. Once
            // started, it polls pairing every 3 s.
            pairTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            pairTimer.Tick += async (s, e) => await PollPairingAsync();
        }

        /// <summary>
        /// Builds the window and the tray icon, joins every named control, then runs the first
        /// Registry synchronization when paired and starts the polling timers.
        /// </summary>
        public async void Start(bool startInBackground)
        {
            // Program.Main calls this before Application.Run, so the awaits below are given the
            // dispatcher to come back to.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(application.Dispatcher));
            // Used for both the tray icon image and the autostart command line.
            string executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The whole window comes from the markup string; named controls are then reached
            // through Find.
            window = (Window)XamlReader.Parse(WindowMarkup());
            // Hides the window and cancels the close, so the app lives on in the tray until
            // ExitApplication sets stopping.
            window.Closing += (s, e) =>
            {
                if (stopping) return;
                e.Cancel = true;
                window.Hide();
            };
            // Fonts are loaded before Loaded fires, so ApplyHomepageFonts has them when the window
            // first appears.
            PrepareEmbeddedFonts();
            window.Loaded += (s, e) => ApplyHomepageFonts(window);
            PrepareGiveawayArtwork();
            Find<Image>("BrandLogo").Source = LoadEmbeddedImage("DorbeRio.Images.Logo.png");
            Find<Image>("PairingArt").Source = LoadEmbeddedImage("DorbeRio.Images.PairingArt.png");

            Find<Border>("TitleDrag").MouseLeftButtonDown += (s, e) => window.DragMove();
            // Minimize and Close both hide the window to the tray; neither one ends the process.
            Find<Button>("MinimizeButton").Click += (s, e) => window.Hide();
            Find<Button>("CloseButton").Click += (s, e) => window.Hide();
            Find<Button>("MaximizeButton").Click += (s, e) => window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            Find<Button>("PairButton").Click += async (s, e) => await CapturePairingAsync(true);
            Find<Button>("OpenPairButton").Click += (s, e) => OpenUrl(pairAuthorizeUrl);
            Find<Button>("LoginButton").Click += async (s, e) => await CompleteEmailConnectAsync();
            Find<Button>("OverviewNavButton").Click += (s, e) => ShowView("Dashboard");
            Find<Button>("GiveawayNavButton").Click += (s, e) => ShowView("Giveaway");
            Find<Button>("PlayersNavButton").Click += (s, e) => ShowView("Players");
            // One handler serves two buttons. It switches the view before awaiting, so the view
            // appears at once while the web view activates.
            RoutedEventHandler showVideos = async (s, e) => { ShowView("Videos"); await ActivateVideoViewAsync(); };
            Find<Button>("VideosNavButton").Click += showVideos;
            Find<Button>("OverviewVideoButton").Click += showVideos;
            Find<Button>("OpenVideosFallbackButton").Click += (s, e) => OpenUrl("https://dorberio.com/videos.html");
            Find<Button>("GiveawayOpenButton").Click += (s, e) => OpenUrl(currentGiveawayUrl);
            Find<TextBox>("PlayerSearchBox").TextChanged += (s, e) => RenderPlayerDirectory();
            CheckBox autostart = Find<CheckBox>("AutostartCheck");
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKeyPath, false))
            {
                // The box is set before its Checked and Unchecked handlers are attached, so
                // reflecting the current registry state does not write it back.
                autostart.IsChecked = run != null && run.GetValue("DorbeRio") != null;
            }
            RoutedEventHandler setAutostart = (s, e) =>
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    // The path is quoted so the command still works when the path contains spaces,
                    // and --background is appended. Passing false to DeleteValue means an absent
                    // value does not throw.
                    if (autostart.IsChecked == true) run.SetValue("DorbeRio", "\"" + executablePath + "\" --background");
                    else run.DeleteValue("DorbeRio", false);
                }
            };
            autostart.Checked += setAutostart;
            autostart.Unchecked += setAutostart;
            Find<Button>("DisconnectButton").Click += async (s, e) => await DisconnectPairedDeviceAsync();
            Find<Button>("ExitButton").Click += (s, e) => ExitApplication();
            Find<Button>("UpdateButton").Click += (s, e) => InstallUpdate();

            videoWebView = Find<WebView2>("VideoWebView");
            videoWebView.NavigationStarting += VideoWebView_NavigationStarting;
            videoWebView.NavigationCompleted += VideoWebView_NavigationCompleted;
            // CoreWebView2 exists only after initialization succeeds, so these handlers are
            // attached there; on failure they are never attached.
            videoWebView.CoreWebView2InitializationCompleted += (s, e) =>
            {
                if (!e.IsSuccess) return;
                videoWebView.CoreWebView2.NewWindowRequested += VideoWebView_NewWindowRequested;
                videoWebView.CoreWebView2.WebResourceRequested += VideoWebView_WebResourceRequested;
            };

            // The tray icon is taken from the executable's own associated icon.
            trayIcon = new WinForms.NotifyIcon
            {
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath),
                Text = "DorbeRio App",
                ContextMenuStrip = new WinForms.ContextMenuStrip(),
                Visible = true
            };
            trayIcon.DoubleClick += (s, e) => OpenWindow();
            // Starts hidden. It sits above the Exit item, and both it and the button call
            // InstallUpdate.
            updateMenu = new WinForms.ToolStripMenuItem("Install update", null, (s, e) => InstallUpdate()) { Visible = false };
            trayIcon.ContextMenuStrip.Items.Add("Open DorbeRio", null, (s, e) => OpenWindow());
            trayIcon.ContextMenuStrip.Items.Add("Sync now", null, async (s, e) => await ForceSync());
            trayIcon.ContextMenuStrip.Items.Add(updateMenu);
            trayIcon.ContextMenuStrip.Items.Add("Exit DorbeRio", null, (s, e) => ExitApplication());

            // A stored token that cannot be unprotected counts as none, so the pairing screen
            // shows.
            if (HasToken()) ShowDashboardShell();
            else ShowPairing();
            // With startInBackground set, the window stays hidden and the tray icon is the only
            // visible UI.
            if (!startInBackground) window.Show();

            streamTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            streamTimer.Tick += async (s, e) => await LivePoll();
            streamTimer.Start();
            _ = LivePoll();

            // The Registry read and the first sync only run when paired. StartPollingTimers runs
            // either way, after the sync finishes.
            if (HasToken())
            {
                InitialRegistryRead();
                await InitialSync();
            }
            StartPollingTimers();
        }

        private void OpenWindow()
        {
            window.Show();
            // Restores a minimized window before activating it so it actually comes to the front.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }

        /// <summary>
        /// Shows one of the four views and styles its navigation button as the markup styles
        /// OverviewNavButton. The Dashboard view is the one named OverviewView.
        /// </summary>
        private void ShowView(string view)
        {
            currentView = view;
            // Each row holds the view key, the view element and its navigation button; exactly one
            // row matches, and the other three are collapsed.
            foreach (string[] entry in new[]
            {
                new[] { "Dashboard", "OverviewView", "OverviewNavButton" }, new[] { "Videos", "VideoView", "VideosNavButton" },
                new[] { "Giveaway", "GiveawayView", "GiveawayNavButton" }, new[] { "Players", "PlayersView", "PlayersNavButton" }
            })
            {
                bool shown = entry[0] == view;
                Find<FrameworkElement>(entry[1]).Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
                Find<Button>(entry[2]).Background = shown ? Brush("#FF1B2630") : Brushes.Transparent;
                Find<Button>(entry[2]).Foreground = Brush(shown ? "#FF60E4D2" : "#FFF7FAFB");
            }
        }

        private void ShowPairing()
        {
            // Resets every pairing control to its starting text and enabled state, so a failed or
            // cancelled attempt can be retried.
            State = ConnectorState.LoggedOut;
            Find<Grid>("PairingView").Visibility = Visibility.Visible;
            Find<Grid>("DashboardView").Visibility = Visibility.Collapsed;
            Find<Button>("PairButton").IsEnabled = true;
            Find<Button>("PairButton").Content = "LOGIN SECURELY IN BROWSER";
            Find<Button>("OpenPairButton").Visibility = Visibility.Collapsed;
            Find<TextBlock>("PairCodeText").Text = "READY";
            Find<TextBlock>("PairStatusText").Text = "";
            Find<Button>("LoginButton").IsEnabled = true;
            Find<Button>("LoginButton").Content = "SIGN IN & CONNECT";
        }

        private void ShowDashboardShell()
        {
            State = ConnectorState.LoggedInConnected;
            Find<Grid>("PairingView").Visibility = Visibility.Collapsed;
            Find<Grid>("DashboardView").Visibility = Visibility.Visible;
            // An empty profile name leaves the name text as it was.
            if (configuration.ProfileName.Length > 0) Find<TextBlock>("UserNameText").Text = configuration.ProfileName.ToUpperInvariant();
            ShowView("Dashboard");
        }

        private void StopPollingTimers()
        {
            // The array may contain nulls for timers not yet created.
            foreach (DispatcherTimer timer in new[] { registryTimer, readinessTimer, dashboardTimer, updateTimer })
            {
                if (timer != null) timer.Stop();
            }
        }

        private void ExitApplication()
        {
            // Set first so that the Closing raised during shutdown is allowed through.
            stopping = true;
            StopPollingTimers();
            pairTimer.Stop();
            streamTimer.Stop();
            // The icon is hidden before it is disposed so it does not stay in the notification
            // area.
            trayIcon.Visible = false;
            trayIcon.Dispose();
            application.Shutdown();
        }

        private void InstallUpdate()
        {
            // Launches the downloaded package and then exits, so the package can replace the
            // running app.
            Process.Start(updatePackagePath);
            ExitApplication();
        }

        private void SaveConfiguration()
        {
            // Rewrites the whole file with the current configuration each time.
            File.WriteAllText(Path.Combine(dataDirectory, "connector.json"), json.Serialize(configuration));
        }

        private void Log(string message)
        {
            try
            {
                // Each line is a round-trip "O" timestamp, two spaces and the message.
                File.AppendAllText(Path.Combine(dataDirectory, "connector.log"), DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine);
            }
            catch (IOException)
            {
                // Logging never stops the caller.
            }
        }

        private void ShowTrayMessage(string title, string text)
        {
            // The balloon is requested for 5000 ms with the info icon.
            trayIcon.ShowBalloonTip(5000, title, text, WinForms.ToolTipIcon.Info);
        }

        /// <summary>
        /// Shows title in the connection pill and detail as the sync status, with state as its
        /// mode.
        /// </summary>
        private void RenderStatus(string state, string title, string detail)
        {
            // The mode becomes a lower-case class name, so a state of "Error" gives "is-error".
            SetConnection(title.ToUpperInvariant(), "is-" + state.ToLowerInvariant());
            SetSyncStatus(detail, state);
        }

        /// <summary>
        /// Shows a live-status reply in the stream pill; LivePoll and the bridge's
        /// /auth/stream/status both come here.
        /// </summary>
        private void RenderStreamStatus(Dictionary<string, object> status)
        {
            // A transport failure shows the unavailable pill, not "offline".
            if (status.ContainsKey(AuthBridge.TransportErrorKey))
            {
                ShowStreamStatusUnavailable();
                return;
            }
            // Bool only accepts a boxed true, so a missing key or the string "true" counts as
            // offline.
            bool live = Bool(status, "live");
            Border pill = Find<Border>("StreamStatusPill");
            TextBlock text = Find<TextBlock>("StreamStatusText");
            text.Text = live ? "STREAM LIVE" : "STREAM OFFLINE";
            text.Foreground = Brush(live ? "#FF60E4D2" : "#FFFF7185");
            pill.Background = Brush(live ? "#FF14261F" : "#FF21151A");
            pill.BorderBrush = Brush(live ? "#5560E4D2" : "#55FF405A");
        }

        /// <summary>
        /// True when wins, experience or kills differ from the last accepted upload.
        /// </summary>
        private bool ShouldSyncSnapshot(RegistrySnapshot snapshot)
        {
            // Any change in one of the three counters is enough to trigger an upload.
            return snapshot.Successes.Total != configuration.LastSuccessTotal
                || snapshot.Exp.Total != configuration.LastXpTotal
                || snapshot.Kills != configuration.LastKills;
        }

        /// <summary>
        /// True at most once every 30 s.
        /// </summary>
        private bool ShouldRefreshProfileStats()
        {
            long now = UtcNowMilliseconds();
            // For example, a call at t=1000 returns true and sets the next time to 31000; a call
            // at 20000 returns false; a call at 31000 returns true again.
            if (now < nextProfileStatsRefreshAtMs) return false;
            nextProfileStatsRefreshAtMs = now + 30000;
            return true;
        }

        private string Protect(string plain)
        {
            // Encrypted with DPAPI in CurrentUser scope, so only the same Windows user can
            // unprotect it; it is stored as base64 in the configuration.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// The stored device token, or "" when none is stored or it cannot be unprotected.
        /// </summary>
        private string PlainToken()
        {
            try
            {
                // An empty stored token returns "" without calling Unprotect; bad base64 or a
                // failed unprotect also ends in "".
                return configuration.ProtectedToken.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(configuration.ProtectedToken), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";
            }
        }

        private bool HasToken()
        {
            // The token is decrypted again on every call; nothing is cached.
            return PlainToken().Length > 0;
        }

        private void ClearPairing()
        {
            // Removes the token, device and profile name, and saves them at once so a restart
            // shows the pairing screen.
            configuration.ProtectedToken = "";
            configuration.DeviceId = "";
            configuration.ProfileName = "";
            SaveConfiguration();
        }

        /// <summary>
        /// Synchronous, because the WebView2 request handler needs its answer at once: the call
        /// runs off the UI thread and is waited for. The Firebase token goes as Bearer and
        /// X-Firebase-Token when given, else the device token as X-DorbeRio-Connector.
        /// </summary>
        private RawHttpResponse CallApiWithFirebaseToken(string action, string firebaseIdToken, string method, bool throwOnError, bool record)
        {
            // The body carries only the action name and the record flag.
            string body = json.Serialize(new Dictionary<string, object> { { "action", action }, { "record", record } });
            string deviceToken = PlainToken();
            // Task.Run makes the awaits inside run without the dispatcher context, so blocking on
            // GetResult cannot wait on the UI thread that is itself blocked.
            return Task.Run(async () =>
            {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), ApiUrl))
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    // A Firebase token takes precedence; the device token is sent only when no
                    // Firebase token is given, and neither header is sent when both are empty.
                    if (firebaseIdToken.Length > 0)
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", firebaseIdToken);
                        request.Headers.Add("X-Firebase-Token", firebaseIdToken);
                    }
                    else if (deviceToken.Length > 0)
                    {
                        request.Headers.Add("X-DorbeRio-Connector", deviceToken);
                    }
                    using (HttpResponseMessage response = await http.SendAsync(request))
                    {
                        // When throwOnError is false, an unsuccessful status still comes back with
                        // its code and body.
                        if (throwOnError) response.EnsureSuccessStatusCode();
                        return new RawHttpResponse { StatusCode = (int)response.StatusCode, Body = await response.Content.ReadAsStringAsync() };
                    }
                }
            }).GetAwaiter().GetResult();
        }

        private static string ReasonPhrase(int status)
        {
            // Maps a status code to its standard phrase, for example 404 to "Not Found".
            return new HttpResponseMessage((HttpStatusCode)status).ReasonPhrase;
        }

        private static Stream Stream(string text)
        {
            // Wraps the text as a UTF-8 encoded in-memory stream.
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        private T Find<T>(string name) where T : class
        {
            // Returns null when no element has that name or it is not a T.
            return window.FindName(name) as T;
        }

        private static object Raw(IDictionary<string, object> source, string key)
        {
            object value;
            // A null source or a missing key both give null.
            return source != null && source.TryGetValue(key, out value) ? value : null;
        }

        private static string Text(IDictionary<string, object> source, string key)
        {
            object value = Raw(source, key);
            // Formats with the invariant culture and trims, so a boxed 3.5 gives "3.5" and null
            // gives "".
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        private static double Number(IDictionary<string, object> source, string key)
        {
            double value;
            // Parses with the invariant culture, so "3.5" gives 3.5 and "abc" or "" gives 0.
            return double.TryParse(Text(source, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        private static long Long(IDictionary<string, object> source, string key)
        {
            long value;
            // "12" parses as an integer directly; "12.9" fails that parse, falls back to Number
            // and is truncated to 12.
            return long.TryParse(Text(source, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : (long)Number(source, key);
        }

        private static int Int(IDictionary<string, object> source, string key)
        {
            long value = Long(source, key);
            // Values outside the int range give 0 rather than wrapping, so 3000000000 gives 0.
            return value < int.MinValue || value > int.MaxValue ? 0 : (int)value;
        }

        private static bool Bool(IDictionary<string, object> source, string key)
        {
            // Only a boxed bool true counts; a 1 or the string "true" gives false.
            return true.Equals(Raw(source, key));
        }

        private static Dictionary<string, object> AsDict(object value)
        {
            // Anything that is not a dictionary gives a new empty one, so nested lookups can be
            // chained through these helpers.
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static Dictionary<string, object> Dict(IDictionary<string, object> source, string key)
        {
            return AsDict(Raw(source, key));
        }

        private static IList<object> List(IDictionary<string, object> source, string key)
        {
            return RegistryReader.ToList(Raw(source, key));
        }

        /// <summary>
        /// An absolute http(s) address, or the blank page that the video view loads in place.
        /// </summary>
        private static bool IsUrl(string value)
        {
            Uri uri;
            // Accepts about:blank or an absolute http or https address; relative paths, file
            // addresses and other schemes are rejected.
            return string.Equals(value, "about:blank", StringComparison.OrdinalIgnoreCase)
                || Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Opens an absolute http(s) address in the default browser; anything else is ignored.
        /// </summary>
        private static void OpenUrl(string value)
        {
            // about:blank passes IsUrl for the video view, but it is excluded here, so it never
            // opens in the browser.
            if (IsUrl(value) && !string.Equals(value, "about:blank", StringComparison.OrdinalIgnoreCase))
                Process.Start(new ProcessStartInfo(value) { UseShellExecute = true });
        }
    }
}
