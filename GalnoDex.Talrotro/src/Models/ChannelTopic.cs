/*
 * Topic names for channel messages, exported to TypeScript with string values so member names
 * match on both sides.
 */
using Reinforced.Typings.Attributes;

namespace GalnoDex.Talrotro.Models {
    [TsEnum(UseString = true)]
    internal enum ChannelTopic {
        CancelSubscription,
        Connect,
        CreateSubscription,
        Disconnect,
        ExecuteRequest,
        LogMessage,
        SubscriptionEvent
    }
}
