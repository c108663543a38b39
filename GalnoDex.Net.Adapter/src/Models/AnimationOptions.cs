using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using GalnoDex.Net.Adapter.Json;

namespace GalnoDex.Net.Adapter
{
    [ExcludeFromCodeCoverage]
    public class AnimationOptions
    {
        private JsonNode options_ = JsonUtils.EmptyNode;

        public AnimationOptions(bool interrupt)
        {
            Interrupt = interrupt;
        }

        public JsonNode Raw
        {
            get { return options_; }
        }

        public bool Interrupt
        {
            get => JsonUtils.getJSONBool(options_, "interrupt", true);
            set => JsonUtils.updateJSONValue(options_, "interrupt", value);
        }
    }
}
