namespace DorbeRio.TacticoolConnector
{
    /// <summary>
    /// A server reply passed on as it came: its status code and its body text.
    /// </summary>
    internal sealed class RawHttpResponse
    {
        public int StatusCode;
        public string Body;
    }
}
