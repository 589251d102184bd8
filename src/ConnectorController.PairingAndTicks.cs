/*
 * Drives device pairing and the periodic Registry checks that upload match statistics. Pairing
 * polls the server with the pair id and poll token until it reports authorization, then stores the
 * device credentials and starts the first sync. Once a token exists, each check reads a Registry
 * snapshot, shows it locally, and uploads it only after its hash has stayed the same across
 * consecutive reads. The fields pairingBusy, previousSnapshot, pendingHash and pendingStableReads
 * persist between ticks and hold that state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace DorbeRio.TacticoolConnector
{
    internal sealed partial class ConnectorController
    {
        async Task PollPairingAsync()
        {
            // pairingBusy stops overlapping polls when a tick fires while an earlier request is
            // still awaiting; an empty pairId means no pairing is in progress.
            if (pairingBusy || pairId.Length == 0) return;
            pairingBusy = true;
            try
            {
                var payload = await ApiPost(new Dictionary<string, object>
                {
                    { "action", "pair_poll" }, { "pairId", pairId }, { "pollToken", pairPollToken }
                }, "");
                if (Bool(payload, "authorized"))
                    await FinishAuthorizedPairing(payload);
            }
            catch (Exception error)
            {
                // Any failure ends this pairing attempt for good: the timer stops and the user
                // must start a new pairing, which gets a fresh pair id and token.
                pairTimer.Stop();
                Log(error.ToString());
                Find<TextBlock>("PairStatusText").Text = error.Message;
                Find<Button>("PairButton").IsEnabled = true;
                Find<Button>("PairButton").Content = "START NEW PAIRING";
            }
            finally { pairingBusy = false; }
        }

        async Task FinishAuthorizedPairing(IDictionary<string, object> payload)
        {
            string plain = Text(payload, "deviceToken");
            if (plain.Length == 0) throw new InvalidOperationException("The device token is missing. Start pairing again.");
            // Only the protected form of the token is kept in the configuration; the plain string
            // stays local to this method.
            configuration.ProtectedToken = Protect(plain);
            var profile = Dict(payload, "profile");
            configuration.ProfileName = Text(profile, "name");
            configuration.DeviceId = Text(payload, "deviceId");
            SaveConfiguration();
            pairTimer.Stop();
            // Clearing pairId also makes any later queued poll return at the guard above.
            pairId = pairPollToken = pairAuthorizeUrl = "";
            ShowDashboardShell();
            SetConnection("CONNECTED", "is-online");
            ShowTrayMessage("Account connected", "Your first Registry synchronization is starting now.");
            await InitialSync();
        }

        async void TimerTick(object sender, EventArgs e) { await RefreshDashboard(); }

        async Task TimerCheckAsync()
        {
            // No work while unpaired or while another sync is running.
            if (!HasToken() || syncBusy) return;
            try
            {
                if (ShouldRefreshCompetitionSchedule()) await RefreshDashboard();
                // The awaited refresh can change the token or start a sync, so the guard is
                // checked again.
                if (!HasToken() || syncBusy) return;
                var snapshot = RegistryReader.Read();
                RenderLocalSnapshot(snapshot, previousSnapshot);
                if (ShouldEstablishCompetitionBaseline())
                {
                    // Schedules the next baseline attempt 15000 ms, or 15 s, later on the server
                    // clock estimate.
                    nextCompetitionBaselineAttemptAtMs = EstimatedServerNowMilliseconds() + 15000L;
                    previousSnapshot = snapshot;
                    await SyncSnapshot(snapshot, true, true);
                    return;
                }
                if (previousSnapshot == null) { previousSnapshot = snapshot; await SyncSnapshot(snapshot, true, false); return; }
                if (snapshot.Hash == previousSnapshot.Hash) { pendingHash = ""; pendingStableReads = 0; return; }
                // Debounce example: the reference hash is A and a read gives B, so pending becomes
                // B with count 1; if the next read is also B, the count reaches 2 and B is
                // uploaded. If it gives C, counting restarts from C.
                if (snapshot.Hash != pendingHash) { pendingHash = snapshot.Hash; pendingStableReads = 1; SetSyncStatus("Match update detected. Verifying complete Registry write…", "VERIFYING"); return; }
                pendingStableReads++;
                if (pendingStableReads < 2) return;
                var previous = previousSnapshot;
                previousSnapshot = snapshot; pendingHash = ""; pendingStableReads = 0;
                try { await SyncSnapshot(snapshot, false, false); }
                // Until the server accepts this snapshot the old one stays the reference, so a
                // failed or cached-only upload is verified and sent again on later ticks.
                finally { if (configuration.LastSyncUnixMs != snapshot.CapturedAt * 1000L) previousSnapshot = previous; }
                // Compared with the old reference, so a rise from 10 to 11 matches reports +1
                // match.
                long gained = snapshot.Matches - previous.Matches;
                if (gained > 0)
                    ShowTrayMessage("Match complete", "+" + (snapshot.Kills - previous.Kills).ToString("N0") + " kills · +" + gained.ToString("N0") + " match");
            }
            catch (Exception error)
            {
                Log(error.ToString());
                SetConnection("REGISTRY UNAVAILABLE", "is-error");
                SetSyncStatus(error.Message, "RETRYING");
            }
        }

        async Task MainTickAsync()
        {
            // Without a token there is nothing to upload, so the pairing screen is shown instead.
            if (!HasToken()) { ShowPairing(); return; }
            try
            {
                var snapshot = RegistryReader.Read();
                previousSnapshot = snapshot;
                await SyncSnapshot(snapshot, true, false);
            }
            catch (Exception error) { SetSyncStatus(error.Message, "ERROR"); Log(error.ToString()); }
        }
    }
}
