// Stand-in for the product's UI-thread hook (Eltador.Threading.IOperatingSystemDispatcher): runs an action on the host UI thread.
namespace Eltador.Threading;

public interface IOperatingSystemDispatcher
{
    void Invoke(Action action);
}
