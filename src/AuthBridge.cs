using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DorbeRio.TacticoolConnector
{
    /// <summary>
    /// Talks to the DorbeRio server's /auth paths with the device token, and keeps the last
    /// accepted /auth/profile reply as the local dashboard for offline display.
    /// </summary>
    internal sealed class AuthBridge
    {
        /// <summary>
        /// Marks a reply that never arrived; its value is the failure message.
        /// </summary>
        public const string TransportErrorKey = "connectorTransportError";
        private const string LocalDashboardPath = "/auth/local-dashboard";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 100 };
        private readonly HttpClient http;
        private readonly string baseAddress;
        private readonly Func<string> deviceToken;
        private readonly string cachePath;
        private Dictionary<string, object> localDashboard;

        public AuthBridge(HttpClient http, string baseAddress, Func<string> deviceToken, string cachePath)
        {
            this.http = http;
            this.baseAddress = baseAddress;
            this.deviceToken = deviceToken;
            this.cachePath = cachePath;
        }

        /// <summary>
        /// GET when payload is null, else a POST of the JSON payload. Any JSON object reply comes
        /// back whatever its status; a network failure, time-out or unreadable body comes back as
        /// { TransportErrorKey: message } and never throws.
        /// </summary>
        public async Task<Dictionary<string, object>> Request(string path, Dictionary<string, object> payload)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(payload == null ? HttpMethod.Get : HttpMethod.Post, baseAddress + path))
                {
                    if (payload != null) request.Content = new StringContent(Json.Serialize(payload), Encoding.UTF8, "application/json");
                    string token = deviceToken();
                    if (!string.IsNullOrEmpty(token)) request.Headers.Add("X-DorbeRio-Connector", token);
                    using (HttpResponseMessage response = await http.SendAsync(request))
                    {
                        Dictionary<string, object> reply = Json.DeserializeObject(await response.Content.ReadAsStringAsync()) as Dictionary<string, object>;
                        if (reply == null) return TransportError("DorbeRio returned an unreadable response.");
                        object ok;
                        if (path == "/auth/profile" && reply.TryGetValue("ok", out ok) && true.Equals(ok)) Keep(reply);
                        return reply;
                    }
                }
            }
            catch (Exception exception)
            {
                return TransportError(exception.Message);
            }
        }

        /// <summary>
        /// Never touches the network: /auth/local-dashboard gives the kept dashboard, read from the
        /// cache file after a restart; anything not kept gives a transport error.
        /// </summary>
        public Task<Dictionary<string, object>> CacheOnlyRequest(string path, Dictionary<string, object> payload)
        {
            if (path == LocalDashboardPath && localDashboard == null && File.Exists(cachePath))
            {
                try
                {
                    localDashboard = Json.DeserializeObject(File.ReadAllText(cachePath)) as Dictionary<string, object>;
                }
                catch (ArgumentException)
                {
                }
            }
            return Task.FromResult(path == LocalDashboardPath && localDashboard != null
                ? localDashboard : TransportError("No local copy of " + path + " is kept."));
        }

        /// <summary>
        /// Waits the given seconds, then asks the server whether the game is still busy; the reply
        /// carries activeHumanActivity, activityStateStale and tacticoolProfileTimestamp.
        /// </summary>
        public async Task<Dictionary<string, object>> RequestConnectorSync(string mode, int seconds)
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds));
            return await Request("/auth/connector-sync", new Dictionary<string, object> { { "mode", mode } });
        }

        private void Keep(Dictionary<string, object> dashboard)
        {
            localDashboard = dashboard;
            try
            {
                File.WriteAllText(cachePath, Json.Serialize(dashboard));
            }
            catch (IOException)
            {
                // The copy in memory still serves this run.
            }
        }

        private static Dictionary<string, object> TransportError(string message)
        {
            return new Dictionary<string, object> { { TransportErrorKey, message } };
        }
    }
}
