/*
 * Exercises RegistryReader against the current user's Registry key, which TacticoolRegistry fills
 * and removes. The tests cover picking the newest login, summing weapon groups, refusing bad data,
 * filling the snapshot sections and parsing the poll delay code. All tests share one xUnit
 * collection, so they do not run in parallel with each other over that single key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace DorbeRio.TacticoolConnector.Tests
{
    [Collection("Tacticool Registry")]
    public class RegistryReaderTests
    {
        [Fact]
        public void ReadTakesTheNewestLoginAndSumsItsWeaponGroups()
        {
            using (TacticoolRegistry registry = new TacticoolRegistry())
            {
                // The two accounts differ only in name and last login date.
                registry.Write("Account_h1", TacticoolRegistry.Account("Older", "2025-01-01T10:00:00Z"));
                registry.Write("Account_h2", TacticoolRegistry.Account("Newer", "2026-06-01T10:00:00Z"));

                RegistrySnapshot snapshot = RegistryReader.Read();

                Assert.Equal("Newer", snapshot.Name);
                // The fixture stores ab12, so the test requires Read to upper-case the public id.
                Assert.Equal("AB12", snapshot.PublicId);
                // Of the fixture's weapon kills 40, 5 and 7, only 40 + 5 makes 45, so two weapon
                // entries fall into one group. The expected deaths of 6 is 3 + 2 + 1.
                Assert.Equal(45, snapshot.Weapons["sniperRifle"]);
                Assert.Equal(7, snapshot.Weapons["smg"]);
                Assert.Equal(2, snapshot.Weapons["explosive"]);
                Assert.Equal(6, snapshot.Deaths);
                // The hash is 64 characters long and equal across two reads of unchanged data, and
                // it must differ once _totalKills goes from 50 to 51.
                Assert.Equal(64, snapshot.Hash.Length);
                Assert.Equal(snapshot.Hash, RegistryReader.Read().Hash);

                Dictionary<string, object> played = TacticoolRegistry.Account("Newer", "2026-06-01T10:00:00Z");
                played["_totalKills"] = 51;
                registry.Write("Account_h2", played);
                Assert.NotEqual(snapshot.Hash, RegistryReader.Read().Hash);
            }
        }

        [Theory]
        [InlineData("no key")]
        [InlineData("wins above matches")]
        [InlineData("no kills")]
        [InlineData("no weapon statistics")]
        public void ReadRefusesMissingOrInconsistentData(string fault)
        {
            using (TacticoolRegistry registry = new TacticoolRegistry())
            {
                Dictionary<string, object> account = TacticoolRegistry.Account("Fox", "2026-06-01T10:00:00Z");
                // 11 wins against the fixture's 10 matches is the inconsistent case.
                if (fault == "wins above matches") account["_winsCount"] = 11;
                if (fault == "no kills") account.Remove("_totalKills");
                if (fault == "no weapon statistics") account["_weaponStats"] = new object[0];
                registry.Write("Account_h1", account);
                // Removing the key after writing leaves nothing to read at all.
                if (fault == "no key") TacticoolRegistry.Remove();

                Assert.Throws<InvalidOperationException>(() => RegistryReader.Read());
            }
        }

        [Fact]
        public async Task ReadSnapshotAsyncWithoutAnAccountGivesZeroTimestamps()
        {
            // With no key at all, the async reader must still return a snapshot, with every
            // section timestamp 0.
            TacticoolRegistry.Remove();
            RegistrySnapshot absent = await RegistryReader.ReadSnapshotAsync("", 0);
            Assert.Equal(0, absent.Profile.Timestamp + absent.Successes.Timestamp + absent.Exp.Timestamp + absent.Global.Timestamp);

            using (TacticoolRegistry registry = new TacticoolRegistry())
            {
                // An unreadable account still lets the delay code and the passed avatar timestamp
                // through.
                registry.WriteText("Account_h1", "not json");
                registry.WriteText("DelayCode_h3", "5");

                RegistrySnapshot unreadable = await RegistryReader.ReadSnapshotAsync("Fox", 7);

                Assert.Equal(0, unreadable.Profile.Timestamp + unreadable.Successes.Timestamp + unreadable.Exp.Timestamp + unreadable.Global.Timestamp);
                Assert.Equal("5", unreadable.DelayCode);
                Assert.Equal(7, unreadable.AvatarTimestamp);
            }
        }

        [Fact]
        public async Task ReadSnapshotAsyncPrefersTheStoredProfileAndFillsItsSections()
        {
            using (TacticoolRegistry registry = new TacticoolRegistry())
            {
                Dictionary<string, object> fox = TacticoolRegistry.Account("Fox", "2025-01-01T10:00:00Z");
                fox["_winsCount"] = 3;
                registry.Write("Account_h1", fox);
                registry.Write("Account_h2", TacticoolRegistry.Account("Newer", "2026-06-01T10:00:00Z"));
                registry.WriteText("DelayCode_h3", "12");

                // Lower-case fox must still pick the stored Fox account, although Newer logged in
                // later.
                RegistrySnapshot snapshot = await RegistryReader.ReadSnapshotAsync("fox", 7);

                Assert.Equal("Fox", snapshot.Name);
                // Profile.Timestamp is the account's last login date in Unix milliseconds.
                Assert.Equal(DateTimeOffset.Parse("2025-01-01T10:00:00Z").ToUnixTimeMilliseconds(), snapshot.Profile.Timestamp);
                // The Successes, Exp and Global totals match the fixture's 3 wins, 900 experience
                // and 10 matches.
                Assert.Equal(3, snapshot.Successes.Total);
                Assert.Equal(900, snapshot.Exp.Total);
                Assert.Equal(10, snapshot.Global.Total);
                // Exp is stamped with the capture time, which is CapturedAt in seconds times 1000.
                Assert.Equal(snapshot.CapturedAt * 1000, snapshot.Exp.Timestamp);
                Assert.Equal("12", snapshot.DelayCode);
                Assert.Equal(7, snapshot.AvatarTimestamp);
                // A name with no stored account falls back to the newest login.
                Assert.Equal("Newer", (await RegistryReader.ReadSnapshotAsync("Nobody", 0)).Name);
            }
        }

        [Theory]
        [InlineData("12", 12)]
        [InlineData("", 0)]
        [InlineData("-3", 0)]
        public void ParsePollDelayCodeGivesWholePositiveSeconds(string code, int seconds)
        {
            Assert.Equal(seconds, RegistryReader.ParsePollDelayCode(code));
        }
    }
}
