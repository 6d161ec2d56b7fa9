/*
 * Writes rendered log4net events to Rhino's console, directly when the dispatcher grants access
 * and otherwise by queuing the write onto the CAD dispatcher.
 */
using Eltador.Async;
using Eltador.Base;
using Eltador.Threading;
using log4net.Appender;
using log4net.Layout;
using Rhino;

namespace Eltador.Rhino.Plugin.Debugging;

/// <summary>
/// A logger appender, that prints to Rhino's console.
/// </summary>
public class RhinoConsoleAppender : AppenderSkeleton
{
    private readonly ICadDispatcher _cadDispatcher;

    public RhinoConsoleAppender(ICadDispatcher cadDispatcher)
    {
        _cadDispatcher = cadDispatcher;
    }

    /// <inheritdoc />
    protected override void Append(log4net.Core.LoggingEvent loggingEvent)
    {
        var text = this.RenderLoggingEvent(loggingEvent);

        if (_cadDispatcher.CheckAccess())
        {
            RhinoApp.Write(text);
        }
        else
        {
            // The text is rendered on the calling thread first, so only the console write itself
            // moves to the dispatcher.
            _cadDispatcher.InvokeAsync(() => RhinoApp.Write(text)).FireAndForget();
        }
    }
}
