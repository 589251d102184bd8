/*
 * Event handlers for the embedded video WebView2 and the setup of the connector's polling timers.
 * Each video request gets version and, when present, token headers; popups and any navigation
 * outside the allowed videos page are sent to OpenUrl instead, and the loading panel is hidden
 * once a navigation ends. StartPollingTimers rebuilds the shared registry, readiness, dashboard
 * and update timer fields, reading State to decide whether readiness polling runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace DorbeRio.TacticoolConnector
{
    internal sealed partial class ConnectorController
    {
        private const string CurrentVersion = "1.3.9";
        private const string ApiUrl = "https://dorberio.example/api/connector.php";
        /// <summary>
        /// DorbeRio's own sign-in endpoint; it answers in the shape FirebasePasswordSignIn parses.
        /// </summary>
        private const string FirebaseSignInUrl = "https://dorberio.example/auth/sign-in";
        private const string BridgeUrl = "https://dorberio.example";

        private void VideoWebView_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            // The connector header is only set when PlainToken returns a non-empty string; the
            // version header is set on every request.
            var storedToken = PlainToken();
            if (storedToken.Length > 0)
                args.Request.Headers.SetHeader("X-DorbeRio-Connector", storedToken);
            args.Request.Headers.SetHeader("X-DorbeRio-App-Version", CurrentVersion);
        }

        private static void VideoWebView_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Marking the event handled stops WebView2 from opening its own popup window, so the
            // URL only opens through OpenUrl.
            args.Handled = true;
            OpenUrl(args.Uri);
        }

        private static void VideoWebView_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // about:blank is let through so blank loads stay in the view rather than being handed
            // to OpenUrl.
            if (string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
                return;
            Uri candidate;
            // Only an absolute HTTPS link to dorberio.com with path /videos.html stays in the
            // embedded view; the query string is not checked.
            if (Uri.TryCreate(args.Uri, UriKind.Absolute, out candidate)
                && candidate.Scheme == Uri.UriSchemeHttps
                && string.Equals(candidate.Host, "dorberio.com", StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.AbsolutePath, "/videos.html", StringComparison.OrdinalIgnoreCase))
                return;
            // Cancelling keeps the embedded view on its current page while the link opens
            // elsewhere.
            args.Cancel = true;
            OpenUrl(args.Uri);
        }

        private void VideoWebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            // Runs on every completed navigation, failed ones included, since the result is not
            // checked.
            Find<Grid>("VideoLoadingPanel").Visibility = Visibility.Collapsed;
        }

        private void InitialRegistryRead()
        {
            // Only sets the status text; no registry value is read here.
            SetSyncStatus("Reading Tacticool Registry…", "WAITING");
        }

        private async void StartPollingTimers()
        {
            // Stopping first keeps repeated calls from stacking a second set of timers on the same
            // fields.
            StopPollingTimers();

            registryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.25) };
            registryTimer.Tick += async (s, e) => await RegistryTick();
            registryTimer.Start();

            // Readiness polling is skipped once connected or when an upgrade is required;
            // otherwise one poll is awaited before the 30-second timer starts.
            var shouldRunReadinessPolling = State != ConnectorState.LoggedInConnected
                && State != ConnectorState.UpgradeRequired;
            if (shouldRunReadinessPolling)
            {
                await PollPairingAsync();
                readinessTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
                readinessTimer.Tick += async (s, e) => await PollPairingAsync();
                readinessTimer.Start();
            }

            dashboardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            dashboardTimer.Tick += TimerTick;
            dashboardTimer.Start();

            updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(20) };
            updateTimer.Tick += async (s, e) => await CheckForConnectorUpdate();
            updateTimer.Start();

            // The first update check runs immediately; later ones come from the 20-minute timer.
            await CheckForConnectorUpdate();
        }

        private void ShowStreamStatusUnavailable()
        {
            Find<TextBlock>("StreamStatusText").Text = "STREAM STATUS UNAVAILABLE";
            Find<TextBlock>("StreamStatusText").Foreground = Brush("#FF829099");
        }
    }
}
