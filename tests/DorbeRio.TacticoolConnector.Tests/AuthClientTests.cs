/*
 * Builds the /auth/profile payload from a hand-filled snapshot. It checks that ToWire's nested
 * identity, lifetime and weapons maps and the hash come through, with the manual flag, device id
 * and profile timestamp added on top.
 */
using System.Collections.Generic;
using Xunit;

namespace DorbeRio.TacticoolConnector.Tests
{
    public class AuthClientTests
    {
        [Fact]
        public void SnapshotPayloadCarriesTheNestedSnapshotAndTheFieldsSyncReads()
        {
            RegistrySnapshot snapshot = new RegistrySnapshot
            {
                Name = "Fox", PublicId = "AB12", Kills = 50, Matches = 10, CapturedAt = 1700000000, Hash = "h",
                Weapons = new Dictionary<string, long> { { "smg", 7 } }
            };
            snapshot.Profile.Timestamp = 1765000000000;

            Dictionary<string, object> payload = AuthClient.BuildSnapshotPayload(snapshot, new ConnectorConfiguration { DeviceId = "pc-1" }, true);

            // The nested sections come back as Dictionary<string, object>, so each is cast before
            // indexing.
            Assert.Equal("AB12", ((Dictionary<string, object>)payload["identity"])["publicId"]);
            Assert.Equal(50L, ((Dictionary<string, object>)payload["lifetime"])["kills"]);
            Assert.Equal(7L, ((Dictionary<string, object>)payload["weapons"])["smg"]);
            Assert.Equal("h", payload["hash"]);
            Assert.Equal(true, payload["manual"]);
            Assert.Equal("pc-1", payload["deviceId"]);
            // Profile.Timestamp is copied under both names, so both must equal the value set
            // above.
            Assert.Equal(1765000000000L, payload["profileTimestamp"]);
            Assert.Equal(1765000000000L, payload["tacticoolProfileTimestamp"]);
        }
    }
}
