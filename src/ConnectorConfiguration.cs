namespace DorbeRio.TacticoolConnector
{
    /// <summary>
    /// All three values start empty, so a fresh configuration means "not paired".
    /// </summary>
    internal sealed class ConnectorConfiguration
    {
        public string ProtectedToken { get; set; }
        public string DeviceId { get; set; }
        public string ProfileName { get; set; }
        public ConnectorConfiguration(){ ProtectedToken=""; DeviceId=""; ProfileName=""; }
    }
}
