/*
 * Connection lifecycle stages; Uninitialized, being zero, is the default value.
 */
namespace GalnoDex.Net.Adapter;

internal enum RuntimeConnectionState
{
	Uninitialized = 0,
	Initializing,
	Initialized,
	Connecting,
	Connected,
	Closing,
	Closed
}
