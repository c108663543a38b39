/*
 * Static registry of channel protocols: a version pair per type, the supported list, and creation
 * of the handler for a given protocol type.
 */
using System;
using System.Collections.Generic;

namespace GalnoDex.Net.Adapter.Channels
{
    class ProtocolHandlerFactory
    {
        public static Dictionary<ProtocolType, (int, int)> ProtocolVersions = new Dictionary<ProtocolType, (int, int)>()
        {
            {ProtocolType.Classic, (1, 0)}
        };

        public static ProtocolType[] SupportedProtocols = new[] { ProtocolType.Classic };

        public static ProtocolOption GetProtocolOption(ProtocolType type)
        {
            // Only the first number of the pair becomes the option's version, so Classic (1, 0)
            // yields version 1. An unregistered type throws KeyNotFoundException.
            var pVer = ProtocolVersions[type];
            return new ProtocolOption(type, pVer.Item1);
        }

        public static ProtocolHandler CreateProtocolHandler(IAdapterFactory adapterFactory, ProtocolType protocolType, MessageChannel channel)
        {
            // A null channel is rejected before the type is checked. Only Classic gets a handler,
            // and any other type throws ArgumentException.
            if(channel == null)
            {
                throw new ArgumentNullException(nameof(channel));
            }

            if(protocolType == ProtocolType.Classic)
            {
                return new ClassicProtocolHandler(adapterFactory, channel);
            }
            throw new ArgumentException($"Protocol type {protocolType} is not supported");
        }
    }
}
