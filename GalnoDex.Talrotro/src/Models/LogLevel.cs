/*
 * Log severities exported to TypeScript as numbers: Error 0, Info 1, Warn 2.
 */
using Reinforced.Typings.Attributes;

namespace GalnoDex.Talrotro.Models {
    [TsEnum]
    public enum LogLevel {
        Error,
        Info,
        Warn
    }
}
