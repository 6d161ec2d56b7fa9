// Stand-in for the product's host environment contract (Eltador.Cad.ICadEnvironment, CadEnvironment, HostCad):
// which host runs the plug-in, its brand, version and main window.
using Eltador.Threading;
using Microsoft.Extensions.Logging;

namespace Eltador.Cad;

public interface ICadEnvironment
{
    HostCad HostCad { get; }

    string HostBrandName { get; }

    CadVersion SemanticHostVersion { get; }

    IntPtr GetHostWindowHandle();
}

public abstract class CadEnvironment : ICadEnvironment
{
    protected CadEnvironment(ICadDispatcher dispatcher, ILogger logger)
    {
    }

    public abstract HostCad HostCad { get; }

    public abstract string HostBrandName { get; }

    public abstract CadVersion SemanticHostVersion { get; }

    public abstract IntPtr GetHostWindowHandle();
}

public enum HostCad
{
    Rhino
}
