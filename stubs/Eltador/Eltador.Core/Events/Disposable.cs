// Stand-in for the product's disposable base class (Eltador.Disposable): Dispose runs the derived Dispose(bool) once.
namespace Eltador;

public abstract class Disposable : IDisposable
{
    private int _disposed;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected abstract void Dispose(bool disposing);
}
