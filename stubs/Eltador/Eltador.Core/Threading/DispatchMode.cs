// Stand-in for the product's dispatch mode (Eltador.Threading.DispatchMode): when staged work is run.
namespace Eltador.Threading;

public enum DispatchMode
{
    /// <summary>Staged work waits until <see cref="CadDispatcher.Dispatch"/> is called.</summary>
    Manual,

    /// <summary>Staging work also dispatches it.</summary>
    Automatic,
}
