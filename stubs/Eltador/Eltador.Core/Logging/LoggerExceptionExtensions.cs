// Stand-in for the product's exception logging helper (Eltador): ILogger.LogException writes a message and the exception.
using Microsoft.Extensions.Logging;

namespace Eltador;

public static class LoggerExceptionExtensions
{
    /// <summary>Logs the exception with the given message (the exception's own message when none is given).</summary>
    public static void LogException(this ILogger logger, Exception exception, string? message = null, LogLevel level = LogLevel.Error)
    {
        logger.Log(level, default, message ?? exception.Message, exception, static (text, _) => text);
    }
}
