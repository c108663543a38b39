namespace GalnoDex.Net.Adapter.Interfaces
{
    /// <summary>
    /// Marks an entity of the runtime, such as an application or a window.
    /// </summary>
    public interface IGalnodexEntity
    {
    }
}
