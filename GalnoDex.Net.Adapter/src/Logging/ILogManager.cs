namespace GalnoDex.Net.Adapter.Logging
{
    /// <summary>
    /// Internal layer behind LogManager: it hands out loggers and swaps the logging implementation
    /// they write to.
    /// </summary>
    internal interface ILogManager
    {
        ILogger GetLogger(Type type);

        void SetupLogging(ILoggingImplementation loggingImplementation);
    }
}
