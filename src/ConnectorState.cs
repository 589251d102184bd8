namespace DorbeRio.TacticoolConnector
{
    /// <summary>
    /// Which screen the connector is on: pairing, or the dashboard of a paired device.
    /// </summary>
    internal enum ConnectorState
    {
        LoggedOut,
        LoggedInConnected,
        UpgradeRequired
    }
}
