namespace GalnoDex.Net.Adapter.Logging
{
    /// <summary>
    /// A caller's logging, handed to <see cref="IRuntimeFactory.SetupLogging"/>: the adapter's log lines go to its loggers.
    /// </summary>
    public interface ILoggingImplementation
    {
        /// <summary>
        /// Called with the type that asks for a logger; one logger may serve every type.
        /// </summary>
        ILogger GetLogger(Type type);
    }
}
