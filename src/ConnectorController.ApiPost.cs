/*
 * Sends JSON POST requests to ApiUrl and lets the user unpair this PC after a confirmation dialog.
 * ApiPost passes the ID token in two headers and turns every failed or non-ok reply into an
 * InvalidOperationException. DisconnectPairedDeviceAsync tells the server first, then always
 * clears pairing on this PC.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace DorbeRio.TacticoolConnector
{
    internal sealed partial class ConnectorController
    {
        private async Task<Dictionary<string, object>> ApiPost(Dictionary<string, object> body, string idToken)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, ApiUrl))
            {
                request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                request.Headers.Add("X-Firebase-Token", idToken);
                using (HttpResponseMessage response = await http.SendAsync(request))
                {
                    string raw = await response.Content.ReadAsStringAsync();
                    Dictionary<string, object> data = json.DeserializeObject(raw) as Dictionary<string, object>;
                    // A reply that is not a JSON object stops here, before the status check, so it
                    // gets this generic message and not the server's error text.
                    if (data == null) throw new InvalidOperationException("DorbeRio returned an unreadable response.");
                    // An HTTP error status and a success reply whose "ok" flag is not true both
                    // count as failure, and the server's "error" text is used when there is any.
                    if (!response.IsSuccessStatusCode || !Bool(data, "ok"))
                    {
                        string message = Text(data, "error");
                        throw new InvalidOperationException(message.Length > 0 ? message : "DorbeRio could not connect this PC.");
                    }
                    return data;
                }
            }
        }

        private async Task DisconnectPairedDeviceAsync()
        {
            // Without a stored token, or on any answer but Yes, it returns before any request.
            if (!HasToken() || MessageBox.Show(window,
                "Disconnect this PC from your DorbeRio account? Automatic updates will stop until you pair it again.",
                "Disconnect DorbeRio App", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                await ApiPost(new Dictionary<string, object> { { "action", "disconnect" } }, PlainToken());
            }
            catch (Exception ex)
            {
                // The server failure is only logged, and pairing is cleared anyway.
                Log(ex.Message);
            }
            ClearPairing();
            previousSnapshot = null;
            ShowPairing();
        }
    }
}
