/*
 * Web socket contract: open, send text, close, expose the socket state, and raise events on open,
 * close, error and received messages. Error and message events carry text in nested argument
 * classes. Hidden from editor browsing.
 */
using GalnoDex.Net.Adapter.Interfaces;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.WebSockets;

namespace GalnoDex.Net.Adapter
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IWebSocket : IAPIService, IDisposable
    {
        event EventHandler Opened;

        [ExcludeFromCodeCoverage]
        public class ErrorEventArgs : EventArgs
        {
            public ErrorEventArgs(string message)
            {
                Message = message;
            }

            /// <summary>
            /// Returns only the message, so logging the arguments prints the error text.
            /// </summary>
            public override string ToString()
            {
                return Message;
            }

            public string Message { get; set; }
        }

        event EventHandler<ErrorEventArgs> Error;

        event EventHandler Closed;

        [ExcludeFromCodeCoverage]
        public class MessageReceivedEventArgs : EventArgs
        {
            public MessageReceivedEventArgs(string message)
            {
                Message = message;
            }

            public string Message { get; set; }
        }


        event EventHandler<MessageReceivedEventArgs> MessageReceived;

        void Send(string message);

        void Open();

        void Close();

        WebSocketState State { get; }

        bool IsClosed
        {
            get;
        }
    }
}
