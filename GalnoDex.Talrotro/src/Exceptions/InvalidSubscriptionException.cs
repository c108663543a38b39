/*
 * Exception whose only constructor takes an optional message, defaulting to a missing-subscription
 * text.
 */
using System;

namespace GalnoDex.Talrotro.Exceptions {
    internal class InvalidSubscriptionException : Exception {        
        public InvalidSubscriptionException(string message = "The subscription does not exist")
            : base(message) {
        }
    }
}
