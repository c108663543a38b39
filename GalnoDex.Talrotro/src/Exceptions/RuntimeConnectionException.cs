/*
 * Exception whose message defaults to a fixed runtime-not-connected text; a second constructor
 * also wraps an inner exception.
 */
using System;

namespace GalnoDex.Talrotro.Exceptions {
    internal class RuntimeConnectionException : Exception {
        private const string DEFAULT_MESSAGE = "Runtime not connected";

        public RuntimeConnectionException(string message = DEFAULT_MESSAGE)
            : base(message) {
        }

        /// <summary>
        /// The inner exception goes first so the message can stay optional.
        /// </summary>
        public RuntimeConnectionException(Exception innerException, string message = DEFAULT_MESSAGE)
            : base(message, innerException) {
        }
        
    }
}
