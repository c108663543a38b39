/*
 * Launches a runtime from options and returns its config URL through an out parameter.
 */
namespace GalnoDex.Net.Adapter
{
    interface IRVMServices
    {
        void Launch(RuntimeOptions runtimeOptions, bool overwriteStartManifest, out string configUrl, System.Action connectionFailed = null);
    }
}
