/*
 * Turns dictionary-shaped data and registry snapshots into WPF visuals: the selected player card,
 * the local totals with today's increments, the weekly and monthly leaderboards, and the
 * connection, sync and update-ready indicators. Leaderboard rows are built in code, each through
 * CreateWebsiteRankingRow, which calls CreateAvatar, SetAvatar, Label and Brush, and are placed
 * into named elements looked up with Find. Shared state includes selectedPlayerId, window,
 * bodyFont and updateMenu. RenderLocalSnapshot, SetConnection and SetSyncStatus re-invoke
 * themselves on the window's dispatcher when called from another thread. The other methods touch
 * controls directly, so callers must already be on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.IO;

namespace DorbeRio.TacticoolConnector
{
    internal sealed partial class ConnectorController
    {
        private void ShowPlayerDetails(Dictionary<string, object> row)
        {
            // A null or empty row resets the card to its placeholder state instead of showing
            // zeros, and clears selectedPlayerId so no stale ID survives.
            if (row == null || row.Count == 0) { ClearPlayerDetails(); return; }
            selectedPlayerId = Text(row, "publicId");
            // A blank name falls back to a generic label. The name is read twice, once for the
            // test and once for display.
            Find<TextBlock>("PlayerNameText").Text = string.IsNullOrWhiteSpace(Text(row, "name")) ? "OPERATOR" : Text(row, "name").ToUpperInvariant();
            Find<TextBlock>("PlayerIdText").Text = string.IsNullOrWhiteSpace(selectedPlayerId) ? "TACTICOOL ID NOT SHARED" : "TACTICOOL ID  " + selectedPlayerId;
            Find<TextBlock>("PlayerKillsText").Text = Int(row, "kills").ToString("N0");
            Find<TextBlock>("PlayerMatchesText").Text = Int(row, "matches").ToString("N0");
            Find<TextBlock>("PlayerDeathsText").Text = Int(row, "deaths").ToString("N0");
            Find<TextBlock>("PlayerWinsText").Text = Int(row, "wins").ToString("N0");
            Find<TextBlock>("PlayerWinRateText").Text = Number(row, "winRate").ToString("0.00", CultureInfo.InvariantCulture) + "%";
            var updated = Long(row, "updatedAt");
            // updatedAt is read as Unix milliseconds. Zero or a negative value is taken to mean
            // the player has never synced. Otherwise it is shown in local time with invariant
            // month names, uppercased.
            Find<TextBlock>("PlayerUpdatedText").Text = updated <= 0 ? "AWAITING FIRST APP SYNC" : "UPDATED  " + DateTimeOffset.FromUnixTimeMilliseconds(updated).LocalDateTime.ToString("dd MMM · HH:mm", CultureInfo.InvariantCulture).ToUpperInvariant();

            var weapons = Dict(row, "weapons");
            var panel = Find<WrapPanel>("PlayerWeaponsPanel");
            // Cells are rebuilt from scratch on every call, so a previous player's weapon cells
            // never remain.
            panel.Children.Clear();
            // The fixed key list sets both the order and the set of cells: exactly ten cells are
            // drawn even when the weapons dictionary lacks a key, and keys in the data that are
            // not in this list are never shown.
            foreach (var key in new[] { "smg", "shotgun", "assaultRifle", "sniperRifle", "machinegun", "prototypes", "runover", "explosive", "physics", "melee" })
            {
                var cell = new Border { Width = 174, Background = Brush("#FF0C1218"), BorderBrush = Brush("#28FFFFFF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(12,10,12,10), Margin = new Thickness(0,0,10,10) };
                var body = new StackPanel();
                body.Children.Add(Label(WeaponLabel(key).ToUpperInvariant(), "#FF718087", 9, FontWeights.Bold));
                // The kill count uses the current culture's group separator (N0), so 12345 appears
                // as "12,345" under an English culture.
                body.Children.Add(Label(Int(weapons, key).ToString("N0") + " KILLS", "#FFF4F7F8", 15, FontWeights.Black));
                cell.Child = body; panel.Children.Add(cell);
            }
        }

        private void ClearPlayerDetails()
        {
            // Clearing selectedPlayerId here keeps it consistent with the placeholder card that
            // ShowPlayerDetails shows for an empty row.
            selectedPlayerId = "";
            Find<TextBlock>("PlayerNameText").Text = "SELECT A PLAYER";
            Find<TextBlock>("PlayerIdText").Text = "Public app statistics will appear here.";
            // All five stat fields get the same dash placeholder. PlayerUpdatedText is emptied
            // separately below.
            foreach (var id in new[] { "PlayerKillsText", "PlayerMatchesText", "PlayerDeathsText", "PlayerWinsText", "PlayerWinRateText" }) Find<TextBlock>(id).Text = "—";
            Find<TextBlock>("PlayerUpdatedText").Text = "";
            Find<WrapPanel>("PlayerWeaponsPanel").Children.Clear();
        }

        private static string WeaponLabel(string key)
        {
            // Only the three camel-case or run-together keys need explicit labels. ToTitleCase
            // cannot split them, so "assaultRifle" would come out as "Assaultrifle".
            switch (key)
            {
                case "assaultRifle": return "Assault Rifle";
                case "sniperRifle": return "Sniper Rifle";
                case "machinegun": return "Machine Gun";
                // Single-word keys are title-cased, for example "smg" becomes "Smg" and "melee"
                // becomes "Melee". ShowPlayerDetails then uppercases the result anyway.
                default: return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(key);
            }
        }

        private void RenderLocalSnapshot(RegistrySnapshot current, RegistrySnapshot before)
        {
            // Invoke is synchronous, so a background caller waits until the UI thread has rendered
            // before it continues.
            if (!window.Dispatcher.CheckAccess()) { window.Dispatcher.Invoke(() => RenderLocalSnapshot(current, before)); return; }
            Find<TextBlock>("MatchesText").Text = current.Matches.ToString("N0");
            Find<TextBlock>("KillsText").Text = current.Kills.ToString("N0");
            Find<TextBlock>("WinsText").Text = current.Wins.ToString("N0");
            // The win rate is computed locally rather than read from the snapshot. For example, 3
            // wins in 8 matches gives 37.50%. Zero matches shows 0.00% and avoids a division by
            // zero.
            Find<TextBlock>("WinRateText").Text = current.Matches > 0 ? ((double)current.Wins / current.Matches * 100).ToString("0.00", CultureInfo.InvariantCulture) + "%" : "0.00%";
            Find<TextBlock>("TacticoolAccountText").Text = current.Name.ToUpperInvariant() + "  ·  " + current.PublicId;
            var delta = Find<TextBlock>("MatchDeltaText");
            // Each delta is clamped at zero, so a snapshot with lower counts shows "+0" rather
            // than a negative. For example, going from 10 to 12 matches shows "+2 MATCHES". With
            // no previous snapshot the earlier delta text is left unchanged.
            if (before != null && delta != null) delta.Text = "+" + Math.Max(0, current.Matches - before.Matches) + " MATCHES   +" + Math.Max(0, current.Kills - before.Kills) + " KILLS   +" + Math.Max(0, current.Wins - before.Wins) + " WINS";
        }

        private void RenderTodayTotals(Dictionary<string, object> dashboard, Dictionary<string, object> sync)
        {
            var today = Dict(dashboard, "today");
            // The dashboard's today block takes priority. The sync payload's today block is used
            // only when the dashboard's has no entries.
            if (today.Count == 0) today = Dict(sync, "today");
            var matches = Math.Max(0, Long(today, "matches"));
            var kills = Math.Max(0, Long(today, "kills"));
            var wins = Math.Max(0, Long(today, "wins"));
            var rate = Number(today, "winRate");
            // A reported rate of zero or below is replaced by wins/matches×100 when there are
            // matches. For example, 2 wins in 5 matches gives 40, shown as "(40.00%)".
            if (rate <= 0 && matches > 0) rate = (double)wins / matches * 100;
            Find<TextBlock>("MatchesTodayText").Text = "(+" + matches.ToString("N0") + ")";
            Find<TextBlock>("KillsTodayText").Text = "(+" + kills.ToString("N0") + ")";
            Find<TextBlock>("WinsTodayText").Text = "(+" + wins.ToString("N0") + ")";
            // The rate is clamped at zero again because a negative reported rate with zero matches
            // skips the recalculation above.
            Find<TextBlock>("WinRateTodayText").Text = "(" + Math.Max(0, rate).ToString("0.00", CultureInfo.InvariantCulture) + "%)";
        }

        private void RenderOwnWeekly(Dictionary<string, object> viewer)
        {
            // An empty viewer means there is no weekly standing yet, so all three fields get
            // onboarding text and nothing is read.
            if (viewer.Count == 0) { Find<TextBlock>("OwnRankText").Text = "—"; Find<TextBlock>("OwnScoreText").Text = "Your first synchronized baseline is ready for the Community Battle."; Find<TextBlock>("OwnStatsText").Text = "PLAY A MATCH TO START CLIMBING"; return; }
            // Progress may be nested under "progress" or stored flat on the viewer itself. Both
            // shapes are accepted.
            var row = Dict(viewer, "progress"); if (row.Count == 0) row = viewer;
            // A zero rank in the progress block falls back to a top-level rank on the viewer. If
            // both are zero, a dash is shown instead of "#0".
            var rank = Int(row, "rank"); if (rank == 0) rank = Int(viewer, "rank");
            Find<TextBlock>("OwnRankText").Text = rank > 0 ? "#" + rank : "—";
            Find<TextBlock>("OwnScoreText").Text = Int(row, "score").ToString("N0") + " POINTS";
            Find<TextBlock>("OwnStatsText").Text = Int(row, "weeklyMatches") + " MATCHES   ·   " + Int(row, "weeklyKills") + " KILLS   ·   " + Int(row, "weeklyWins") + " WINS";
        }

        private void RenderWeeklyRows(IList<object> rows, IDictionary<int, string> rewards)
        {
            var panel = Find<StackPanel>("WeeklyRows");
            panel.Children.Clear();
            int shown = 0;
            // At most ten non-empty rows are rendered, and empty entries do not count toward the
            // ten. Iteration continues past the limit but adds nothing. The displayed rank comes
            // from each row's "rank" field, not from its position in the list.
            foreach (var value in rows)
            {
                var row = AsDict(value);
                if (row.Count == 0 || shown >= 10) continue;
                shown++;
                var prizeRank = Int(row, "prizeRank");
                // A reward badge appears only when prizeRank is positive and the rewards map has
                // that key. Otherwise the empty string suppresses the badge.
                var reward = prizeRank > 0 && rewards != null && rewards.TryGetValue(prizeRank, out var found) ? found : "";
                var matches = Int(row, "weeklyMatches");
                var kills = Int(row, "weeklyKills");
                var wins = Int(row, "weeklyWins");
                var rate = Number(row, "weeklyWinRate");
                // Same fallback as the daily total: a missing or zero weekly win rate is derived
                // from wins and matches, shown here with one decimal.
                if (rate <= 0 && matches > 0) rate = (double)wins / matches * 100;
                var source = "Total matches " + matches.ToString("N0") + "  ·  Total kills " + kills.ToString("N0") + "  ·  Wins " + wins.ToString("N0") + "  ·  Win rate " + rate.ToString("0.0", CultureInfo.InvariantCulture) + "%";
                // The update line may be empty when the row carries no usable timestamp, and
                // CreateWebsiteRankingRow then omits it.
                var updated = WeeklyPlayerUpdateCopy(row);
                panel.Children.Add(CreateWebsiteRankingRow(Int(row, "rank"), Text(row, "name"), Text(row, "avatar"), Int(row, "score").ToString("N0"), "POINTS", source, reward, false, updated));
            }
            // The empty-state row is added only when no row was rendered at all, for example when
            // every entry was empty.
            if (shown == 0) panel.Children.Add(CreateEmptyRow("The Community Battle ranking starts after confirmed match progress."));
        }

        private void RenderMonthlyRows(IList<object> rows)
        {
            var panel = Find<StackPanel>("MonthlyRows");
            panel.Children.Clear();
            int shown = 0;
            foreach (var value in rows)
            {
                var row = AsDict(value);
                if (row.Count == 0 || shown >= 10) continue;
                shown++;
                var today = Int(row, "todayXp");
                var detail = today > 0 ? "+" + today.ToString("N0") + " XP TODAY" : "0 XP TODAY";
                // Monthly rows pass the "XP today" text as valueLabel, so it sits under the XP
                // value on the right rather than in the detail line. The reward comes straight
                // from the row, not from a prize-rank lookup.
                panel.Children.Add(CreateWebsiteRankingRow(Int(row, "rank"), Text(row, "name"), Text(row, "avatar"), Int(row, "points").ToString("N0") + " XP", detail, "", Text(row, "reward"), true, ""));
            }
            if (shown == 0) panel.Children.Add(CreateEmptyRow("Monthly leaderboard is reconnecting."));
        }

        private Border CreateWebsiteRankingRow(int rank, string name, string avatar, string value, string valueLabel, string detail, string reward, bool monthly, string updateCopy)
        {
            // The monthly flag switches the color scheme of the divider, score and labels. Only
            // the bottom border is drawn, which gives a divider between stacked rows.
            var shell = new Border { BorderBrush = Brush(monthly ? "#253A6265" : "#253F2730"), BorderThickness = new Thickness(0,0,0,1), Padding = new Thickness(0,13,0,13) };
            var grid = new Grid();
            // The four columns hold the rank (44 wide), the avatar (46 wide), the name block
            // (which takes the remaining width) and the score (sized to its content).
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Ranks 1, 2 and 3 each get their own color. Every other rank, including 0 or negative
            // values, shares one color.
            var rankColor = rank == 1 ? "#FFFFC13D" : rank == 2 ? "#FFB9D8E6" : rank == 3 ? "#FFE29B6B" : "#FF80939C";
            var rankText = Label("#" + rank, rankColor, 19, FontWeights.Black); rankText.VerticalAlignment = VerticalAlignment.Center;
            var avatarView = CreateAvatar(name, avatar, 36);
            var body = new StackPanel();
            var titleLine = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            var playerName = Label(string.IsNullOrWhiteSpace(name) ? "Operator" : name, "#FFF4F7F8", 15.5, FontWeights.Black);
            titleLine.Children.Add(playerName);
            if (!string.IsNullOrWhiteSpace(reward))
            {
                var rewardBadge = Label(reward, "#FFFFC13D", 10.5, FontWeights.Black);
                rewardBadge.Margin = new Thickness(9, 4, 0, 0);
                titleLine.Children.Add(rewardBadge);
            }
            body.Children.Add(titleLine);
            if (!string.IsNullOrWhiteSpace(updateCopy))
            {
                // Update lines mentioning a screenshot, in any case, are colored differently from
                // app-sync lines. The check is a text search on the final copy, so an explicit
                // label containing that word also triggers it.
                var isScreenshot = updateCopy.IndexOf("SCREENSHOT", StringComparison.OrdinalIgnoreCase) >= 0;
                var updateText = Label(updateCopy, isScreenshot ? "#FFFF8A9A" : "#FF60E4D2", 10.5, FontWeights.Black);
                updateText.Margin = new Thickness(0, 4, 8, 0);
                body.Children.Add(updateText);
            }
            if (!string.IsNullOrWhiteSpace(detail))
            {
                var details = Label(detail, monthly ? "#FF76AAB3" : "#FF91AAB3", 10.5, FontWeights.SemiBold);
                details.Margin = new Thickness(0, 4, 8, 0);
                body.Children.Add(details);
            }
            var score = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            var scoreText = Label(value, monthly ? "#FF50E5D2" : "#FFFFC13D", 17, FontWeights.Black);
            scoreText.HorizontalAlignment = HorizontalAlignment.Right;
            score.Children.Add(scoreText);
            if (!string.IsNullOrWhiteSpace(valueLabel))
            {
                var scoreLabel = Label(valueLabel, monthly ? "#FF5E9098" : "#FF8B747B", 8.5, FontWeights.Black);
                scoreLabel.HorizontalAlignment = HorizontalAlignment.Right;
                scoreLabel.Margin = new Thickness(0, 2, 0, 0);
                score.Children.Add(scoreLabel);
            }
            // Children are positioned by column index only, and all of them share the grid's
            // single row.
            Grid.SetColumn(rankText, 0); Grid.SetColumn(avatarView, 1); Grid.SetColumn(body, 2); Grid.SetColumn(score, 3);
            grid.Children.Add(rankText); grid.Children.Add(avatarView); grid.Children.Add(body); grid.Children.Add(score);
            shell.Child = grid;
            return shell;
        }

        private static string WeeklyPlayerUpdateCopy(Dictionary<string, object> row)
        {
            // The candidate keys are tried in order, and the first one that yields a positive
            // timestamp wins. No timestamp means no update line at all.
            var timestamp = FirstTimestampMilliseconds(row, "lastStatsUpdateAt", "lastUpdateAt", "latestUpdate", "updatedAt", "lastUploadAt", "lastSyncAt");
            if (timestamp <= 0) return "";
            var source = FirstText(row, "lastStatsUpdateSource", "updateSource", "latestUpdateSource", "lastUpdateSource", "source");
            var explicitLabel = FirstText(row, "updateLabel", "lastUpdateLabel", "latestUpdateLabel");
            var s = source.ToLowerInvariant();
            // An explicit label overrides source detection. Otherwise the source is matched
            // case-insensitively, and the app-sync words are tested first, so a source such as
            // "app upload" becomes "APP SYNC", not "SCREENSHOT UPLOAD". An unrecognized or empty
            // source gives "STATS UPDATE".
            var label = !string.IsNullOrWhiteSpace(explicitLabel) ? explicitLabel.Trim().ToUpperInvariant() : (s.Contains("connector") || s.Contains("registry") || s.Contains("app") || s.Contains("sync") ? "APP SYNC" : (s.Contains("screenshot") || s.Contains("upload") || s.Contains("manual") ? "SCREENSHOT UPLOAD" : "STATS UPDATE"));
            // A leading "LAST " is stripped because the return line adds its own prefix. For
            // example, the explicit label "last app sync" becomes "APP SYNC" and finally reads
            // "LAST APP SYNC  ·  …" rather than repeating "LAST".
            if (label.StartsWith("LAST ", StringComparison.OrdinalIgnoreCase)) label = label.Substring(5).Trim();
            var date = DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
            var now = DateTime.Now;
            string time;
            // The time part is relative to the local calendar: the same date shows "TODAY ·
            // HH:mm", the previous date shows "YESTERDAY", the same year drops the year, and other
            // years include it.
            if (date.Date == now.Date) time = "TODAY · " + date.ToString("HH:mm", CultureInfo.InvariantCulture);
            else if (date.Date == now.Date.AddDays(-1)) time = "YESTERDAY · " + date.ToString("HH:mm", CultureInfo.InvariantCulture);
            else if (date.Year == now.Year) time = date.ToString("dd MMM · HH:mm", CultureInfo.InvariantCulture).ToUpperInvariant();
            else time = date.ToString("dd MMM yyyy · HH:mm", CultureInfo.InvariantCulture).ToUpperInvariant();
            return "LAST " + label + "  ·  " + time;
        }

        private static string FirstText(Dictionary<string, object> source, params string[] keys)
        {
            if (source == null || keys == null) return "";
            foreach (var key in keys)
            {
                var value = Text(source, key);
                // Whitespace-only values are skipped like missing ones, so a later key can still
                // supply the text.
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }

        private static long FirstTimestampMilliseconds(Dictionary<string, object> source, params string[] keys)
        {
            if (source == null || keys == null) return 0;
            foreach (var key in keys)
            {
                // Missing or null keys are skipped, and a value that parses neither as a number
                // nor as a date also falls through to the next key.
                if (!source.TryGetValue(key, out object raw) || raw == null) continue;
                var text = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim();
                if (long.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out long numeric) && numeric > 0)
                    return numeric < 100000000000 ? numeric * 1000 : numeric;
                // Non-numeric text is tried as a date string. A string without an offset is taken
                // as UTC because of AssumeUniversal.
                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                    return parsed.ToUnixTimeMilliseconds();
            }
            return 0;
        }

        private Border CreateAvatar(string name, string avatar, double size)
        {
            var layer = new Grid();
            // The initials font scales with the avatar size but never goes below 10. A size-36
            // avatar gives about 12.24.
            var fallback = Label(Initials(name), "#FFB9C7CD", Math.Max(10, size * .34), FontWeights.Black);
            fallback.HorizontalAlignment = HorizontalAlignment.Center; fallback.VerticalAlignment = VerticalAlignment.Center; fallback.TextTrimming = TextTrimming.None;
            var image = new Image { Stretch = Stretch.UniformToFill, Visibility = Visibility.Collapsed };
            layer.Children.Add(fallback);
            // The image is added after the fallback so it draws on top. The two visibilities are
            // toggled by SetAvatar.
            layer.Children.Add(image);
            // The corner radius is half the size, and together with ClipToBounds this makes the
            // avatar a circle.
            var border = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = Brush("#FF152129"), BorderBrush = Brush("#3D60E4D2"), BorderThickness = new Thickness(1), ClipToBounds = true, Child = layer, VerticalAlignment = VerticalAlignment.Center };
            SetAvatar(image, fallback, name, avatar);
            return border;
        }

        private void SetAvatar(Image image, TextBlock fallback, string name, string avatar)
        {
            if (image == null || fallback == null) return;
            // The initials state is set up front, so every early return and every failure leaves
            // initials visible and no image.
            fallback.Text = Initials(name);
            fallback.Visibility = Visibility.Visible;
            image.Source = null;
            image.Visibility = Visibility.Collapsed;
            // Only absolute https URLs are loaded. Relative, http, file or malformed values keep
            // the initials.
            if (!Uri.TryCreate(avatar, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return;
            try
            {
                var bitmap = new BitmapImage();
                // IgnoreImageCache makes WPF fetch the image again rather than reuse a cached
                // decode of the same URI.
                bitmap.BeginInit(); bitmap.UriSource = uri; bitmap.CacheOption = BitmapCacheOption.Default; bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache; bitmap.EndInit();
                bitmap.DownloadCompleted += (_, __) => { image.Visibility = Visibility.Visible; fallback.Visibility = Visibility.Collapsed; };
                bitmap.DownloadFailed += (_, __) => { image.Visibility = Visibility.Collapsed; fallback.Visibility = Visibility.Visible; };
                // The image is shown immediately, on the assumption that the load will succeed. If
                // the download fails, the DownloadFailed handler switches back to the initials.
                image.Source = bitmap; image.Visibility = Visibility.Visible; fallback.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        private static string Initials(string name)
        {
            // A blank name gets a fixed three-letter placeholder instead of initials.
            if (string.IsNullOrWhiteSpace(name)) return "CTV";
            var parts = name.Trim().Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "CTV";
            // With several words, the first letters of the first and last word are used, split on
            // space, underscore and hyphen. For example, "red_fox-one" gives "RO".
            if (parts.Length > 1) return (parts[0].Substring(0,1) + parts[parts.Length - 1].Substring(0,1)).ToUpperInvariant();
            // A single word gives its first two letters, or one letter if the word is a single
            // character. For example, "alpha" gives "AL" and "x" gives "X".
            return parts[0].Substring(0, Math.Min(2, parts[0].Length)).ToUpperInvariant();
        }

        private Border CreateEmptyRow(string text)
        {
            return new Border { Padding = new Thickness(0,22,0,22), Child = Label(text, "#FF77858D", 12, FontWeights.SemiBold) };
        }

        private TextBlock Label(string text, string color, double size, FontWeight weight)
        {
            // Every label uses the shared bodyFont and trims overflow with an ellipsis.
            // CreateAvatar turns trimming off for its initials.
            return new TextBlock { Text = text, Foreground = Brush(color), FontFamily = bodyFont, FontSize = size, FontWeight = weight, TextTrimming = TextTrimming.CharacterEllipsis };
        }

        private static Brush Brush(string value)
        {
            // The value is parsed as an "#AARRGGBB" color string, and each call creates a new
            // brush.
            return (Brush)new BrushConverter().ConvertFromString(value);
        }

        private void SetConnection(string text, string state)
        {
            if (!window.Dispatcher.CheckAccess()) { window.Dispatcher.Invoke(() => SetConnection(text, state)); return; }
            Find<TextBlock>("ConnectionText").Text = text;
            // The state string is stored on the pill's Tag, while the visible text is set
            // separately above.
            Find<Border>("ConnectionPill").Tag = state;
        }

        private void SetSyncStatus(string text, string mode)
        {
            if (!window.Dispatcher.CheckAccess()) { window.Dispatcher.Invoke(() => SetSyncStatus(text, mode)); return; }
            var status = Find<TextBlock>("SyncStatusText");
            status.Text = text;
            // Blank status text collapses the element rather than leaving an empty gap.
            status.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
            var modeText = Find<TextBlock>("SyncModeText");
            // The mode "LIVE", in any case, is hidden. Any other mode text is shown, and a blank
            // mode also collapses.
            modeText.Text = string.Equals(mode, "LIVE", StringComparison.OrdinalIgnoreCase) ? "" : mode;
            modeText.Visibility = string.IsNullOrWhiteSpace(modeText.Text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private Dictionary<string, object> ClientInfo()
        {
            return new Dictionary<string, object>
            {
                ["version"] = CurrentVersion,
                ["os"] = Environment.OSVersion.VersionString,
                ["architecture"] = Environment.Is64BitOperatingSystem ? "x64" : "x86",
                ["sessionStartedAt"] = sessionStartedAt
            };
        }

        /// <summary>
        /// Accepts an update URL only if it is absolute https on host dorberio.com with no user
        /// info, on the default or 443 port, and its path is exactly one of the two setup files.
        /// Anything else throws rather than returning null, so callers must catch.
        /// </summary>
        private static Uri ValidateUpdateUri(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(uri.Host, "dorberio.com", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrEmpty(uri.UserInfo) ||
                ((!uri.IsDefaultPort && uri.Port != 443) ||
                 (!string.Equals(uri.AbsolutePath, "/downloads/DorbeRio-Tacticool-Connector-Setup.exe", StringComparison.Ordinal) &&
                  !string.Equals(uri.AbsolutePath, "/downloads/DorbeRio-App-Setup.exe", StringComparison.Ordinal))))
                throw new InvalidOperationException("The update package location is not trusted.");
            return uri;
        }

        private static string FileSha256(string path)
        {
            // The whole file is streamed through SHA-256 and returned as 64 lowercase hex
            // characters without dashes. A missing or locked file throws from File.OpenRead.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private void ShowUpdateReady(UpdateRelease release)
        {
            // This method touches controls and the tray without a dispatcher check, so it must be
            // called on the UI thread.
            Find<Border>("UpdateBanner").Visibility = Visibility.Visible;
            Find<TextBlock>("UpdateText").Text = "DORBERIO " + release.Version + " IS READY";
            Find<Button>("UpdateButton").Content = "RESTART & UPDATE";
            // The tray menu entry is optional. When updateMenu is null, only the banner and the
            // tray message announce the update.
            if (updateMenu != null)
            {
                updateMenu.Text = "Install DorbeRio " + release.Version;
                updateMenu.Visible = true;
            }
            ShowTrayMessage("DorbeRio update ready", "Version " + release.Version + " was downloaded and is ready to install.");
        }
    }
}
