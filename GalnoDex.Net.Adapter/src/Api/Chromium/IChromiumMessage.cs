namespace GalnoDex.Net.Adapter.Api.Chromium
{
    /// <summary>
    /// A message header plus a payload that may be replaced after construction.
    /// </summary>
    interface IChromiumMessage
    {
        ChromiumMessageHeader Header { get; }

        object Payload { get; set; }
    }
}
