/*
 * Pairs a channel protocol type with a version number, as built by
 * ProtocolHandlerFactory.GetProtocolOption.
 */
namespace GalnoDex.Net.Adapter.Channels
{
    public class ProtocolOption
    {
        public ProtocolOption(ProtocolType protocol, int version)
        {
            Protocol = protocol;
            Version = version;
        }

        public ProtocolType Protocol { get; set; }
        public int Version { get; set; } = 1;
    }
}
