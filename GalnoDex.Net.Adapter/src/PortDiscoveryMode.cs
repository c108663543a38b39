/*
 * Flags selecting port discovery methods, which can be combined; Default uses both WindowClass and
 * NamedPipes.
 */
using System;

namespace GalnoDex.Net.Adapter
{
    [Flags]
    public enum PortDiscoveryMode
    {
        None = 0,

        WindowClass = 1 << 0,

        NamedPipes = 1 << 1,

        Default = WindowClass | NamedPipes
    }
}
