/*
 * Reads Tacticool totals from the Registry, decides whether to upload them as a normal snapshot or
 * as a weekly competition baseline, and renders the server or cached dashboard into the WPF
 * window. InitialSync, RegistryTick and ForceSync each read a RegistrySnapshot and pass it to
 * SyncSnapshot. The baseline rules compare each snapshot with the last accepted totals and
 * competition id kept in configuration, and SyncSnapshot updates those only after the server
 * accepts an upload. RenderDashboard feeds UpdateCompetitionBaselineState, whose server clock
 * offset and baseline window decide when the tick loops attempt a new weekly baseline. The
 * remaining members load embedded fonts and images and build the giveaway and player directory
 * views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorbeRio.TacticoolConnector
{
    internal sealed partial class ConnectorController
    {
        /// <summary>
        /// Performs the first Registry check. It reads a snapshot and works out whether the stored
        /// baseline still holds. Then it either waits for Tacticool, starts a competition baseline,
        /// or uploads when this is the first sync or a baseline is needed. A plain upload with
        /// nothing new to establish is not sent here. Every path except the registry-missing one
        /// pads its run to a minimum time, and any exception ends in a warning status instead of
        /// propagating.
        /// </summary>
        private async Task InitialSync()
        {
            // Local wall-clock start, used only to pad this method to its minimum duration below.
            DateTimeOffset start = DateTimeOffset.Now;
            // SyncSnapshot sets LastSyncUnixMs only on an accepted upload, so zero means nothing
            // has been accepted yet and the first upload is passed on as manual.
            bool manual = configuration.LastSyncUnixMs == 0;
            try
            {
                // The stored AvatarTimestamp goes in and the snapshot's value is written back, so
                // the next Registry read starts from the value returned by this one.
                RegistrySnapshot snapshot = await RegistryReader.ReadSnapshotAsync(configuration.ProfileName,
                    configuration.AvatarTimestamp);
                configuration.AvatarTimestamp = snapshot.AvatarTimestamp;

                // Core.txt in Documents\DorbeRio supplies the competition id Tacticool currently
                // exposes. If the file is missing or unreadable, ReadAllText throws and the whole
                // check ends in the catch below.
                string coreDocumentsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorbeRio", "Core.txt");
                string coreCompetitionId = CoreTextReader.Value(File.ReadAllText(coreDocumentsPath), "competitionId");
                // A null stored id is compared as an empty string.
                string configuredCompetitionId = configuration.LastCompetitionId ?? "";
                bool competitionIdentityChanged =
                    !string.Equals(coreCompetitionId, configuredCompetitionId, StringComparison.Ordinal);

                // When all four Registry sections carry timestamp zero, Tacticool is treated as
                // having no profile data available.
                bool registryMissing =
                    snapshot.Profile.Timestamp == 0 &&
                    snapshot.Successes.Timestamp == 0 &&
                    snapshot.Exp.Timestamp == 0 &&
                    snapshot.Global.Timestamp == 0;
                // Totals going backwards only count against an established baseline of the same
                // competition. For example, LastXpTotal 5000 with a snapshot Exp.Total of 4800
                // gives true, while a changed competition id never does.
                bool registryBelowAuthoritativeBaseline =
                    configuration.LastSnapshotReady &&
                    !competitionIdentityChanged &&
                    (snapshot.Successes.Total < configuration.LastSuccessTotal ||
                    snapshot.Exp.Total < configuration.LastXpTotal ||
                    snapshot.Kills < configuration.LastKills);
                // A new competition id invalidates the stored baseline, which in turn forces
                // establishBaseline below.
                if (competitionIdentityChanged)
                {
                    configuration.LastSnapshotReady = false;
                }

                bool establishBaseline =
                    registryMissing ||
                    registryBelowAuthoritativeBaseline ||
                    !configuration.LastSnapshotReady;

                // If Tacticool is closed, this leaves the existing dashboard untouched
                // instead of uploading or overwriting a valid snapshot with zeroes.
                if (registryMissing)
                {
                    // Persists the avatar timestamp and any reset of LastSnapshotReady before
                    // leaving without an upload or a delay.
                    SaveConfiguration();
                    RenderStatus("Ready", "Waiting for Tacticool", "No local profile snapshot is available yet.");
                    return;
                }

                // The server-announced baseline window is checked after the local reasons above
                // and takes its own path; see ShouldEstablishCompetitionBaseline.
                bool competitionBaseline = ShouldEstablishCompetitionBaseline();
                if (competitionBaseline)
                {
                    establishBaseline = true;
                    RenderStatus("Synchronizing", "Registry synchronization",
                        "Tacticool closed the previous weekly session. Starting the new weekly XP baseline.");
                    // UTC timing of the upload alone feeds the next-attempt delay, while start
                    // measures the whole method.
                    DateTimeOffset attempt = DateTimeOffset.UtcNow;
                    // Sent as a baseline, so SyncSnapshot skips its background deferral; the
                    // first-sync flag is passed through as manual.
                    await SyncSnapshot(snapshot, manual, true);
                    TimeSpan elapsed = DateTimeOffset.UtcNow - attempt;
                    const int initialBaselineAttemptMs = 2000;
                    try
                    {
                        // Core.txt is read again after the upload so the comparison uses the id
                        // Tacticool exposes now. If this read fails, the id read earlier is kept
                        // and the week key is left as it was.
                        string coreJson = File.ReadAllText(coreDocumentsPath);
                        coreCompetitionId = CoreTextReader.Value(coreJson, "competitionId");
                        competitionBaselineWeekKey = CoreTextReader.Value(coreJson, "weekKey");
                    }
                    catch { }
                    // After an accepted baseline, SyncSnapshot stores the server's competitionId
                    // in LastCompetitionId. Only when it equals the id in Core.txt is the baseline
                    // marked ready and the need cleared. Otherwise the retry time set next allows
                    // another attempt.
                    if (!string.IsNullOrWhiteSpace(coreCompetitionId) &&
                        string.Equals(configuration.LastCompetitionId, coreCompetitionId, StringComparison.Ordinal))
                    {
                        configuration.LastSnapshotReady = true;
                        competitionBaselineNeeded = false;
                    }
                    // Next attempt in server-estimated time, about 2000 ms after this attempt
                    // began. An upload taking 600 ms schedules it 1400 ms later, and one taking
                    // 2500 ms schedules it 1 ms later.
                    nextCompetitionBaselineAttemptAtMs = serverClockOffsetMs + UtcNowMilliseconds() +
                        (long)Math.Max(1, initialBaselineAttemptMs - elapsed.TotalMilliseconds);
                    // Records the attempt time in round-trip ISO 8601 format before persisting.
                    configuration.LastAttemptAt = DateTimeOffset.Now.ToString("O");
                    SaveConfiguration();
                    // Pads the whole method to at least 2000 ms since start. For example, 700 ms
                    // elapsed gives a 1300 ms delay, and anything past 2000 ms waits 1 ms.
                    TimeSpan remaining = new TimeSpan((long)Math.Max(1,
                        initialBaselineAttemptMs - (DateTimeOffset.Now - start).TotalMilliseconds) * TimeSpan.TicksPerMillisecond);
                    await Task.Delay(remaining);
                    return;
                }

                // Only the first sync or a needed baseline uploads here. SyncSnapshot is therefore
                // never reached from this point with both flags false, and its background deferral
                // never applies.
                if (manual || establishBaseline)
                {
                    RenderStatus("Synchronizing", "Registry synchronization",
                        establishBaseline
                            ? "Publishing the current Tacticool totals as this WebView account's weekly baseline. The overlay will stay empty until the next increase."
                            : "Synchronizing with DorbeRio server.");
                    // A baseline upload is never marked manual, even on the first sync.
                    await SyncSnapshot(snapshot, manual && !establishBaseline, establishBaseline);
                }
                SaveConfiguration();
                // Pads to 750 ms since start but always waits at least 250 ms: 200 ms elapsed
                // waits 550 ms, and 900 ms elapsed waits 250 ms.
                TimeSpan wait = new TimeSpan((long)Math.Max(250,
                    750 - (DateTimeOffset.Now - start).TotalMilliseconds) * TimeSpan.TicksPerMillisecond);
                await Task.Delay(wait);
            }
            catch (Exception exception)
            {
                // Clears the background flag so a failed check does not leave it set; the full
                // exception text goes to the log only.
                isBackgroundSyncing = false;
                Log("Initial synchronization error: " + exception);
                RenderStatus("Warning", "Synchronization stopped",
                    "Dashboard display continues; the next Registry check will retry.");
                await Task.Delay(750);
            }
        }

        /// <summary>
        /// Runs one polling round. It reads the Registry, applies the poll interval the Registry
        /// advertises and repeats the baseline checks of InitialSync. It refreshes the schedule or
        /// the profile view when due, uploads when sync is enabled, and finally waits. The wait at
        /// the end is what spaces repeated calls, so its length sets the polling rate.
        /// </summary>
        private async Task RegistryTick()
        {
            // Captured before the advertised interval is applied, so a new interval takes effect
            // on the following tick.
            int delayMs = configuration.SyncPollMs;
            try
            {
                RegistrySnapshot snapshot = await RegistryReader.ReadSnapshotAsync(configuration.ProfileName,
                    configuration.AvatarTimestamp);
                configuration.AvatarTimestamp = snapshot.AvatarTimestamp;
                int previousConfiguredDelay = configuration.SyncPollMs;
                // DelayCode parses to seconds, so a result of 5 gives 5000 ms. Anything below one
                // second, including zero, leaves the configured interval unchanged.
                int advertisedDelay = RegistryReader.ParsePollDelayCode(snapshot.DelayCode) * 1000;
                if (advertisedDelay >= 1000)
                {
                    configuration.SyncPollMs = Math.Max(1000, advertisedDelay);
                    // Logs only changes of a second or more, so an unchanged interval is not
                    // logged on every tick.
                    if (Math.Abs(previousConfiguredDelay - configuration.SyncPollMs) >= 1000)
                        Log("Registry polling interval: " + configuration.SyncPollMs + " ms.");
                }

                string coreDocumentsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorbeRio", "Core.txt");
                // Same Core.txt read as in InitialSync; a missing file throws into the catch at
                // the end, which delays 3000 ms.
                string coreCompetitionId = CoreTextReader.Value(File.ReadAllText(coreDocumentsPath), "competitionId");
                string configuredCompetitionId = configuration.LastCompetitionId ?? "";
                bool competitionIdentityChanged =
                    !string.Equals(coreCompetitionId, configuredCompetitionId, StringComparison.Ordinal);

                bool registryMissing =
                    snapshot.Profile.Timestamp == 0 &&
                    snapshot.Successes.Timestamp == 0 &&
                    snapshot.Exp.Timestamp == 0 &&
                    snapshot.Global.Timestamp == 0;
                // Same backward-totals rule as in InitialSync, applied only to an established
                // baseline of the same competition.
                bool registryBelowAuthoritativeBaseline =
                    configuration.LastSnapshotReady &&
                    !competitionIdentityChanged &&
                    (snapshot.Successes.Total < configuration.LastSuccessTotal ||
                    snapshot.Exp.Total < configuration.LastXpTotal ||
                    snapshot.Kills < configuration.LastKills);
                if (competitionIdentityChanged)
                {
                    configuration.LastSnapshotReady = false;
                }

                // Unlike InitialSync, the window decision is part of establishBaseline. When sync
                // is enabled, the baseline block further down therefore also runs in a tick that
                // starts a fresh competition baseline here.
                bool establishFreshCompetitionBaseline = ShouldEstablishCompetitionBaseline();
                bool establishBaseline = registryMissing || registryBelowAuthoritativeBaseline ||
                    !configuration.LastSnapshotReady || establishFreshCompetitionBaseline;

                if (registryMissing)
                {
                    // Persists the avatar timestamp, then waits one second instead of the poll
                    // interval.
                    SaveConfiguration();
                    RenderStatus("Ready", "Waiting for Tacticool", "No local profile snapshot is available yet.");
                    await Task.Delay(1000);
                    return;
                }

                // This upload runs whether or not sync is enabled.
                if (establishFreshCompetitionBaseline)
                {
                    RenderStatus("Synchronizing", "Registry synchronization",
                        "Tacticool closed the previous weekly session. Starting the new weekly XP baseline.");
                    DateTimeOffset attempt = DateTimeOffset.UtcNow;
                    // Never manual but flagged as a baseline, so SyncSnapshot skips its deferral
                    // and uploads at once.
                    await SyncSnapshot(snapshot, false, true);
                    TimeSpan elapsed = DateTimeOffset.UtcNow - attempt;
                    const int recoveryAttemptMs = 2000;
                    try
                    {
                        string coreJson = File.ReadAllText(coreDocumentsPath);
                        coreCompetitionId = CoreTextReader.Value(coreJson, "competitionId");
                        competitionBaselineWeekKey = CoreTextReader.Value(coreJson, "weekKey");
                    }
                    catch { }
                    // Same confirmation as in InitialSync: only a server competition id matching
                    // Core.txt marks the baseline ready. Otherwise the retry time below applies.
                    if (!string.IsNullOrWhiteSpace(coreCompetitionId) &&
                        string.Equals(configuration.LastCompetitionId, coreCompetitionId, StringComparison.Ordinal))
                    {
                        configuration.LastSnapshotReady = true;
                        competitionBaselineNeeded = false;
                    }
                    // Retry no earlier than 2000 ms after this attempt began, in server-estimated
                    // time, and always at least 1 ms ahead.
                    nextCompetitionBaselineAttemptAtMs = serverClockOffsetMs + UtcNowMilliseconds() +
                        (long)Math.Max(1, recoveryAttemptMs - elapsed.TotalMilliseconds);
                }
                else if (ShouldRefreshCompetitionSchedule())
                {
                    // Once the baseline window has ended, the cached dashboard is re-rendered at
                    // most every 15 s. That lets UpdateCompetitionBaselineState pick up the next
                    // window.
                    await RefreshDashboard();
                }

                // On the Profile view with sync on, a normal upload refreshes the stats, and
                // SyncSnapshot may defer it. With sync off, only the cached dashboard is shown.
                if (currentView == "Profile" && ShouldRefreshProfileStats())
                {
                    if (configuration.SyncEnabled)
                    {
                        await SyncSnapshot(snapshot, false, false);
                    }
                    else
                    {
                        await RefreshDashboard();
                    }
                }

                if (configuration.SyncEnabled)
                {
                    // The status text follows the first matching reason: totals moving backwards,
                    // then a new competition id, then any other reason for a baseline.
                    if (establishBaseline)
                    {
                        RenderStatus("Synchronizing", "Registry synchronization",
                            registryBelowAuthoritativeBaseline
                                ? "Local Tacticool totals moved backwards. Recovering the competition baseline before counting XP again."
                                : competitionIdentityChanged
                                    ? "Tacticool exposed a new weekly session. Starting a fresh weekly XP baseline."
                                    : "Publishing the current Tacticool totals as this WebView account's weekly baseline. The overlay will stay empty until the next increase.");
                        // Each baseline upload in a tick takes at least two seconds; if it
                        // returned after 500 ms, the tick waits another 1500 ms.
                        DateTimeOffset syncStarted = DateTimeOffset.UtcNow;
                        await SyncSnapshot(snapshot, false, true);
                        TimeSpan minimumElapsed = TimeSpan.FromSeconds(2) - (DateTimeOffset.UtcNow - syncStarted);
                        if (minimumElapsed > TimeSpan.Zero)
                        {
                            await Task.Delay(minimumElapsed);
                        }
                    }
                    else if (ShouldSyncSnapshot(snapshot))
                    {
                        // ShouldSyncSnapshot decides whether this snapshot is worth sending. The
                        // upload is neither manual nor a baseline, so it goes through
                        // SyncSnapshot's background deferral.
                        RenderStatus("Synchronizing", "Registry synchronization",
                            "Synchronizing with DorbeRio server.");
                        await SyncSnapshot(snapshot, false);
                    }
                }

                // Saved on every path that reaches the end, so the poll interval and avatar
                // timestamp persist.
                SaveConfiguration();
                await Task.Delay(delayMs);
            }
            catch (Exception exception)
            {
                // Any failure, including a rejected upload thrown by SyncSnapshot, waits three
                // seconds instead of the poll interval.
                isBackgroundSyncing = false;
                Log("Registry synchronization failed: " + exception);
                RenderStatus("Warning", "Synchronization stopped",
                    "Dashboard display continues; the next Registry check will retry.");
                await Task.Delay(3000);
            }
        }

        /// <summary>
        /// Handles the manual sync action. It is ignored while another manual sync runs or while
        /// stopping. The Stream view only refreshes stream status, and views other than Dashboard
        /// and Profile do nothing.
        /// </summary>
        private async Task ForceSync()
        {
            if (syncInProgress || stopping)
            {
                return;
            }
            if (currentView == "Stream")
            {
                await RefreshStreamStatus();
                return;
            }
            if (currentView != "Dashboard" && currentView != "Profile")
            {
                return;
            }
            // Set only after the view checks, so the stream refresh is not guarded by it; the
            // finally block clears it even when the sync fails.
            syncInProgress = true;
            try
            {
                RegistrySnapshot snapshot = await RegistryReader.ReadSnapshotAsync(configuration.ProfileName,
                    configuration.AvatarTimestamp);
                configuration.AvatarTimestamp = snapshot.AvatarTimestamp;
                bool establishBaseline = ShouldEstablishCompetitionBaseline();
                // Marked manual, so the background deferral in SyncSnapshot never applies. It is
                // sent as a baseline only while the server's baseline window allows an attempt.
                await SyncSnapshot(snapshot, true, establishBaseline);
                SaveConfiguration();
            }
            catch (Exception exception)
            {
                isBackgroundSyncing = false;
                Log("Manual synchronization failed: " + exception);
                // This warning is the last status shown for a failure and replaces any status
                // SyncSnapshot rendered before throwing.
                RenderStatus("Warning", "Manual sync failed",
                    "Dashboard remains active; Tacticool may currently be closed.");
            }
            finally
            {
                syncInProgress = false;
            }
        }

        /// <summary>
        /// Uploads one snapshot to /auth/profile and renders the result. Background uploads that
        /// are neither manual nor baseline first ask the bridge to defer. If Tacticool is still
        /// busy, the payload is queued in fields and the cached dashboard is shown instead. On a
        /// transport error it falls back to the cached dashboard, and it throws when the server
        /// rejects the upload or no cache exists. Only an accepted upload updates the stored totals
        /// and baseline state.
        /// </summary>
        private async Task SyncSnapshot(RegistrySnapshot snapshot, bool manual, bool competitionBaseline = false)
        {
            Dictionary<string, object> payload = AuthClient.BuildSnapshotPayload(snapshot, configuration, manual);
            // Client information is attached after the payload is built, overwriting any client
            // entry it already holds.
            payload["client"] = ClientInfo();
            if (competitionBaseline)
            {
                payload["competitionBaseline"] = true;
            }
            if (!manual && !competitionBaseline)
            {
                // Profile timestamp as it was when the payload was built, to be compared with the
                // value the bridge reports after its deferral.
                string stampBeforeSync = Text(payload, "tacticoolProfileTimestamp");
                DateTimeOffset startedAt = DateTimeOffset.UtcNow;
                const int deferredConnectorSyncSeconds = 8;
                // Passes 8 seconds as the deferral length to the bridge and reads back the
                // activity state it reports.
                Dictionary<string, object> deferred =
                    await bridge.RequestConnectorSync("background", deferredConnectorSyncSeconds);
                bool stillOfficialActivity = Bool(deferred, "activeHumanActivity");
                bool activityStateStale = Bool(deferred, "activityStateStale");
                // Counts as advanced only when the state is not stale, the reply carries a profile
                // timestamp, and that timestamp differs from the one before. A reply without the
                // key never counts as advanced.
                bool advancedDuringDeferral = !activityStateStale && deferred.ContainsKey("tacticoolProfileTimestamp") &&
                    !string.Equals(stampBeforeSync, Text(deferred, "tacticoolProfileTimestamp"),
                        StringComparison.Ordinal);

                // Queues instead of sending when activity continued and the profile moved on
                // during the deferral, or whenever the activity state was stale. The queued fields
                // keep the payload and the values read from it.
                if ((stillOfficialActivity && advancedDuringDeferral) || activityStateStale)
                {
                    backgroundWaitingForOfficialNetwork = true;
                    queuedBackgroundPayload = payload;
                    // The queued stamp is read from profileTimestamp, not from the
                    // tacticoolProfileTimestamp key compared above.
                    queuedBackgroundRegistryStamp = Text(payload, "profileTimestamp");
                    queuedBackgroundHasCompetitionPosition = Bool(payload, "hasCompetitionPosition");
                    queuedBackgroundXp7Total = Number(payload, "xp7Total");
                    queuedBackgroundSuccesses7Total = Number(payload, "successes7Total");
                    queuedBackgroundSurvival7BestSeconds = Number(payload, "survival7BestSeconds");
                    queuedBackgroundCompetitionRankedKills = Number(payload, "competitionRankedKills");
                    // Shows the last cached dashboard while waiting; a cache miss is only logged,
                    // and the view stays as it was.
                    Dictionary<string, object> cached = await bridge.CacheOnlyRequest("/auth/local-dashboard", null);
                    if (cached.ContainsKey(AuthBridge.TransportErrorKey))
                    {
                        Log("Cache-only dashboard display unavailable while Tacticool is busy: " +
                            Text(cached, AuthBridge.TransportErrorKey));
                    }
                    else
                    {
                        RenderDashboard(cached);
                    }
                    RenderStatus("Waiting", "Background check waiting",
                        "Tacticool is still busy; the snapshot will be sent on a later check.");
                    return;
                }
            }
            Dictionary<string, object> response = await bridge.Request("/auth/profile", payload);
            // A transport failure is not an error while a cached dashboard exists: the cache is
            // rendered with a warning and nothing about the upload is recorded. Without any cache,
            // the exception goes to the caller's catch.
            if (response.ContainsKey(AuthBridge.TransportErrorKey))
            {
                Dictionary<string, object> cached = await bridge.CacheOnlyRequest("/auth/local-dashboard", null);
                if (cached.ContainsKey(AuthBridge.TransportErrorKey))
                {
                    throw new InvalidOperationException(
                        "DorbeRio server unavailable and no local dashboard cache exists.");
                }
                // A baseline attempt still takes the week key from the cache and stores it, while
                // LastSnapshotReady and the totals stay unchanged.
                if (competitionBaseline)
                {
                    competitionBaselineWeekKey = Text(cached, "weekKey");
                    configuration.LastCompetitionBaselineWeekKey = competitionBaselineWeekKey;
                }
                RenderDashboard(cached);
                RenderStatus("Warning", "Server unavailable",
                    "Displaying last known dashboard; Registry data will synchronize when connectivity returns.");
                return;
            }
            // A reply without ok set to true is a rejection. The reply is logged and a status is
            // shown, then the exception hands control to the caller's catch, which shows its own
            // warning.
            if (!Bool(response, "ok"))
            {
                Log("Profile upload rejected: " + json.Serialize(response));
                RenderStatus("Warning", "Registry evidence rejected",
                    "Server validation failed; local dashboard remains active.");
                throw new InvalidOperationException("Profile upload rejected.");
            }
            // The accepted totals become the reference that the baseline rules compare against.
            configuration.LastSyncUnixMs = snapshot.CapturedAt * 1000L;
            configuration.LastSuccessTotal = snapshot.Successes.Total;
            configuration.LastXpTotal = snapshot.Exp.Total;
            configuration.LastKills = snapshot.Kills;
            // For a baseline, the stored competition id comes from the competitionBaseline object
            // in the reply. InitialSync and RegistryTick compare it with Core.txt to decide
            // whether the baseline is established.
            if (competitionBaseline)
            {
                configuration.LastCompetitionBaselineWeekKey = competitionBaselineWeekKey;
                configuration.LastSnapshotReady = true;
                configuration.LastCompetitionId = Text(Dict(response, "competitionBaseline"), "competitionId");
            }
            // Renders the local snapshot first, then the server dashboard. RenderDashboard also
            // refreshes the baseline state and persists configuration.
            RenderLocalSnapshot(snapshot, null);
            SetConnection("LIVE & CONNECTED", "is-online");
            SetSyncStatus("", "LIVE");
            RenderDashboard(response);
        }

        /// <summary>
        /// Re-renders from the bridge's cache-only request; a transport error is logged and leaves
        /// the current view untouched.
        /// </summary>
        private async Task RefreshDashboard()
        {
            Dictionary<string, object> dashboard =
                await bridge.CacheOnlyRequest("/auth/local-dashboard", null);
            if (dashboard.ContainsKey(AuthBridge.TransportErrorKey))
            {
                Log("Cached dashboard refresh failed: " + Text(dashboard, AuthBridge.TransportErrorKey));
                return;
            }
            RenderDashboard(dashboard);
        }

        /// <summary>
        /// Loads a manifest resource as a frozen bitmap, or returns null when no resource has that
        /// name. OnLoad reads the whole stream during EndInit, which is needed because the stream
        /// is disposed when the using block ends. Freeze makes the image usable from any thread.
        /// </summary>
        private static BitmapImage LoadEmbeddedImage(string resourceName)
        {
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Extracts the bundled fonts and creates the body and display font families from them. Any
        /// failure is logged by message only and leaves bodyFont and displayFont as they were.
        /// </summary>
        private void PrepareEmbeddedFonts()
        {
            try
            {
                // The folder name includes CurrentVersion, so each version extracts into its own
                // folder, and an existing folder with non-empty files is reused.
                string directory = Path.Combine(dataDirectory, "Fonts-" + CurrentVersion);
                Directory.CreateDirectory(directory);
                ExtractEmbeddedResource("DorbeRio.Fonts.Inter.ttf", Path.Combine(directory, "Inter.ttf"));
                ExtractEmbeddedResource("DorbeRio.Fonts.BarlowCondensed-Regular.ttf",
                    Path.Combine(directory, "BarlowCondensed-Regular.ttf"));
                ExtractEmbeddedResource("DorbeRio.Fonts.BarlowCondensed-Bold.ttf",
                    Path.Combine(directory, "BarlowCondensed-Bold.ttf"));
                ExtractEmbeddedResource("DorbeRio.Fonts.BarlowCondensed-Black.ttf",
                    Path.Combine(directory, "BarlowCondensed-Black.ttf"));
                // The trailing separator makes the base URI a folder, so ./#Inter resolves to font
                // files inside it. The part after # is the family name, not a file name.
                Uri baseUri = new Uri(directory + Path.DirectorySeparatorChar, UriKind.Absolute);
                bodyFont = new FontFamily(baseUri, "./#Inter");
                displayFont = new FontFamily(baseUri, "./#Barlow Condensed");
            }
            catch (Exception exception)
            {
                Log("Embedded fonts: " + exception.Message);
            }
        }

        /// <summary>
        /// Writes a manifest resource to disk unless a non-empty file is already there. A
        /// zero-length file is overwritten because FileMode.Create truncates it. A missing resource
        /// throws, which PrepareEmbeddedFonts catches and logs.
        /// </summary>
        private static void ExtractEmbeddedResource(string resourceName, string targetPath)
        {
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0)
            {
                return;
            }
            using (Stream stream =
                   System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Missing embedded font resource " + resourceName + ".");
                }
                using (FileStream output = new FileStream(targetPath, FileMode.Create, FileAccess.Write,
                    FileShare.Read))
                {
                    stream.CopyTo(output);
                }
            }
        }

        /// <summary>
        /// Walks the visual tree from root and assigns fonts. TextBlocks tagged DisplayFont in any
        /// letter case, or holding the two-line headline, get displayFont, and other TextBlocks get
        /// bodyFont. A few headings also get fixed sizes by exact text, and Controls get bodyFont.
        /// Only children already in the visual tree are reached, so content that is not yet
        /// templated or loaded is skipped.
        /// </summary>
        private void ApplyHomepageFonts(DependencyObject root)
        {
            if (root == null)
            {
                return;
            }
            TextBlock text = root as TextBlock;
            if (text != null)
            {
                // The Tag is converted to a string with invariant culture, so a null Tag becomes
                // an empty string and never matches.
                bool display = string.Equals(Convert.ToString(text.Tag, System.Globalization.CultureInfo.InvariantCulture),
                    "DisplayFont", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(text.Text, "DORBERIO.\nONE APP.", StringComparison.Ordinal);
                text.FontFamily = display ? displayFont : bodyFont;
                if (string.Equals(text.Text, "YOUR DASHBOARD", StringComparison.Ordinal))
                {
                    text.FontSize = 13;
                }
                else if (string.Equals(text.Text, "DORBERIO OVERVIEW", StringComparison.Ordinal))
                {
                    text.FontSize = 30;
                }
                else if (string.Equals(text.Text, "YOUR TACTICOOL STATS", StringComparison.Ordinal))
                {
                    text.FontSize = 14;
                }
                else if (string.Equals(text.Text, "COMMUNITY BATTLE", StringComparison.Ordinal) ||
                    string.Equals(text.Text, "MONTHLY LEADERBOARD", StringComparison.Ordinal))
                {
                    text.FontSize = 17;
                }
                else if (string.Equals(text.Text, "BATTLE POSITION", StringComparison.Ordinal) ||
                    string.Equals(text.Text, "MONTHLY POSITION", StringComparison.Ordinal))
                {
                    text.FontSize = 13;
                }
            }

            // A TextBlock is not a Control, so an element gets either this branch or the one
            // above, never both.
            Control control = root as Control;
            if (control != null)
            {
                control.FontFamily = bodyFont;
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int index = 0; index < count; index++)
            {
                ApplyHomepageFonts(VisualTreeHelper.GetChild(root, index));
            }
        }

        /// <summary>
        /// Sends the stream status request through the bridge and renders whatever comes back,
        /// transport-error replies included.
        /// </summary>
        private async Task RefreshStreamStatus()
        {
            RenderStreamStatus(await bridge.Request("/auth/stream/status", null));
        }

        /// <summary>
        /// Renders a full dashboard reply and must run on the UI thread; from another thread it
        /// re-enters itself through a blocking Dispatcher.Invoke. Besides the UI, it updates the
        /// stored profile name, the competition baseline state, the server clock offset and the
        /// player rows, then saves configuration.
        /// </summary>
        private void RenderDashboard(Dictionary<string, object> dashboard)
        {
            if (!window.Dispatcher.CheckAccess())
            {
                window.Dispatcher.Invoke(() => RenderDashboard(dashboard));
                return;
            }

            Dictionary<string, object> profile = Dict(dashboard, "profile");
            string name = Text(profile, "name");
            // An empty name leaves the stored profile name and the name labels unchanged, though
            // the avatar is still set.
            if (name.Length > 0)
            {
                configuration.ProfileName = name;
                Find<TextBlock>("UserNameText").Text = name.ToUpperInvariant();
                Find<TextBlock>("WelcomeNameText").Text = name.ToUpperInvariant() + " OVERVIEW";
            }
            SetAvatar(Find<Image>("SidebarAvatarImage"), Find<TextBlock>("SidebarAvatarFallback"), name,
                Text(profile, "avatar"));

            Dictionary<string, object> weekly = Dict(dashboard, "weekly");
            Dictionary<string, object> week = Dict(weekly, "week");
            // Runs for every rendered dashboard, and it is how the tick loops learn the server
            // clock offset and the baseline window.
            UpdateCompetitionBaselineState(dashboard);
            Find<TextBlock>("WeekLabelText").Text = Text(week, "startDate") + " — " + Text(week, "endDate");

            Dictionary<string, object> rewards = Dict(weekly, "rewards");
            IList<object> xpRewards = List(rewards, "xp");
            // Prize labels keyed by place: XP rewards go in first, then enabled extra rewards are
            // put in front of them. Place 1 with 500 XP and an extra reward titled Skin gives Skin
            // + 500 XP. Entries with a place or amount of zero or below are dropped, and a later
            // XP entry for the same place replaces an earlier one.
            Dictionary<int, string> prizeByPlace = new Dictionary<int, string>();
            foreach (object rewardValue in xpRewards)
            {
                Dictionary<string, object> reward = AsDict(rewardValue);
                int place = Int(reward, "place");
                int amount = Int(reward, "xp");
                if (place > 0 && amount > 0)
                {
                    prizeByPlace[place] = amount.ToString("N0") + " XP";
                }
            }
            foreach (object rewardValue in List(rewards, "extraRewards"))
            {
                Dictionary<string, object> reward = AsDict(rewardValue);
                int place = Int(reward, "place");
                string title = Text(reward, "title");
                if (place > 0 && title.Length > 0 && Bool(reward, "enabled"))
                {
                    string existing;
                    prizeByPlace.TryGetValue(place, out existing);
                    prizeByPlace[place] = title +
                        (string.IsNullOrWhiteSpace(existing) ? "" : " + " + existing);
                }
            }
            // Sorted by place and joined, giving for example #1  Skin + 500 XP   ·   #2  300 XP;
            // with no entries the loading text is shown.
            List<string> prizes = prizeByPlace.OrderBy(item => item.Key)
                .Select(item => "#" + item.Key + "  " + item.Value).ToList();
            Find<TextBlock>("PrizeText").Text = prizes.Count > 0 ? string.Join("   ·   ", prizes)
                : "Community Battle prizes loading";

            // The same place map labels the weekly participant rows.
            RenderWeeklyRows(List(weekly, "participants"), prizeByPlace);
            RenderOwnWeekly(Dict(weekly, "viewer"));

            Dictionary<string, object> monthly = Dict(dashboard, "monthly");
            RenderMonthlyRows(List(monthly, "rows"));
            Dictionary<string, object> monthlyViewer = Dict(monthly, "viewer");
            // An empty monthly viewer object leads to placeholders that ask the user to connect
            // YouTube.
            if (monthlyViewer.Count > 0)
            {
                Find<TextBlock>("SidebarXpText").Text = Int(monthlyViewer, "points").ToString("N0") + " XP";
                Find<TextBlock>("SidebarMonthlyRankText").Text =
                    "#" + Int(monthlyViewer, "rank") + " MONTHLY";
                Find<TextBlock>("MonthlyRankText").Text = "#" + Int(monthlyViewer, "rank");
                Find<TextBlock>("MonthlyScoreText").Text = Int(monthlyViewer, "points").ToString("N0") + " XP";
                Find<TextBlock>("MonthlyTodayPersonalText").Text =
                    Int(monthlyViewer, "todayXp").ToString("N0") + " XP TODAY";
                Find<TextBlock>("MonthlyOwnText").Text = "YOUR RANK  #" + Int(monthlyViewer, "rank") +
                    "  ·  " + Int(monthlyViewer, "points").ToString("N0") + " XP";
            }
            else
            {
                Find<TextBlock>("SidebarXpText").Text = "XP NOT LINKED";
                Find<TextBlock>("SidebarMonthlyRankText").Text = "NO MONTHLY RANK";
                Find<TextBlock>("MonthlyRankText").Text = "—";
                Find<TextBlock>("MonthlyScoreText").Text = "MONTHLY RANK UNAVAILABLE";
                Find<TextBlock>("MonthlyTodayPersonalText").Text = "CONNECT YOUR YOUTUBE ACCOUNT";
                Find<TextBlock>("MonthlyOwnText").Text = "CONNECT YOUTUBE TO SHOW YOUR RANK";
            }
            RenderGiveaway(Dict(dashboard, "giveaway"));
            Dictionary<string, object> players = Dict(dashboard, "players");
            // Stored so that RenderPlayerDirectory can re-filter on search without another
            // request.
            publicPlayerRows = List(players, "rows");
            Find<TextBlock>("PlayerCountText").Text = Int(players, "count").ToString("N0") + " APP PLAYERS";
            RenderPlayerDirectory();

            Dictionary<string, object> sync = Dict(dashboard, "sync");
            RenderTodayTotals(dashboard, sync);
            Dictionary<string, object> dailyReward = Dict(sync, "reward");
            // The reward line is only changed when the sync object carries a reward. A claimed
            // reward wins over an awarded amount, which wins over the pending text, and an amount
            // of zero or less is shown as 400.
            if (dailyReward.Count > 0)
            {
                int awarded = Int(dailyReward, "awarded");
                bool claimed = Bool(dailyReward, "claimed");
                int rewardAmount = Int(dailyReward, "amount");
                if (rewardAmount <= 0)
                {
                    rewardAmount = 400;
                }
                Find<TextBlock>("RewardText").Text = claimed
                    ? "DAILY " + rewardAmount.ToString("N0") + " XP ALREADY CLAIMED"
                    : awarded > 0
                        ? "+" + awarded.ToString("N0") + " XP EARNED TODAY"
                        : rewardAmount.ToString("N0") + " XP RESERVED — ACCOUNT LINK PENDING";
            }
            Dictionary<string, object> device = Dict(dashboard, "device");
            // lastSyncAt is in Unix milliseconds and is shown as local HH:mm:ss; zero or a missing
            // value shows the pending text.
            long lastSync = Long(device, "lastSyncAt");
            Find<TextBlock>("LastSyncText").Text = lastSync > 0
                ? "LAST SYNC  " + DateTimeOffset.FromUnixTimeMilliseconds(lastSync).LocalDateTime.ToString("HH:mm:ss")
                : "FIRST SYNC PENDING";
            SaveConfiguration();
        }

        private static long UtcNowMilliseconds()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Local UTC time shifted by the offset learned from the last dashboard that carried
        /// serverNow.
        /// </summary>
        private long EstimatedServerNowMilliseconds()
        {
            return UtcNowMilliseconds() + serverClockOffsetMs;
        }

        /// <summary>
        /// Reads the server clock and baseline window from a dashboard reply. A serverNow of
        /// 1,000,500 against a local 1,000,000 sets the offset to 500 ms, and a missing or zero
        /// serverNow keeps the old offset. Without a competitionBaseline object, baseline attempts
        /// are disabled.
        /// </summary>
        private void UpdateCompetitionBaselineState(Dictionary<string, object> dashboard)
        {
            long serverNow = Long(dashboard, "serverNow");
            if (serverNow > 0)
            {
                serverClockOffsetMs = serverNow - UtcNowMilliseconds();
            }

            Dictionary<string, object> baseline = Dict(dashboard, "competitionBaseline");
            if (baseline.Count == 0)
            {
                competitionBaselineEnabled = false;
                competitionBaselineNeeded = false;
                return;
            }

            string weekKey = Text(baseline, "weekKey");
            // A new week key clears both timers, so an attempt and a schedule refresh become
            // possible at once for the new week.
            if (!string.Equals(competitionBaselineWeekKey, weekKey, StringComparison.Ordinal))
            {
                competitionBaselineWeekKey = weekKey;
                nextCompetitionBaselineAttemptAtMs = 0;
                nextCompetitionScheduleRefreshAtMs = 0;
            }
            competitionBaselineEnabled = Bool(baseline, "enabled");
            competitionBaselineNeeded = Bool(baseline, "needed");
            // Negative times are clamped to zero; a zero start disables attempts, and a zero end
            // disables schedule refreshes.
            competitionBaselineStartAtMs = Math.Max(0, Long(baseline, "startAt"));
            competitionBaselineEndAtMs = Math.Max(0, Long(baseline, "endAt"));
        }

        /// <summary>
        /// True only when the server enabled and requested a baseline, the server-estimated time
        /// lies in the half-open range from start to end, and the retry time set after the last
        /// attempt has passed. A zero end makes the window empty.
        /// </summary>
        private bool ShouldEstablishCompetitionBaseline()
        {
            if (!competitionBaselineEnabled || !competitionBaselineNeeded)
            {
                return false;
            }
            long estimatedServerNow = EstimatedServerNowMilliseconds();
            return competitionBaselineStartAtMs > 0 &&
                estimatedServerNow >= competitionBaselineStartAtMs &&
                estimatedServerNow < competitionBaselineEndAtMs &&
                estimatedServerNow >= nextCompetitionBaselineAttemptAtMs;
        }

        /// <summary>
        /// Has a side effect: a true result also sets the next allowed refresh time below. Before
        /// the end time, or with no end time, it returns false.
        /// </summary>
        private bool ShouldRefreshCompetitionSchedule()
        {
            if (competitionBaselineEndAtMs <= 0)
            {
                return false;
            }
            long estimatedServerNow = EstimatedServerNowMilliseconds();
            if (estimatedServerNow < competitionBaselineEndAtMs ||
                estimatedServerNow < nextCompetitionScheduleRefreshAtMs)
            {
                return false;
            }
            // Retry every 15 s at most after the official boundary. After the server
            // publishes the next baseline, the refresh naturally stops.
            nextCompetitionScheduleRefreshAtMs = estimatedServerNow + 15000;
            return true;
        }

        /// <summary>
        /// Fills the giveaway card. The status is lower-cased for the comparisons with scheduled
        /// and ended and upper-cased for display. An unavailable giveaway shows the pending text
        /// whatever its status.
        /// </summary>
        private void RenderGiveaway(Dictionary<string, object> giveaway)
        {
            bool available = Bool(giveaway, "available");
            string status = Text(giveaway, "status").ToLowerInvariant();
            string title = Text(giveaway, "title");
            string description = Text(giveaway, "description");
            string prize = Text(giveaway, "prize");
            long endsAt = Long(giveaway, "endsAt");
            long startsAt = Long(giveaway, "startsAt");

            currentGiveawayUrl = Text(giveaway, "href");
            // An empty or whitespace href falls back to the default giveaway page.
            if (string.IsNullOrWhiteSpace(currentGiveawayUrl))
            {
                currentGiveawayUrl = "https://dorberio.example/giveaway.html";
            }
            Find<TextBlock>("GiveawayStatusText").Text = !available ? "NEXT DROP PENDING" : status.ToUpperInvariant();
            Find<TextBlock>("GiveawayTitleText").Text = string.IsNullOrWhiteSpace(title)
                ? "No active Giveaway" : title;
            Find<TextBlock>("GiveawayDescriptionText").Text = string.IsNullOrWhiteSpace(description)
                ? "The next DorbeRio Giveaway will appear here automatically." : description;
            Find<TextBlock>("GiveawayPrizeText").Text = string.IsNullOrWhiteSpace(prize)
                ? "REWARD TO BE ANNOUNCED" : prize.ToUpperInvariant();
            SetGiveawayImage(Text(giveaway, "image"));
            Find<TextBlock>("GiveawayEntriesText").Text = Int(giveaway, "participantCount").ToString("N0");
            Find<TextBlock>("GiveawayWinnersText").Text = Int(giveaway, "winnerCount").ToString("N0");
            bool joined = Bool(giveaway, "joined");
            // Joined is checked before ended, so a joined user sees ENTRY CONFIRMED even after the
            // giveaway has ended.
            Find<TextBlock>("GiveawayJoinedText").Text = joined ? "ENTRY CONFIRMED"
                : status == "ended" ? "ENTRY CLOSED" : "NOT ENTERED YET";
            Find<TextBlock>("GiveawayJoinedText").Foreground = Brush(joined ? "#FF60E4D2" : "#FFF5C65C");
            // A scheduled giveaway counts down to its start, and any other status counts down to
            // its end.
            long timerTarget = status == "scheduled" ? startsAt : endsAt;
            Find<TextBlock>("GiveawayCountdownText").Text = FormatGiveawayTime(timerTarget, status);
            Find<Button>("GiveawayOpenButton").Content =
                status == "ended" ? "VIEW RESULTS" : joined ? "VIEW GIVEAWAY" : "ENTER GIVEAWAY";
        }

        /// <summary>
        /// Adds an Image over the giveaway artwork placeholder. It relies on the prize TextBlock
        /// sitting in a StackPanel inside a Grid. With any other layout it returns without setting
        /// giveawayImage, which turns SetGiveawayImage into a no-op. Each call adds another Image
        /// to the grid.
        /// </summary>
        private void PrepareGiveawayArtwork()
        {
            TextBlock prizeText = Find<TextBlock>("GiveawayPrizeText");
            StackPanel textPanel = prizeText.Parent as StackPanel;
            Grid panel = textPanel == null ? null : textPanel.Parent as Grid;
            if (panel == null)
            {
                return;
            }
            // The first element in row 1 of that grid is taken as the fallback artwork, and it may
            // be null.
            giveawayImageFallback = panel.Children.OfType<FrameworkElement>().FirstOrDefault(child =>
                Grid.GetRow(child) == 1);
            giveawayImage = new Image
            {
                Stretch = Stretch.Uniform,
                Margin = new Thickness(8, 20, 8, 20),
                Visibility = Visibility.Collapsed
            };
            Grid.SetRow(giveawayImage, 1);
            // Z-index 2 draws the image above the fallback in the same row; it stays collapsed
            // until a bitmap has loaded.
            Panel.SetZIndex(giveawayImage, 2);
            panel.Children.Add(giveawayImage);
        }

        /// <summary>
        /// Shows a downloaded giveaway image or the fallback. The view is reset to the fallback
        /// first, so a rejected source or a failed download never leaves an older image showing.
        /// </summary>
        private void SetGiveawayImage(string source)
        {
            if (giveawayImage == null)
            {
                return;
            }
            giveawayImage.Source = null;
            giveawayImage.Visibility = Visibility.Collapsed;
            if (giveawayImageFallback != null)
            {
                giveawayImageFallback.Visibility = Visibility.Visible;
            }
            Uri uri;
            // Only absolute https URLs on the DorbeRio host are loaded. Any other source keeps the
            // fallback.
            if (!Uri.TryCreate(source, UriKind.Absolute, out uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, "dorberio.example", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            try
            {
                BitmapImage bitmap = new BitmapImage();
                // Handlers are attached before EndInit so that download events raised after
                // initialization are not missed.
                bitmap.DownloadCompleted += (sender, args) =>
                {
                    giveawayImage.Visibility = Visibility.Visible;
                    if (giveawayImageFallback != null)
                    {
                        giveawayImageFallback.Visibility = Visibility.Collapsed;
                    }
                };
                bitmap.DownloadFailed += (sender, args) =>
                {
                    giveawayImage.Visibility = Visibility.Collapsed;
                    if (giveawayImageFallback != null)
                    {
                        giveawayImageFallback.Visibility = Visibility.Visible;
                    }
                };
                bitmap.BeginInit();
                bitmap.UriSource = uri;
                bitmap.CacheOption = BitmapCacheOption.Default;
                bitmap.EndInit();
                // A bitmap that is already decoded after EndInit, for example from the cache, may
                // raise no download event, so it is shown right away.
                if (!bitmap.IsDownloading && bitmap.PixelWidth > 0)
                {
                    giveawayImage.Visibility = Visibility.Visible;
                    if (giveawayImageFallback != null)
                    {
                        giveawayImageFallback.Visibility = Visibility.Collapsed;
                    }
                }
                giveawayImage.Source = bitmap;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats the giveaway countdown from Unix milliseconds. For a giveaway that is not
        /// scheduled, 2 days 5 h 7 min 40 s before the end gives CLOSES IN  2D  05H  07M. Seconds
        /// are dropped, and the day part is left out below one day. Past times give STARTING NOW
        /// for scheduled and ENDED for others, and a missing time gives ENDED or the
        /// to-be-announced text.
        /// </summary>
        private static string FormatGiveawayTime(long timestamp, string status)
        {
            if (timestamp <= 0)
            {
                return status == "ended" ? "ENDED" : "DATE TO BE ANNOUNCED";
            }
            TimeSpan remaining = DateTimeOffset.FromUnixTimeMilliseconds(timestamp) - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return status == "scheduled" ? "STARTING NOW" : "ENDED";
            }
            int days = (int)Math.Floor(remaining.TotalDays);
            string prefix = status == "scheduled" ? "STARTS IN  " : "CLOSES IN  ";
            return prefix + (days > 0 ? days + "D  " : "") + remaining.Hours.ToString("00") + "H  " +
                remaining.Minutes.ToString("00") + "M";
        }

        /// <summary>
        /// Rebuilds the player list from publicPlayerRows filtered by the search box, matching name
        /// and publicId regardless of case, then shows details. Details go to the row whose
        /// publicId equals selectedPlayerId, looked up among all rows rather than only the matching
        /// ones. If no row matches that id, the first matching row is used.
        /// </summary>
        private void RenderPlayerDirectory()
        {
            // Returns when the window or the list panel is not available yet.
            if (window == null || Find<StackPanel>("PlayerListPanel") == null)
            {
                return;
            }
            string search = Find<TextBox>("PlayerSearchBox").Text.Trim();
            StackPanel panel = Find<StackPanel>("PlayerListPanel");
            panel.Children.Clear();
            Dictionary<string, object> selectedRow = null;
            int visible = 0;
            foreach (object objectRow in publicPlayerRows)
            {
                Dictionary<string, object> row = AsDict(objectRow);
                if (row.Count == 0)
                {
                    continue;
                }
                string identity = Text(row, "name") + " " + Text(row, "publicId");
                if (search.Length > 0 &&
                    identity.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                if (selectedRow == null)
                {
                    selectedRow = row;
                }
                panel.Children.Add(CreatePlayerButton(row));
                visible++;
            }
            Find<TextBlock>("PlayerSearchResultText").Text = visible.ToString("N0")
                + (visible == 1 ? " PLAYER" : " PLAYERS");
            // With no matches, the list shows a message that depends on whether a search is
            // active, and the details are cleared.
            if (visible == 0)
            {
                panel.Children.Add(CreateEmptyRow(search.Length > 0
                    ? "No player matches your search."
                    : "No public app player stats are available yet."));
                ClearPlayerDetails();
                return;
            }
            Dictionary<string, object> current = null;
            foreach (object rowValue in publicPlayerRows)
            {
                Dictionary<string, object> row = AsDict(rowValue);
                if (Text(row, "publicId") == selectedPlayerId)
                {
                    current = row;
                    break;
                }
            }
            ShowPlayerDetails(current ?? selectedRow);
        }

        /// <summary>
        /// Builds one list row with name and publicId on the left and kills and win rate on the
        /// right. The win rate uses invariant two decimals, so 53.456 shows as 53.46% WR. The row
        /// whose publicId equals selectedPlayerId gets the highlight background.
        /// </summary>
        private Button CreatePlayerButton(Dictionary<string, object> row)
        {
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel identity = new StackPanel();
            identity.Children.Add(Label(Text(row, "name"), "#FFF4F7F8", 13, FontWeights.Black));
            identity.Children.Add(Label(Text(row, "publicId"), "#FF718087", 9, FontWeights.Bold));
            StackPanel stats = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            stats.Children.Add(Label(Int(row, "kills").ToString("N0") + " KILLS", "#FF60E4D2", 10,
                FontWeights.Black));
            stats.Children.Add(Label(Number(row, "winRate").ToString("0.00",
                System.Globalization.CultureInfo.InvariantCulture) + "% WR", "#FF718087", 9, FontWeights.Bold));
            Grid.SetColumn(identity, 0);
            Grid.SetColumn(stats, 1);
            content.Children.Add(identity);
            content.Children.Add(stats);
            Button button = new Button
            {
                Content = content,
                Tag = row,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Text(row, "publicId") == selectedPlayerId ? Brush("#FF1B2630") : Brushes.Transparent,
                BorderBrush = Brush("#22FFFFFF"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 11, 12, 11)
            };
            // The row dictionary travels in Tag. After its details are shown, the whole list is
            // rebuilt so the highlight follows selectedPlayerId as ShowPlayerDetails left it.
            button.Click += (sender, args) =>
            {
                Dictionary<string, object> selected = (sender as Button).Tag as Dictionary<string, object>;
                ShowPlayerDetails(selected);
                RenderPlayerDirectory();
            };
            return button;
        }
    }
}
