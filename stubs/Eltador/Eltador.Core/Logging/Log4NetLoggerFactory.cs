// Stand-in for the product's logger factory (Eltador.Logging.Log4NetLoggerFactory): MS ILoggers that write through log4net.
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using ILoggerFactory = Microsoft.Extensions.Logging.ILoggerFactory;

namespace Eltador.Logging;

public sealed class Log4NetLoggerFactory : ILoggerFactory
{
    private readonly ILoggerRepository _repository;

    private Log4NetLoggerFactory(ILoggerRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// A factory of its own log4net repository that writes every level to a daily log file
    /// &lt;local application data&gt;/Eltador/Logs/&lt;name&gt;/&lt;name&gt;_yyyyMMdd.log.
    /// </summary>
    public static Log4NetLoggerFactory CreateDefault(string logsDirectoryNameAndFilePrefix)
    {
        var directory = Path.Combine(LogFolders.Root, logsDirectoryNameAndFilePrefix);
        Directory.CreateDirectory(directory);

        var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
        layout.ActivateOptions();
        var appender = new RollingFileAppender
        {
            File = Path.Combine(directory, logsDirectoryNameAndFilePrefix),
            AppendToFile = true,
            RollingStyle = RollingFileAppender.RollingMode.Date,
            DatePattern = "'_'yyyyMMdd'.log'",
            StaticLogFileName = false,
            LockingModel = new FileAppender.MinimalLock(),
            Layout = layout,
        };
        appender.ActivateOptions();

        var repository = (Hierarchy)LogManager.CreateRepository($"{logsDirectoryNameAndFilePrefix}-{Guid.NewGuid():N}");
        repository.Root.AddAppender(appender);
        repository.Root.Level = Level.All;
        repository.Configured = true;
        return new Log4NetLoggerFactory(repository);
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new Log4NetLogger(LogManager.GetLogger(_repository.Name, categoryName).Logger);
    }

    public void AddProvider(ILoggerProvider provider)
    {
        throw new NotSupportedException("This factory writes through log4net only.");
    }

    public void Dispose()
    {
        _repository.Shutdown();
    }

    private sealed class Log4NetLogger : ILogger
    {
        private readonly log4net.Core.ILogger _logger;

        public Log4NetLogger(log4net.Core.ILogger logger)
        {
            _logger = logger;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && _logger.IsEnabledFor(ToLevel(logLevel));

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;
            _logger.Log(typeof(Log4NetLogger), ToLevel(logLevel), formatter(state, exception), exception);
        }

        private static Level ToLevel(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace => Level.Trace,
            LogLevel.Debug => Level.Debug,
            LogLevel.Information => Level.Info,
            LogLevel.Warning => Level.Warn,
            LogLevel.Error => Level.Error,
            LogLevel.Critical => Level.Fatal,
            _ => Level.Off,
        };
    }
}
