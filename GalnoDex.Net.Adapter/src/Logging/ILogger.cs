namespace GalnoDex.Net.Adapter.Logging
{
    /// <summary>
    /// Sink for the adapter's log lines; one Debug overload carries an exception along with the
    /// message.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);

        void Debug(string message, Exception exception);

        void Information(string message);

        void Warning(string message);

        void Error(string message);
    }
}
