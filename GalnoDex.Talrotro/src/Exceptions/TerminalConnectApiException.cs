/*
 * Exception for errors returned by the Terminal Connect API, with a default message used when none
 * is given.
 */
using System;

namespace GalnoDex.Talrotro.Exceptions {
    internal class TerminalConnectApiException : Exception {
        private const string DEFAULT_MESSAGE = "An error was returned from the Terminal Connect API";

        public TerminalConnectApiException(string message = DEFAULT_MESSAGE)
            : base(message) {
        }

        /// <summary>
        /// This overload keeps the underlying failure available as InnerException.
        /// </summary>
        public TerminalConnectApiException(Exception innerException, string message = DEFAULT_MESSAGE)
            : base(message, innerException) {
        }

    }
}
