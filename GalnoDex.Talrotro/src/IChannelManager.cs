/*
 * Contract for a single asynchronous operation that connects to a named channel.
 */
using System.Threading.Tasks;

namespace GalnoDex.Talrotro {
    internal interface IChannelManager {
        Task Connect(string ownerUuid, string licenseKey, int port, string securityRealm, string channelName);
    }
}
