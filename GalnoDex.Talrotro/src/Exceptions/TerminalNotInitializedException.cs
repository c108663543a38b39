/*
 * Exception whose only constructor takes an optional message, defaulting to a not-initialized
 * text.
 */
using System;

namespace GalnoDex.Talrotro.Exceptions {
    internal class TerminalNotInitializedException : Exception {
        public TerminalNotInitializedException(string message = "Terminal connection not initialized") : base(message) {}
    }
}
