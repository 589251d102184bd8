/*
 * Reads the game's account records from the current user's registry key, where each value named
 * with an "Account" prefix holds a UTF-8 JSON object, and turns one of them into a
 * RegistrySnapshot. Read is strict: it throws when the key or every account is missing, and it
 * picks the latest login. ReadSnapshotAsync runs on a pool thread, prefers the account matching
 * the stored profile name, also picks up the DelayCode value, and stamps four sections with
 * millisecond times. Parse checks the fields, groups weapon kills into categories, and hashes the
 * main totals, so the same stats read at different times give the same Hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DorbeRio.TacticoolConnector
{
    internal static class RegistryReader
    {
        /// <summary>
        /// Raises the length limit to 16 * 1024 * 1024 characters and allows nesting 100 levels
        /// deep, so large account objects still deserialize.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 100 };
        private const string RegistryPath = @"Software\Panzerdog\Tacticool";

        public static RegistrySnapshot Read()
        {
            Dictionary<string, object> active = null;
            DateTimeOffset bestTime = DateTimeOffset.MinValue;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
            {
                if (key == null) throw new InvalidOperationException("Tacticool Registry data is not available yet. Start the game once, then try again.");
                // The prefix test ignores case, so "account1" and "ACCOUNT_2" both count.
                foreach (string name in key.GetValueNames().Where(name => name.StartsWith("Account", StringComparison.OrdinalIgnoreCase)))
                {
                    // Any value that fails to read or deserialize is skipped, so one corrupt
                    // record does not hide the others.
                    try
                    {
                        Dictionary<string, object> account = ReadAccount(key, name);
                        if (account == null) continue;
                        DateTimeOffset time = LoginTime(account);
                        // Only a strictly later login replaces the current pick, so ties keep the
                        // first account read. An account with no parseable date gets MinValue and
                        // is kept only when nothing beats it.
                        if (active == null || time > bestTime) { active = account; bestTime = time; }
                    }
                    catch { }
                }
                if (active == null) throw new InvalidOperationException("No readable Tacticool Account Registry entry was found.");
                // Errors from Parse are not caught here and reach the caller.
                return Parse(active);
            }
        }

        /// <summary>
        /// Reads the Registry off the UI thread for the polling passes. A missing key or no
        /// readable Account value gives a snapshot whose four section timestamps are 0; a stored
        /// account named profileName (ignoring case) wins over the latest login.
        /// </summary>
        public static Task<RegistrySnapshot> ReadSnapshotAsync(string profileName, long avatarTimestamp)
        {
            return Task.Run(() =>
            {
                List<Dictionary<string, object>> accounts = new List<Dictionary<string, object>>();
                string delayCode = "";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
                {
                    // A missing key gives an empty name list rather than an exception, and the
                    // method falls through to the empty-snapshot return.
                    foreach (string name in key == null ? new string[0] : key.GetValueNames())
                    {
                        // When several values start with "DelayCode", the last one enumerated
                        // wins.
                        if (name.StartsWith("DelayCode", StringComparison.OrdinalIgnoreCase)) delayCode = ValueText(key.GetValue(name));
                        if (!name.StartsWith("Account", StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            Dictionary<string, object> account = ReadAccount(key, name);
                            if (account != null) accounts.Add(account);
                        }
                        catch { }
                    }
                }
                // No account was read. Weapons and Hash stay null here, and the zero section
                // timestamps are what mark the result as empty.
                if (accounts.Count == 0) return new RegistrySnapshot { DelayCode = delayCode, AvatarTimestamp = avatarTimestamp };
                // The first account in registry order whose name matches wins. Otherwise the
                // latest login wins, and the stable sort keeps the earlier account on ties.
                Dictionary<string, object> active = accounts.FirstOrDefault(account => string.Equals(Text(account, "_name"), profileName, StringComparison.OrdinalIgnoreCase))
                    ?? accounts.OrderByDescending(LoginTime).First();
                RegistrySnapshot snapshot = Parse(active);
                // CapturedAt is in Unix seconds, so it is scaled to milliseconds to match the
                // login time. For example, 1000 s becomes 1000000 ms.
                long captured = snapshot.CapturedAt * 1000L;
                DateTimeOffset login = LoginTime(active);
                // The Profile section uses the login time when it parses, and falls back to the
                // capture time otherwise.
                snapshot.Profile = new RegistrySection { Timestamp = login == DateTimeOffset.MinValue ? captured : login.ToUnixTimeMilliseconds() };
                snapshot.Successes = new RegistrySection { Timestamp = captured, Total = snapshot.Wins };
                snapshot.Exp = new RegistrySection { Timestamp = captured, Total = snapshot.Experience };
                snapshot.Global = new RegistrySection { Timestamp = captured, Total = snapshot.Matches };
                snapshot.DelayCode = delayCode;
                snapshot.AvatarTimestamp = avatarTimestamp;
                return snapshot;
            });
        }

        /// <summary>
        /// The advertised poll delay in whole seconds; 0 for empty, negative or unparsable text.
        /// </summary>
        public static int ParsePollDelayCode(string code)
        {
            int seconds;
            // NumberStyles.Integer allows surrounding whitespace and a sign, so " 30 " gives 30.
            // "0", "-5", "abc" and "" all give 0.
            return int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds) && seconds > 0 ? seconds : 0;
        }

        private static Dictionary<string, object> ReadAccount(RegistryKey key, string name)
        {
            // Only binary values are used. A string or DWORD value fails the byte[] cast, and
            // fewer than 2 bytes counts as no record.
            byte[] raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as byte[];
            if (raw == null || raw.Length < 2) return null;
            return Json.DeserializeObject(ValueText(raw)) as Dictionary<string, object>;
        }

        private static string ValueText(object value)
        {
            byte[] raw = value as byte[];
            // Byte data is decoded as UTF-8 with trailing NUL characters removed, and any other
            // value type is converted with the invariant culture.
            return raw != null ? Encoding.UTF8.GetString(raw).TrimEnd('\0').Trim() : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        private static DateTimeOffset LoginTime(Dictionary<string, object> account)
        {
            DateTimeOffset time;
            // A date written without an offset is taken as UTC. Text that fails to parse gives
            // MinValue, which ranks lowest.
            if (!DateTimeOffset.TryParse(Text(account, "_lastLoginDate"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time)) time = DateTimeOffset.MinValue;
            return time;
        }

        private static RegistrySnapshot Parse(Dictionary<string, object> account)
        {
            // Rows map a weapon class id to its (kills, deaths) pair. Only the first row per id is
            // kept, and later duplicates are ignored.
            Dictionary<int, Tuple<long, long>> rows = new Dictionary<int, Tuple<long, long>>();
            object rawWeaponStats;
            // A present but non-array value becomes an empty list through ToList, which then fails
            // the emptiness check below.
            if (!account.TryGetValue("_weaponStats", out rawWeaponStats)) throw new InvalidOperationException("Tacticool weapon statistics are missing.");
            foreach (object value in ToList(rawWeaponStats))
            {
                Dictionary<string, object> row = value as Dictionary<string, object>;
                if (row == null) continue;
                object weaponValue;
                Dictionary<string, object> weaponClass = row.TryGetValue("weaponClass", out weaponValue) ? weaponValue as Dictionary<string, object> : null;
                if (weaponClass == null) continue;
                // Ids of 0 or less are skipped, and a missing _value throws.
                int id = (int)Number(weaponClass, "_value", true);
                if (id > 0 && !rows.ContainsKey(id)) rows[id] = Tuple.Create(Number(row, "kills"), Number(row, "deaths"));
            }
            if (rows.Count == 0) throw new InvalidOperationException("Tacticool weapon statistics are empty.");
            // Several categories add up more than one class id, for example sniperRifle sums 2 and
            // 13. Absent ids add 0. The four account-level kill counters use the default required
            // flag, so a missing one throws.
            Dictionary<string, long> weapons = new Dictionary<string, long>
            {
                { "smg", Sum(rows, 3) }, { "shotgun", Sum(rows, 5) }, { "assaultRifle", Sum(rows, 4) },
                { "sniperRifle", Sum(rows, 2, 13) }, { "machinegun", Sum(rows, 6) }, { "prototypes", Sum(rows, 7, 9, 10, 19) },
                { "runover", Number(account, "_vehicleKills") }, { "explosive", Number(account, "_explosiveKills") },
                { "physics", Number(account, "_physicsKills") }, { "melee", Number(account, "_meleeKills") }
            };
            // Matches, kills and wins are required. Level, rating, experience, assists and match
            // time fall back to 0. Deaths are the sum of the weapon rows, while Kills comes from
            // _totalKills.
            RegistrySnapshot snapshot = new RegistrySnapshot
            {
                Name = Text(account, "_name"), PublicId = Text(account, "_publicId").ToUpperInvariant(), CountryCode = Text(account, "_countryCode").ToUpperInvariant(),
                Level = Number(account, "_level", false), Rating = Number(account, "_rating", false), Experience = Number(account, "_experience", false),
                Matches = Number(account, "_matchesCount", true), Kills = Number(account, "_totalKills", true), Wins = Number(account, "_winsCount", true),
                Assists = Number(account, "_assists", false), MatchTime = Number(account, "_totalMatchTime", false), Deaths = rows.Values.Sum(row => row.Item2),
                Weapons = weapons, CapturedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };
            // A Public ID shorter than 2 characters rejects the account.
            if (snapshot.PublicId.Length < 2) throw new InvalidOperationException("The active Tacticool account has no Public ID.");
            if (snapshot.Wins > snapshot.Matches) throw new InvalidOperationException("Tacticool Registry wins exceed matches.");
            // Name, level, rating, experience, assists, match time and capture time are left out,
            // so changes to them do not change Hash. An example of the material is
            // "AB|10|50|40|3|assaultRifle:5|explosive:0|…", with weapon keys sorted.
            string material = snapshot.PublicId + "|" + snapshot.Matches + "|" + snapshot.Kills + "|" + snapshot.Deaths + "|" + snapshot.Wins + "|" + string.Join("|", weapons.OrderBy(pair => pair.Key).Select(pair => pair.Key + ":" + pair.Value).ToArray());
            // Produces 64 lowercase hex characters with no separators.
            using (SHA256 sha = SHA256.Create()) snapshot.Hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "").ToLowerInvariant();
            return snapshot;
        }

        private static long Sum(Dictionary<int, Tuple<long, long>> rows, params int[] ids)
        {
            // Adds kills (Item1) for the listed ids that are present. For example, ids 2 and 13
            // with 4 and 6 kills give 10.
            return ids.Where(rows.ContainsKey).Sum(id => rows[id].Item1);
        }

        private static string Text(Dictionary<string, object> source, string key)
        {
            object value;
            if (!source.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }

        private static long Number(Dictionary<string, object> source, string key, bool required = true)
        {
            object value;
            long parsed;
            // A missing, null, non-integer or negative value throws when required is true, and
            // gives 0 otherwise.
            if (!source.TryGetValue(key, out value) || value == null || !long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) || parsed < 0) {
                if (required) throw new InvalidOperationException("Tacticool Registry field " + key + " is missing or invalid.");
                return 0;
            }
            return parsed;
        }

        /// <summary>
        /// Accepts an array either as object[] or as ArrayList. Any other value gives an empty
        /// list.
        /// </summary>
        internal static IList<object> ToList(object value)
        {
            object[] items = value as object[];
            if (items != null) return items;
            ArrayList list = value as ArrayList;
            return list != null ? list.Cast<object>().ToList() : new List<object>();
        }
    }
}
