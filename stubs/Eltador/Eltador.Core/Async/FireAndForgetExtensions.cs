// Stand-in for the product's task helpers (Eltador.Async): starting work without awaiting it.
using System.Diagnostics;

namespace Eltador.Async;

public static class FireAndForgetExtensions
{
    /// <summary>Lets the task run on without awaiting it; a fault is observed and traced, never thrown.</summary>
    public static void FireAndForget(this Task task)
    {
        task.ContinueWith(
            static t => Trace.TraceError($"Fire-and-forget task failed: {t.Exception}"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
