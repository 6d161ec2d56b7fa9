// Stand-in for the product's dispatch queue (Eltador.Threading.DispatchQueue): thread-safe, Logic work first, otherwise in order.
namespace Eltador.Threading;

public class DispatchQueue
{
    private readonly object _lock = new();
    private readonly Queue<IGuardedAction> _logic = new();
    private readonly Queue<IGuardedAction> _others = new();

    public bool IsEmpty
    {
        get
        {
            lock (_lock)
            {
                return _logic.Count == 0 && _others.Count == 0;
            }
        }
    }

    public void Enqueue(IGuardedAction action)
    {
        lock (_lock)
        {
            (action.Source == DispatchSource.Logic ? _logic : _others).Enqueue(action);
        }
    }

    public bool TryDequeue(out IGuardedAction action)
    {
        lock (_lock)
        {
            if (_logic.Count > 0)
            {
                action = _logic.Dequeue();
                return true;
            }

            if (_others.Count > 0)
            {
                action = _others.Dequeue();
                return true;
            }

            action = null!;
            return false;
        }
    }
}
