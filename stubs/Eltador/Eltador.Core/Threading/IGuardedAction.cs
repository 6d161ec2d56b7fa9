// Stand-in for the product's queued work item (Eltador.Threading.IGuardedAction): work whose outcome goes into its task.
namespace Eltador.Threading;

public interface IGuardedAction
{
    DispatchSource Source { get; }

    /// <summary>Runs the work; its result or exception completes the task of the caller, nothing is thrown.</summary>
    void Invoke();
}
