/*
 * Routes incoming runtime messages to handlers registered by action name. Each registration
 * records an owner type, so handlers can be removed by owner as well as by action and handler.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalnoDex.Net.Adapter
{
    interface IActionResultDispatcher
    {
        delegate void ActionHandler(string actionName, JsonNode payload, JsonNode raw);

        void RegisterActionHandler(string actionName, System.Type owner, ActionHandler handler);

        void UnRegisterActionHandler(string actionName, ActionHandler handler);

        void UnRegisterByOwner(System.Type owner);

        void Dispatch(JsonNode message);
    }
}
