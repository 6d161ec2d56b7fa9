// Stand-in for the product's boot error log (Eltador.Bootstrapping.BootErrorsLogger): a plain file for failures before logging is set up.
using Eltador.Logging;
using Microsoft.Extensions.Logging;

namespace Eltador.Bootstrapping;

public sealed class BootErrorsLogger : IDisposable
{
    private readonly StreamWriter _writer;

    /// <summary>Appends to &lt;local application data&gt;/Eltador/Logs/BootErrors_&lt;suffix&gt;.log.</summary>
    public BootErrorsLogger(string logSuffix)
    {
        Directory.CreateDirectory(LogFolders.Root);
        _writer = new StreamWriter(Path.Combine(LogFolders.Root, $"BootErrors_{logSuffix}.log"), append: true);
    }

    public void LogException(Exception exception, string message, LogLevel level)
    {
        _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
        _writer.WriteLine(exception);
        _writer.Flush();
    }

    public void Dispose()
    {
        _writer.Dispose();
    }
}
