/*
 * Handles three network jobs for the connector: polling a live-stream status endpoint, checking
 * for and downloading an installer update, and posting JSON requests to the API.
 * CheckForConnectorUpdate reads a JSON manifest, compares its version with CurrentVersion and
 * validates the URL, hash and size. It then calls DownloadUpdate, and only once the verified file
 * is in place does it record pendingUpdate and updatePackagePath and show the update on the UI
 * dispatcher. The updateBusy flag keeps update checks from overlapping. Post turns any failed or
 * not-ok response into an exception for its callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DorbeRio.TacticoolConnector {
    internal sealed partial class ConnectorController {
        /// <summary>
        /// A response that is not a JSON object becomes an empty dictionary, so RenderStreamStatus
        /// still runs on the UI thread. Any exception is logged and switches the UI to its
        /// unavailable state.
        /// </summary>
        private async Task LivePoll() {
            try {
                var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The Unix-seconds query value makes each poll URL differ from the previous one.
                var response = await http.GetStringAsync("https://dorberio.example/youtube-live-proxy.php?mode=status&t=" + stamp.ToString(CultureInfo.InvariantCulture));
                var raw = json.DeserializeObject(response) as Dictionary<string, object>
                          ?? new Dictionary<string, object>();
                await window.Dispatcher.InvokeAsync(() => RenderStreamStatus(raw));
            } catch (Exception exception) {
                Log("Stream status: " + exception.Message);
                window.Dispatcher.Invoke(ShowStreamStatusUnavailable);
            }
        }

        private async Task CheckForConnectorUpdate() {
            // The flag is cleared in the finally block, so every exit path releases it, including
            // the early return when no newer version exists.
            if (updateBusy) return;
            updateBusy = true;
            try {
                var url = "https://dorberio.example/downloads/tacticool-connector-update.json?t="
                          + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                Dictionary<string, object> raw;
                using (var request = new HttpRequestMessage(HttpMethod.Get, new Uri(url))) {
                    // No-cache and no-store are sent together with the timestamp query so that a
                    // fresh manifest is fetched.
                    request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                    using (var response = await updateHttp.SendAsync(request))
                    {
                        if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("The update manifest is unavailable.");
                        raw = json.DeserializeObject(await response.Content.ReadAsStringAsync()) as Dictionary<string, object>;
                    }
                }
                // Only schema 1 is accepted; a body that is not a JSON object also fails here.
                if (raw == null || Int(raw, "schema") != 1) throw new InvalidOperationException("The update manifest is invalid.");
                Version remote, local;
                if (!Version.TryParse(Text(raw, "version"), out remote) || !Version.TryParse(CurrentVersion, out local)) throw new InvalidOperationException("The update version is invalid.");
                // For example, a remote 1.4.0 against a local 1.3.9 continues to the download. An
                // equal or older remote version ends the check silently.
                if (remote <= local) return;
                var uri = ValidateUpdateUri(Text(raw, "setupUrl"));
                var hash = Text(raw, "sha256").ToLowerInvariant();
                var size = Long(raw, "size");
                // The hash is lowercased first, so uppercase hex passes. The size must lie between
                // 100000 and 20971520 bytes inclusive.
                if (!System.Text.RegularExpressions.Regex.IsMatch(hash, "^[a-f0-9]{64}$") || size < 100000 || size > 20971520L) throw new InvalidOperationException("The update package metadata is invalid.");
                var release = new UpdateRelease { Version = new Version(remote.Major, remote.Minor, Math.Max(0, remote.Build)).ToString(), SetupUri = uri, Sha256 = hash, Size = size };
                var path = await DownloadUpdate(release);
                // These are set only after DownloadUpdate returns, so a failed download leaves the
                // earlier pending update in place.
                pendingUpdate = release;
                updatePackagePath = path;
                await window.Dispatcher.InvokeAsync(() => ShowUpdateReady(release));
            } catch (Exception exception) {
                Log("Update check: " + exception.Message);
            } finally {
                updateBusy = false;
            }
        }

        private async Task<string> DownloadUpdate(UpdateRelease release) {
            var directory = Path.Combine(dataDirectory, "Updates");
            Directory.CreateDirectory(directory);
            var target = Path.Combine(directory, "DorbeRio-App-Setup-" + release.Version + ".exe");
            // An installer that is already downloaded and matches both the size and the hash is
            // reused without any network request.
            if (File.Exists(target) && new FileInfo(target).Length == release.Size && string.Equals(FileSha256(target), release.Sha256, StringComparison.OrdinalIgnoreCase)) return target;
            var temporary = target + ".part";
            // A leftover partial file must go first, because FileMode.CreateNew below throws if
            // the file exists.
            if (File.Exists(temporary)) File.Delete(temporary);
            try {
                using (var request = new HttpRequestMessage(HttpMethod.Get, release.SetupUri))
                using (var response = await updateHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("The update package could not be downloaded.");
                    // Content-Length is optional, so the read loop also enforces the size.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size) throw new InvalidOperationException("The update package size does not match the manifest.");
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0x10000, true))
                    {
                        var buffer = new byte[0x10000];
                        long total = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0) {
                            total += read;
                            // The download is aborted as soon as the running total exceeds the
                            // declared size or the absolute cap, before the extra bytes are
                            // written.
                            if (total > release.Size || total > 20971520L) throw new InvalidOperationException("The update package exceeded its declared size.");
                            await output.WriteAsync(buffer, 0, read);
                        }
                        await output.FlushAsync();
                        if (total != release.Size) throw new InvalidOperationException("The update package download is incomplete.");
                    }
                }
                // The file only replaces the target name after its hash matches, so the target
                // path holds only a verified package.
                if (!string.Equals(FileSha256(temporary), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The update package failed its SHA-256 integrity check.");
                // File.Move will not overwrite an existing file, so any stale target is removed
                // first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(temporary, target);
                return target;
            } catch {
                // Deletion errors are swallowed so that the original failure is the one rethrown.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                throw;
            }
        }

        /// <summary>
        /// The device token header is added only when a non-blank token is given.
        /// </summary>
        private async Task<Dictionary<string, object>> Post(Dictionary<string, object> body,
            string deviceToken = null)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl)) {
                request.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                if (!String.IsNullOrWhiteSpace(deviceToken)) {
                    request.Headers.Add("X-DorbeRio-Connector", deviceToken);
                }
                using (var response = await http.SendAsync(request)) {
                    var text = await response.Content.ReadAsStringAsync();
                    var payload = json.DeserializeObject(text) as Dictionary<string, object>;
                    if (payload == null) throw new InvalidOperationException("DorbeRio returned an unreadable response.");
                    // Success requires both a 2xx status and a true "ok" field. Error text from
                    // the server is preferred, with a generic fallback.
                    if (!response.IsSuccessStatusCode || !Bool(payload, "ok")) {
                        var error = Text(payload, "error");
                        // A 401 becomes UnauthorizedAccessException so that callers can tell a
                        // re-pairing case apart from other failures.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                            throw new UnauthorizedAccessException(error.Length > 0 ? error : "Pair this device again.");
                        throw new InvalidOperationException(error.Length > 0 ? error : "DorbeRio could not complete this request.");
                    }
                    return payload;
                }
            }
        }
    }
}
