/*
 * Exception for a failed terminal connection setup, with a default message and an overload that
 * wraps the cause.
 */
using System;

namespace GalnoDex.Talrotro.Exceptions {
    internal class TerminalInitializationException : Exception {
        private const string DEFAULT_MESSAGE = "Failed to initialize connection to Terminal";

        public TerminalInitializationException(string message = DEFAULT_MESSAGE)
            : base(message) {
        }

        /// <summary>
        /// The cause is passed first so the message can stay optional.
        /// </summary>
        public TerminalInitializationException(Exception innerException, string message = DEFAULT_MESSAGE)
            : base(message, innerException) {
        }

    }
}
