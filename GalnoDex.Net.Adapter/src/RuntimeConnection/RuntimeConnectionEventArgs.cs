/*
 * An event argument type with no data beyond EventArgs.
 */
namespace GalnoDex.Net.Adapter;

public class RuntimeConnectionFailedEventArgs : EventArgs
{
	public RuntimeConnectionFailedEventArgs()
	{}
}
