namespace GalnoDex.Net.Adapter.Logging
{
    public static class LogManager
    {
        /// <summary>
        /// One process-wide manager; every logger from GetLogger forwards through it, so
        /// SetupLogging also redirects loggers made earlier.
        /// </summary>
        internal static readonly ILogManager Manager = new LogManagerImpl();

        public static LogConfiguration Configuration { get; } = new LogConfiguration();

        public static ILogger GetLogger(Type type) => Manager.GetLogger(type);
    }

    public class LogConfiguration
    {
        /// <summary>
        /// Log every message sent to and received from the runtime.
        /// </summary>
        public bool RuntimeTraceMessages { get; set; }
    }
}
