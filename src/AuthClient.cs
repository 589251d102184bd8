using System.Collections.Generic;

namespace DorbeRio.TacticoolConnector
{
    internal static class AuthClient
    {
        /// <summary>
        /// The /auth/profile upload: the snapshot's wire shape plus the manual flag, the device id
        /// and the game's profile timestamp under the two names that SyncSnapshot reads.
        /// </summary>
        public static Dictionary<string, object> BuildSnapshotPayload(RegistrySnapshot snapshot, ConnectorConfiguration configuration, bool manual)
        {
            Dictionary<string, object> payload = snapshot.ToWire();
            payload["manual"] = manual;
            payload["deviceId"] = configuration.DeviceId;
            payload["profileTimestamp"] = snapshot.Profile.Timestamp;
            payload["tacticoolProfileTimestamp"] = snapshot.Profile.Timestamp;
            return payload;
        }
    }
}
