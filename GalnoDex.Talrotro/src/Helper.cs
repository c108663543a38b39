using GalnoDex.Talrotro.Exceptions;
using GalnoDex.Talrotro.Models;

namespace GalnoDex.Talrotro;

internal static class Helper
{
    /// <summary>
    /// Writes the line and sends it to the connected client as a LogMessage.
    /// </summary>
    public static async Task LogMessage(string message, LogLevel level)
    {
        // The console line is always written, even when no client gets the message.
        LogToDebug(message, level);
        try
        {
            await ChannelManager.SendMessageToClient.Invoke(ChannelTopic.LogMessage, new LogMessageRequest
            {
                Message = message,
                Level = level
            });
        }
        catch (ClientConnectionException)
        {
            // No client yet: the line is written above.
        }
        catch (Exception e)
        {
            // Writes to the console only, because calling LogMessage here would try the failing
            // send again.
            LogToDebug($"Log message not delivered to the client: {GetFullExceptionMessage(e)}", LogLevel.Warn);
        }
    }

    public static void LogToDebug(string message, LogLevel level)
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
    }

    /// <summary>
    /// The messages of an exception and of its inner exceptions, outermost first.
    /// </summary>
    public static string GetFullExceptionMessage(Exception exception)
    {
        var messages = new List<string>();
        for (var e = exception; e != null; e = e.InnerException)
        {
            // A wrapper that repeats its inner message adds it only once. For example, "Connect
            // failed" around "Timeout" around "Timeout" gives "Connect failed: Timeout".
            if (!messages.Contains(e.Message))
            {
                messages.Add(e.Message);
            }
        }
        return string.Join(": ", messages);
    }
}
