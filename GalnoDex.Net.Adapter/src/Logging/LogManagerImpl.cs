using System.Diagnostics;

namespace GalnoDex.Net.Adapter.Logging
{
    /// <summary>
    /// Hands out loggers that write to the logging implementation in use when they log, so that
    /// loggers made before <see cref="SetupLogging"/> follow it. Without one, lines go to Trace.
    /// </summary>
    internal class LogManagerImpl : ILogManager
    {
        /// <summary>
        /// Trace is the fallback until SetupLogging replaces it; this field is never null because
        /// SetupLogging rejects null.
        /// </summary>
        private ILoggingImplementation implementation = new TraceLogging();

        public ILogger GetLogger(Type type) => new ForwardingLogger(this, type);

        public void SetupLogging(ILoggingImplementation loggingImplementation)
        {
            implementation = loggingImplementation ?? throw new ArgumentNullException(nameof(loggingImplementation));
        }

        private class ForwardingLogger : ILogger
        {
            private readonly LogManagerImpl manager;
            private readonly Type type;
            private ILoggingImplementation? source;
            private ILogger? target;

            public ForwardingLogger(LogManagerImpl manager, Type type)
            {
                this.manager = manager;
                this.type = type;
            }

            private ILogger Target
            {
                get
                {
                    // The field is read once, so the check and the GetLogger call below use the
                    // same implementation even if SetupLogging runs in between.
                    var current = manager.implementation;
                    // A new logger is fetched only when the implementation changed by reference or
                    // none was fetched yet; otherwise the cached one is reused.
                    if (!ReferenceEquals(current, source) || target == null)
                    {
                        target = current.GetLogger(type);
                        source = current;
                    }
                    return target;
                }
            }

            public void Debug(string message) => Target.Debug(message);

            public void Debug(string message, Exception exception) => Target.Debug(message, exception);

            public void Information(string message) => Target.Information(message);

            public void Warning(string message) => Target.Warning(message);

            public void Error(string message) => Target.Error(message);
        }

        internal class TraceLogging : ILoggingImplementation, ILogger
        {
            /// <summary>
            /// One instance serves every type, so the type never appears in the Trace output.
            /// </summary>
            public ILogger GetLogger(Type type) => this;

            public void Debug(string message) => Trace.WriteLine(message, "Debug");

            /// <summary>
            /// The exception text follows the message after a space, on the same Trace line under
            /// the Debug category.
            /// </summary>
            public void Debug(string message, Exception exception) => Trace.WriteLine($"{message} {exception}", "Debug");

            public void Information(string message) => Trace.WriteLine(message, "Information");

            public void Warning(string message) => Trace.WriteLine(message, "Warning");

            public void Error(string message) => Trace.WriteLine(message, "Error");
        }
    }
}
