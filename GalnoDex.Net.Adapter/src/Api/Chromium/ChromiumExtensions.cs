/*
 * Reads and writes Chromium IPC frames on binary streams: a fixed five-field header, then a body
 * whose form depends on the header's message type. ReadChromiumMessage reads the header and then
 * switches on MessageType to build a string or hello message. Write handles hello messages only,
 * and emits the header fields in the same order the reader expects.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;

namespace GalnoDex.Net.Adapter.Api.Chromium
{
    [ExcludeFromCodeCoverage]
    static class ChromiumExtensions
    {
        /// <summary>
        /// Reads the fields in wire order: payload size, routing ID, message type, flags and
        /// attachment count. Each is four bytes in BinaryReader's little-endian layout.
        /// </summary>
        static ChromiumMessageHeader ReadChromiumMessageHeader(this BinaryReader binaryReader)
        {
            return new()
            {
                PayloadSize = binaryReader.ReadUInt32(),
                RoutingID = binaryReader.ReadInt32(),
                MessageType = binaryReader.ReadUInt32(),
                Flags = binaryReader.ReadUInt32(),
                BrokeredAttachmentCount = binaryReader.ReadUInt32(),
            };
        }

        public static IChromiumMessage ReadChromiumMessage(this BinaryReader binaryReader)
        {
            var header = ReadChromiumMessageHeader(binaryReader);

            switch (header.MessageType)
            {
                case ChromiumStringMessage.MessageType:
                    // The body starts with a four-byte content length that counts toward
                    // PayloadSize. PayloadSize must therefore be at least 4, and must fit in an
                    // int, before the remaining body length is derived.
                    const uint messageSizeContribution = sizeof(uint);
                    if (header.PayloadSize < messageSizeContribution || header.PayloadSize > int.MaxValue)
                    {
                        throw new InvalidDataException("Invalid Chromium IPC message payload size.");
                    }
                    // Example: PayloadSize 12 gives an 8-byte body after the length field. A
                    // content length of 5 then decodes the first 5 bytes as UTF-8, and the other 3
                    // are consumed but ignored.
                    var bodyLength = (int)(header.PayloadSize - messageSizeContribution);
                    var rawContentLength = binaryReader.ReadUInt32();
                    if (rawContentLength > (uint)bodyLength)
                    {
                        throw new InvalidDataException("Invalid Chromium IPC message content length.");
                    }
                    var contentLengthInBytes = (int)rawContentLength;
                    // ReadBytes returns fewer bytes at end of stream, so the result length is
                    // checked rather than assumed.
                    var messageBody = binaryReader.ReadBytes(bodyLength);
                    if (messageBody.Length < contentLengthInBytes)
                    {
                        throw new EndOfStreamException("Incomplete Chromium IPC message.");
                    }
                    var payload = Encoding.UTF8.GetString(messageBody, 0, contentLengthInBytes);

                    return new ChromiumStringMessage()
                    {
                        Header = header,
                        Payload = payload
                    };
                case ChromiumHelloMessage.MessageType:
                    // A hello body is one four-byte integer, read without consulting PayloadSize.
                    return new ChromiumHelloMessage()
                    {
                        Header = header,
                        Payload = binaryReader.ReadInt32()
                    };
                // Any other type throws with the stream positioned just after the header.
                default:
                    throw new System.NotImplementedException($"Unsupported Chromium IPC message type.");
            }

        }

        /// <summary>
        /// Writes the header fields in the same order ReadChromiumMessageHeader reads them.
        /// </summary>
        static void Write(this BinaryWriter binaryWriter, ChromiumMessageHeader messageHeader)
        {
            binaryWriter.Write(messageHeader.PayloadSize);
            binaryWriter.Write(messageHeader.RoutingID);
            binaryWriter.Write(messageHeader.MessageType);
            binaryWriter.Write(messageHeader.Flags);
            binaryWriter.Write(messageHeader.BrokeredAttachmentCount);
        }

        public static void Write(this BinaryWriter binaryWriter, IChromiumMessage message)
        {
            switch (message)
            {
                case ChromiumHelloMessage hello:
                    // PayloadSize is written as stored on the header and is not recomputed from
                    // the payload.
                    binaryWriter.Write(message.Header);
                    binaryWriter.Write(hello.Payload);
                    break;
                default:
                    // String messages, like any other kind, cannot be written.
                    throw new System.NotSupportedException("Cannot write the Chromium IPC message.");
            }
        }
    }
}
