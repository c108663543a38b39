using System.Threading.Tasks;

namespace GalnoDex.Net.Adapter.Analytics
{
    /// <summary>
    /// Reports that a named component at a given version was used.
    /// </summary>
    public interface IRegisterUsage
    {
        Task RegisterUsage(string componentName, string version);
    }
}
