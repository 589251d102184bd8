/*
 * Holds one reading of an account's statistics, along with per-section timestamps, the delay code
 * and the avatar timestamp. ToWire builds the request payload from identity, lifetime totals,
 * weapons, capture time and hash only.
 */
using System.Collections.Generic;
using System.Linq;

namespace DorbeRio.TacticoolConnector
{
    internal sealed class RegistrySnapshot
    {
        public string Name;
        public string PublicId;
        public string CountryCode;
        public long Level, Rating, Experience, Matches, Kills, Deaths, Wins, Assists, MatchTime;
        public Dictionary<string, long> Weapons;
        public string Hash;
        public long CapturedAt;
        /// <summary>
        /// Each section starts as its own object, so even a snapshot with no account has four
        /// sections whose timestamps are 0.
        /// </summary>
        public RegistrySection Profile = new RegistrySection(), Successes = new RegistrySection(), Exp = new RegistrySection(), Global = new RegistrySection();
        public string DelayCode = "";
        public long AvatarTimestamp;

        public Dictionary<string, object> ToWire()
        {
            return new Dictionary<string, object>
            {
                { "identity", new Dictionary<string, object>
                    { { "name", Name }, { "publicId", PublicId }, { "countryCode", CountryCode }, { "level", Level }, { "rating", Rating }, { "experience", Experience } } },
                { "lifetime", new Dictionary<string, object>
                    { { "matches", Matches }, { "kills", Kills }, { "deaths", Deaths }, { "wins", Wins }, { "assists", Assists }, { "matchTime", MatchTime } } },
                { "weapons", Weapons.ToDictionary(pair => pair.Key, pair => (object)pair.Value) },
                { "capturedAt", CapturedAt }, { "hash", Hash }
            };
        }
    }
}
