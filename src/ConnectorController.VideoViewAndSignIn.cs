/*
 * Hosts a WebView2 video page inside the connector window and links this Windows PC to a DorbeRio
 * account in two ways: a pairing code that the user confirms in a browser, or an in-app email and
 * password sign-in that runs the whole pairing exchange at once. The video view intercepts
 * requests for the daily-video-mission page and answers them with the result of
 * CallApiWithFirebaseToken. Both pairing paths write the shared pairId, pairPollToken and
 * pairAuthorizeUrl fields and use the pairingBusy flag so they cannot overlap. The three UI entry
 * points log failures and show them in panels or status text instead of rethrowing.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace DorbeRio.TacticoolConnector
{
    internal sealed partial class ConnectorController
    {
        /// <summary>
        /// videoViewLoading blocks re-entry during the awaits, and videoViewReady blocks any later
        /// call once Navigate has run. The loading flag is reset in finally, and the ready flag is
        /// set only on success, so a failed attempt can be retried.
        /// </summary>
        async Task ActivateVideoViewAsync()
        {
            if (videoViewReady || videoViewLoading) return;
            videoViewLoading = true;
            Find<Grid>("VideoLoadingPanel").Visibility = Visibility.Visible;
            Find<Grid>("VideoErrorPanel").Visibility = Visibility.Collapsed;
            try
            {
                if (videoWebView == null) videoWebView = Find<WebView2>("VideoWebView");
                // Settings and handlers are attached only while the core is still uncreated, so
                // later calls do not stack duplicate event handlers.
                if (videoWebView.CoreWebView2 == null)
                {
                    // The WebView2 user data folder (cookies, cache) is kept under the app's own
                    // data directory.
                    string webViewDir = Path.Combine(dataDirectory, "WebView2");
                    Directory.CreateDirectory(webViewDir);
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, webViewDir, null);
                    await videoWebView.EnsureCoreWebView2Async(env);
                    videoWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    videoWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    videoWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    videoWebView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                    // The trailing wildcard matches the page with any query string. Only requests
                    // matching this filter raise WebResourceRequested.
                    videoWebView.CoreWebView2.AddWebResourceRequestedFilter("https://dorberio.com/daily-video-mission.php*", CoreWebView2WebResourceContext.All);
                    videoWebView.CoreWebView2.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs a)
                    {
                        try
                        {
                            // Only the request method is read; the page's body and headers are not
                            // forwarded. The last argument is true only for POST, and a missing
                            // method counts as GET.
                            string method = a.Request.Method == null ? "GET" : a.Request.Method.ToUpperInvariant();
                            RawHttpResponse result = CallApiWithFirebaseToken("daily_video_started", "", "POST", false, method == "POST");
                            int status = result.StatusCode;
                            string statusText = ReasonPhrase(status);
                            // If the API reply is null, the page receives an empty body instead of
                            // an exception.
                            Stream body = Stream(result.Body ?? "");
                            // The API's status is passed through unchanged, so a 401 from the API
                            // reaches the page as 401 with its reason phrase. The headers argument
                            // is newline-separated, and the custom header marks responses produced
                            // here.
                            CoreWebView2WebResourceResponse response = videoWebView.CoreWebView2.Environment.CreateWebResourceResponse(body, status, statusText, "Content-Type: application/json; charset=utf-8\nDorbeRio-Video-Proxy: 1");
                            a.Response = response;
                        }
                        catch (Exception ex)
                        {
                            // When this fails, a.Response stays unset and WebView2 lets the
                            // request go to the network as usual.
                            Log("Video watch proxy: " + ex);
                        }
                    };
                    // Popups are marked handled without supplying a window, so no separate browser
                    // window is created.
                    videoWebView.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; };
                    videoWebView.CoreWebView2.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs a)
                    {
                        // A navigation continues only if IsUrl accepts its target URI.
                        if (!IsUrl(a.Uri)) a.Cancel = true;
                    };
                    // Both panels are hidden whenever a navigation finishes, whatever its outcome.
                    videoWebView.CoreWebView2.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs a) {
                        Find<Grid>("VideoLoadingPanel").Visibility = Visibility.Collapsed;
                        Find<Grid>("VideoErrorPanel").Visibility = Visibility.Collapsed;
                    };
                }
                videoWebView.CoreWebView2.Navigate("https://dorberio.com/videos.html?app=1&v=" + CurrentVersion);
                videoViewReady = true;
            }
            catch (Exception ex)
            {
                Log("Video module: " + ex);
                Find<Grid>("VideoLoadingPanel").Visibility = Visibility.Collapsed;
                Find<Grid>("VideoErrorPanel").Visibility = Visibility.Visible;
                Find<TextBlock>("VideoErrorText").Text = "The video player could not be started. " + ex.Message;
            }
            finally
            {
                videoViewLoading = false;
            }
        }

        /// <summary>
        /// The browser path only starts the pairing and leaves completion to pairTimer. On success
        /// PairButton stays disabled, so a second pairing cannot begin even after pairingBusy is
        /// cleared.
        /// </summary>
        async Task CapturePairingAsync(bool openBrowser)
        {
            if (pairingBusy) return;
            pairingBusy = true;
            try
            {
                Find<Button>("PairButton").IsEnabled = false;
                Find<Button>("PairButton").Content = "CREATING SECURE CODE…";
                Dictionary<string, object> response = await ApiPost(new Dictionary<string, object>
                {
                    { "action", "pair_start" },
                    { "deviceName", Environment.MachineName }
                }, "");
                Dictionary<string, object> pairing = Dict(response, "pairing");
                pairId = Text(pairing, "pairId");
                pairPollToken = Text(pairing, "pollToken");
                pairAuthorizeUrl = Text(pairing, "authorizeUrl");
                string code = Text(pairing, "code");
                // This path requires the authorize URL because the user may open it in a browser;
                // an empty code still passes here.
                if (pairId.Length == 0 || pairPollToken.Length == 0 || pairAuthorizeUrl.Length == 0) throw new InvalidOperationException("The pairing service returned an incomplete response.");
                Find<TextBlock>("PairCodeText").Text = code;
                Find<TextBlock>("PairStatusText").Text = "Sign in on dorberio.com and confirm this Windows PC. The app will continue automatically.";
                Find<Button>("PairButton").Content = "WAITING FOR CONFIRMATION";
                Find<Button>("OpenPairButton").Visibility = Visibility.Visible;
                // The timer starts before the browser opens, so a slow browser launch does not
                // delay confirmation checks.
                pairTimer.Start();
                if (openBrowser) OpenUrl(pairAuthorizeUrl);
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                Find<TextBlock>("PairStatusText").Text = ex.Message;
                Find<Button>("PairButton").IsEnabled = true;
                Find<Button>("PairButton").Content = "TRY AGAIN";
            }
            finally
            {
                pairingBusy = false;
            }
        }

        async Task CompleteEmailConnectAsync()
        {
            // Input is validated before pairingBusy is set, so invalid input returns with a
            // message and leaves every button untouched.
            if (pairingBusy) return;
            TextBox emailBox = Find<TextBox>("EmailBox");
            PasswordBox passwordBox = Find<PasswordBox>("PasswordBox");
            Button loginButton = Find<Button>("LoginButton");
            string email = (emailBox.Text ?? "").Trim();
            string password = passwordBox.Password ?? "";
            if (email.Length < 5 || email.IndexOf('@') < 1)
            {
                Find<TextBlock>("PairStatusText").Text = "Enter the email address used for your DorbeRio account.";
                emailBox.Focus();
                return;
            }
            if (password.Length < 6)
            {
                Find<TextBlock>("PairStatusText").Text = "Enter your DorbeRio password.";
                passwordBox.Focus();
                return;
            }
            pairingBusy = true;
            loginButton.IsEnabled = false;
            Find<Button>("PairButton").IsEnabled = false;
            loginButton.Content = "SIGNING IN…";
            Find<TextBlock>("PairStatusText").Text = "Verifying your DorbeRio account and connecting this Windows PC…";
            try
            {
                Dictionary<string, object> start = await ApiPost(new Dictionary<string, object>
                {
                    { "action", "pair_start" },
                    { "deviceName", Environment.MachineName }
                }, "");
                Dictionary<string, object> pairing = Dict(start, "pairing");
                pairId = Text(pairing, "pairId");
                pairPollToken = Text(pairing, "pollToken");
                pairAuthorizeUrl = Text(pairing, "authorizeUrl");
                string code = Text(pairing, "code");
                // This path requires the code, because pair_authorize below sends it back; the
                // authorize URL is not needed.
                if (pairId.Length == 0 || pairPollToken.Length == 0 || code.Length == 0) throw new InvalidOperationException("The pairing service returned an incomplete response.");
                Find<TextBlock>("PairCodeText").Text = code;
                // The account is verified only after pair_start succeeds. Its ID token then
                // authorizes that pairing in pair_authorize, which sends no poll token.
                string firebaseIdToken = await FirebasePasswordSignIn(email, password);
                await ApiPost(new Dictionary<string, object>
                {
                    { "action", "pair_authorize" },
                    { "pairId", pairId },
                    { "code", code }
                }, firebaseIdToken);
                // A single poll is made with no retry. It is expected to report authorized
                // immediately, because the authorization above has already completed.
                Dictionary<string, object> result = await ApiPost(new Dictionary<string, object>
                {
                    { "action", "pair_poll" },
                    { "pairId", pairId },
                    { "pollToken", pairPollToken }
                }, "");
                if (!Bool(result, "authorized")) throw new InvalidOperationException("DorbeRio did not finish connecting this PC.");
                await FinishAuthorizedPairing(result);
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                Find<TextBlock>("PairStatusText").Text = ex.Message;
                loginButton.IsEnabled = true;
                Find<Button>("PairButton").IsEnabled = true;
                loginButton.Content = "SIGN IN & CONNECT";
            }
            finally
            {
                // The password box is cleared in finally, after both success and failure. On
                // success the buttons are not re-enabled here.
                passwordBox.Clear();
                pairingBusy = false;
            }
        }

        /// <summary>
        /// Sends the Firebase Auth REST password sign-in body and returns the idToken it yields.
        /// Known Firebase error codes are mapped to user-facing messages, and any other failure
        /// becomes a generic one.
        /// </summary>
        async Task<string> FirebasePasswordSignIn(string email, string password)
        {
            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "email", email },
                { "password", password },
                { "returnSecureToken", true }
            };
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, FirebaseSignInUrl))
            {
                request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage http = await this.http.SendAsync(request))
                {
                    string raw = await http.Content.ReadAsStringAsync();
                    Dictionary<string, object> response = null;
                    // The JSON deserializer throws ArgumentException on malformed text, such as an
                    // HTML error page, and the cast gives null for non-object JSON. Either case
                    // leaves response null and falls into the error branch.
                    try { response = json.DeserializeObject(raw) as Dictionary<string, object>; } catch (ArgumentException) { }
                    if (!http.IsSuccessStatusCode || response == null)
                    {
                        // The code is read from error.message and matched with Contains, so values
                        // with suffixes still match. For example, "TOO_MANY_ATTEMPTS_TRY_LATER :
                        // ..." hits the TOO_MANY_ATTEMPTS rule.
                        Dictionary<string, object> errorWrapper = response == null ? new Dictionary<string, object>() : Dict(response, "error");
                        string msg = Text(errorWrapper, "message").ToUpperInvariant();
                        if (msg.Contains("INVALID_LOGIN_CREDENTIALS") || msg.Contains("INVALID_PASSWORD") || msg.Contains("EMAIL_NOT_FOUND")) throw new InvalidOperationException("Email address or password is incorrect.");
                        if (msg.Contains("USER_DISABLED")) throw new InvalidOperationException("This DorbeRio account is disabled.");
                        if (msg.Contains("TOO_MANY_ATTEMPTS")) throw new InvalidOperationException("Too many login attempts. Please wait a moment and try again.");
                        // This message covers unparseable bodies, missing messages and any
                        // unrecognised error code.
                        throw new InvalidOperationException("DorbeRio login is temporarily unavailable.");
                    }
                    string token = Text(response, "idToken");
                    // A success status without an idToken is still treated as a failed login.
                    if (token.Length == 0) throw new InvalidOperationException("DorbeRio login did not return a valid session.");
                    return token;
                }
            }
        }
    }
}
