/*
 * Receives connection lifecycle notifications: ready, closed, an error with its reason, and raw
 * incoming and outgoing message strings.
 */
using System.ComponentModel;

namespace GalnoDex.Net.Adapter
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IConnectionStateListener
    {
        void OnReady();
        void OnClosed();
        void OnError(string reason);
        void OnMessage(string message);
        void OnOutgoingMessage(string message);
    }
}
