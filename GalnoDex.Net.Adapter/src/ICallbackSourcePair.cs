/*
 * Pairs a callback with the source object it belongs to.
 */
namespace GalnoDex.Net.Adapter
{
    interface ICallbackSourcePair<TCallback> where TCallback : class
    {
        object Source { get; }

        TCallback Callback { get; }
    }
}
