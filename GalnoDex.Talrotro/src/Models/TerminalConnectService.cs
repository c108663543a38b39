/*
 * Local or remote service kind, exported to TypeScript with string values.
 */
using Reinforced.Typings.Attributes;

namespace GalnoDex.Talrotro.Models {
    [TsEnum(UseString = true)]
    internal enum TerminalConnectService {
        Local,
        Remote
    }
}
