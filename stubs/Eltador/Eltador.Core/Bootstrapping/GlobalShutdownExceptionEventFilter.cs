// Stand-in for the product's shutdown exception filter (Eltador.Bootstrapping.GlobalShutdownExceptionEventFilter).
namespace Eltador.Bootstrapping;

/// <summary>Ignores the exceptions reported while the process shuts down, when services are already torn down.</summary>
public class GlobalShutdownExceptionEventFilter : IGlobalEventsFilter
{
    private readonly IShutdownToken _shutdownToken;

    public GlobalShutdownExceptionEventFilter(ShutdownToken shutdownToken)
    {
        _shutdownToken = shutdownToken;
    }

    public bool ShouldIgnore(Exception exception) => _shutdownToken.IsShutdownRequested;
}
