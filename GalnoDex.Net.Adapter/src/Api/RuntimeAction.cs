using System.Runtime.Serialization;

namespace GalnoDex.Net.Adapter.Api
{
    /// <summary>
    /// The actions sent as a <see cref="RuntimeActionMessage"/>, each with the payload type it carries.
    /// </summary>
    enum RuntimeAction
    {
        /// <summary>
        /// The EnumMember value, not the member name, is the action string. RuntimeActionPayload
        /// names the payload type expected for that action.
        /// </summary>
        [EnumMember(Value = "publish-message")]
        [RuntimeActionPayload(typeof(PublishMessagePayload))]
        PublishMessage,

        [EnumMember(Value = "subscribe")]
        [RuntimeActionPayload(typeof(SubscribeMessagePayload))]
        Subscribe,

        [EnumMember(Value = "unsubscribe")]
        [RuntimeActionPayload(typeof(UnsubscribeMessagePayload))]
        Unsubscribe,

        [EnumMember(Value = "subscribe-to-desktop-event")]
        [RuntimeActionPayload(typeof(SubscribeDesktopEventPayload))]
        SubscribeToDesktopEvent,

        [EnumMember(Value = "unsubscribe-to-desktop-event")]
        [RuntimeActionPayload(typeof(UnsubscribeDesktopEventPayload))]
        UnsubscribeToDesktopEvent
    }
}
