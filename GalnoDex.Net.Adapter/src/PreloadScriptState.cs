/*
 * Preload script states, each serialized by its EnumMember value. The C# names differ from the
 * wire names: for example, Loaded is "load-succeeded" and Evaluated is "succeeded".
 */
using System.Runtime.Serialization;

namespace GalnoDex.Net.Adapter
{
    public enum PreloadScriptState
    {
        [EnumMember(Value = "unknown")]
        Unknown,

        [EnumMember(Value = "load-started")]
        Loading,

        [EnumMember(Value = "load-failed")]
        LoadFailed,

        [EnumMember(Value = "load-succeeded")]
        Loaded,

        [EnumMember(Value = "failed")]
        EvaluationFailed,

        [EnumMember(Value = "succeeded")]
        Evaluated
    }
}
