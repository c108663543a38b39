namespace GalnoDex.Net.Adapter.Interop
{
    /// <summary>
    /// A broker made in .NET, serving the interop clients of its channel.
    /// </summary>
    public interface IInteropBroker
    {
    }
}
