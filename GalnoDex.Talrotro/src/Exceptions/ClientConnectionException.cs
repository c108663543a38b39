/*
 * Exception whose message defaults to a fixed client-not-connected text; a second constructor also
 * records an inner exception as the cause.
 */
using System;

namespace GalnoDex.Talrotro.Exceptions {
    internal class ClientConnectionException : Exception {
        private const string DEFAULT_MESSAGE = "Client not connected";

        public ClientConnectionException(string message = DEFAULT_MESSAGE)
            : base(message) {
        }

        /// <summary>
        /// The inner exception comes first because optional parameters must come last.
        /// </summary>
        public ClientConnectionException(Exception innerException, string message = DEFAULT_MESSAGE)
            : base(message, innerException) {
        }
        
    }
}
