namespace DorbeRio.TacticoolConnector
{
    /// <summary>
    /// All strings start empty, so a fresh configuration means "not paired". It is stored as
    /// connector.json in the data directory.
    /// </summary>
    internal sealed class ConnectorConfiguration
    {
        public string ProtectedToken { get; set; }
        public string DeviceId { get; set; }
        public string ProfileName { get; set; }
        public long LastSyncUnixMs { get; set; }
        public long AvatarTimestamp { get; set; }
        public string LastCompetitionId { get; set; }
        public bool LastSnapshotReady { get; set; }
        public long LastSuccessTotal { get; set; }
        public long LastXpTotal { get; set; }
        public long LastKills { get; set; }
        /// <summary>
        /// 0 until the game advertises an interval; until then the registry timer paces the passes.
        /// </summary>
        public int SyncPollMs { get; set; }
        public bool SyncEnabled { get; set; }
        public string LastAttemptAt { get; set; }
        public string LastCompetitionBaselineWeekKey { get; set; }
        public ConnectorConfiguration(){ ProtectedToken=""; DeviceId=""; ProfileName=""; LastCompetitionId=""; LastAttemptAt=""; LastCompetitionBaselineWeekKey=""; SyncEnabled=true; }
    }
}
