namespace GalnoDex.Net.Adapter.Channels
{
    /// <summary>
    /// The channel protocols; the lower-cased name is the value on the wire.
    /// </summary>
    public enum ProtocolType
    {
        /// <summary>
        /// Sent as "classic", and matched against offers ignoring case.
        /// </summary>
        Classic
    }
}
