// Stand-in for the product's CAD dispatcher contract (Eltador.Threading.ICadDispatcher): runs work on the CAD host's UI thread.
namespace Eltador.Threading;

public interface ICadDispatcher
{
    Task InvokeAsync(Action action);

    Task InvokeAsync(Action action, DispatchSource source);

    Task<T> InvokeAsync<T>(Func<T> func);

    Task<T> InvokeAsync<T>(Func<T> func, DispatchSource source);

    /// <summary>True on the thread that runs the dispatched work.</summary>
    bool CheckAccess();
}
