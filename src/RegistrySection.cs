namespace DorbeRio.TacticoolConnector
{
    /// <summary>
    /// One timestamped total of a Registry snapshot; a Timestamp of 0 means the game wrote none.
    /// </summary>
    internal sealed class RegistrySection
    {
        public long Timestamp, Total;
    }
}
