/*
 * Runs AuthBridge against a LocalServer on the loopback address, or against a free port where
 * nothing listens. The tests check the request lines it sends, how rejected or unreadable replies
 * come back, and how an accepted /auth/profile reply outlives the bridge through the cache file.
 * xUnit builds a new instance per test, so each test gets its own cache path, and Dispose deletes
 * that file afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace DorbeRio.TacticoolConnector.Tests
{
    public class AuthBridgeTests : IDisposable
    {
        /// <summary>
        /// Bounds each request, so a stalled local server fails the test instead of hanging it.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string cachePath = Path.Combine(Path.GetTempPath(), "dashboard-" + Guid.NewGuid().ToString("N") + ".json");

        [Fact]
        public async Task RequestSendsTheDeviceTokenAndReturnsARejectedReply()
        {
            // A 403 with a JSON body still comes back as the reply, not as a transport error.
            using (LocalServer server = new LocalServer(403, "{\"ok\":false,\"error\":\"Pair again\"}"))
            {
                AuthBridge bridge = new AuthBridge(http, server.BaseAddress, () => "device-token", cachePath);

                Dictionary<string, object> reply = await bridge.Request("/auth/profile", new Dictionary<string, object> { { "manual", true } });
                await bridge.Request("/auth/stream/status", null);

                Assert.Equal(false, reply["ok"]);
                Assert.Equal("Pair again", reply["error"]);
                // The GET carries no body, so its recorded line ends in the space after the token.
                Assert.Equal(new[] { "POST /auth/profile device-token {\"manual\":true}", "GET /auth/stream/status device-token " }, server.Requests);
                // ok is false here, so nothing is kept and the local dashboard is still a
                // transport error.
                Assert.True((await bridge.CacheOnlyRequest("/auth/local-dashboard", null)).ContainsKey(AuthBridge.TransportErrorKey));
            }
        }

        [Fact]
        public async Task RequestTurnsAMissingOrUnreadableReplyIntoATransportError()
        {
            // FreePort hands back a port that was just released with nothing bound to it, so the
            // connection fails.
            AuthBridge closed = new AuthBridge(http, "http://127.0.0.1:" + LocalServer.FreePort(), () => "", cachePath);
            Assert.True((await closed.Request("/auth/profile", null)).ContainsKey(AuthBridge.TransportErrorKey));

            using (LocalServer server = new LocalServer(200, "<html>maintenance</html>"))
            {
                AuthBridge bridge = new AuthBridge(http, server.BaseAddress, () => "", cachePath);
                Assert.True((await bridge.Request("/auth/profile", null)).ContainsKey(AuthBridge.TransportErrorKey));
            }
        }

        [Fact]
        public async Task AnAcceptedProfileReplyIsServedFromTheCacheAfterARestart()
        {
            using (LocalServer server = new LocalServer(200, "{\"ok\":true,\"weekKey\":\"2026-W50\"}"))
            {
                AuthBridge bridge = new AuthBridge(http, server.BaseAddress, () => "", cachePath);
                // The reply has ok true, so Request keeps it in memory and writes it to cachePath.
                await bridge.Request("/auth/profile", new Dictionary<string, object>());

                Assert.Equal("2026-W50", (await bridge.CacheOnlyRequest("/auth/local-dashboard", null))["weekKey"]);
            }
            // A new bridge with a dead address but the same cachePath stands for a restart, so
            // CacheOnlyRequest must load the file without any network.
            AuthBridge restarted = new AuthBridge(http, "http://127.0.0.1:" + LocalServer.FreePort(), () => "", cachePath);
            Assert.Equal("2026-W50", (await restarted.CacheOnlyRequest("/auth/local-dashboard", null))["weekKey"]);
            // Only /auth/local-dashboard is served from the cache, and other paths give a
            // transport error.
            Assert.True((await restarted.CacheOnlyRequest("/auth/profile", null)).ContainsKey(AuthBridge.TransportErrorKey));
        }

        [Fact]
        public async Task RequestConnectorSyncPostsTheMode()
        {
            using (LocalServer server = new LocalServer(200, "{\"activeHumanActivity\":true}"))
            {
                AuthBridge bridge = new AuthBridge(http, server.BaseAddress, () => "", cachePath);

                // Zero seconds makes the delay before the POST immediate.
                Dictionary<string, object> reply = await bridge.RequestConnectorSync("background", 0);

                Assert.Equal(true, reply["activeHumanActivity"]);
                // The empty token adds no header, so the server records nothing between the two
                // spaces.
                Assert.Equal(new[] { "POST /auth/connector-sync  {\"mode\":\"background\"}" }, server.Requests);
            }
        }

        public void Dispose()
        {
            File.Delete(cachePath);
        }
    }
}
