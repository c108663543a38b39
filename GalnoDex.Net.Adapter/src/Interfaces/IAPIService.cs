namespace GalnoDex.Net.Adapter.Interfaces
{
    /// <summary>
    /// Marks a service of the adapter.
    /// </summary>
    public interface IAPIService
    {
    }
}
