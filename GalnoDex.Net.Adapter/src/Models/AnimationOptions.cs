/*
 * Wraps a JSON node with one managed key, interrupt; the property reads and writes straight
 * through to that node, and Raw returns the same node reference.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter.Json;

namespace GalnoDex.Net.Adapter
{
    [ExcludeFromCodeCoverage]
    public class AnimationOptions
    {
        private JsonNode options = JsonUtils.EmptyNode;

        public AnimationOptions(bool interrupt)
        {
            Interrupt = interrupt;
        }

        public JsonNode Raw
        {
            get { return options; }
        }

        public bool Interrupt
        {
            get => JsonUtils.getJSONBool(options, "interrupt", true);
            set => JsonUtils.updateJSONValue(options, "interrupt", value);
        }
    }
}
