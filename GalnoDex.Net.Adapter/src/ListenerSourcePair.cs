/*
 * Pairs an AckCallback with a source object; the constructor sets both, and only this class can
 * reassign them.
 */
namespace GalnoDex.Net.Adapter
{
    internal class ListenerSourcePair : ICallbackSourcePair<AckCallback>
    {
        public AckCallback Callback { get; private set; }
        public object Source { get; private set; }

        public ListenerSourcePair(AckCallback callback, object source)
        {
            Callback = callback;
            Source = source;
        }
    }
}
