// Stand-in for the product's shutdown flag (Eltador.Bootstrapping.IShutdownToken, ShutdownToken): set once the process is ending.
namespace Eltador.Bootstrapping;

public interface IShutdownToken
{
    bool IsShutdownRequested { get; }
}

public class ShutdownToken : IShutdownToken
{
    private volatile bool _isShutdownRequested;

    public ShutdownToken()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _isShutdownRequested = true;
        AppDomain.CurrentDomain.DomainUnload += (_, _) => _isShutdownRequested = true;
    }

    public bool IsShutdownRequested => _isShutdownRequested;
}
