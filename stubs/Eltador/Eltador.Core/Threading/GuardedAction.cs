// Stand-in for the product's queued work item (Eltador.Threading): a function whose result or exception completes a task.
namespace Eltador.Threading;

internal sealed class GuardedAction<T> : IGuardedAction
{
    private readonly Func<T> _func;
    private readonly TaskCompletionSource<T> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public GuardedAction(Func<T> func, DispatchSource source)
    {
        _func = func;
        Source = source;
    }

    public DispatchSource Source { get; }

    public Task<T> Task => _completion.Task;

    public void Invoke()
    {
        try
        {
            _completion.SetResult(_func());
        }
        catch (Exception e)
        {
            _completion.SetException(e);
        }
    }
}
