// Stand-in for the product's stored-renderings contract (Eltador.Cad.ICadStoredRenderings).
using Eltador.Cad.Documents;

namespace Eltador.Cad;

public interface ICadStoredRenderings
{
    event EventHandler<TakeScreenshotRequestEventArgs> TakeScreenshotRequested;

    Task StoreScreenshotAsync(ICadDocument targetDocument, string viewName, string sourceFilename);
}

public class TakeScreenshotRequestEventArgs : EventArgs
{
}
