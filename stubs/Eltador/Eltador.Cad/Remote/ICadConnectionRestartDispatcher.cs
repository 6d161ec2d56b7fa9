// Stand-in for the product's remote bridge contract (Eltador.Cad.Remote.ICadConnectionRestartDispatcher): runs a
// connection restart where the host allows it.
namespace Eltador.Cad.Remote;

public interface ICadConnectionRestartDispatcher
{
    Task<T> InvokeAsync<T>(Func<T> restartConnection);
}
