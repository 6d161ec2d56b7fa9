/*
 * Declares the screenshot request event. StoreScreenshotAsync ignores its arguments and returns a
 * task from Task.FromResult(0) that has already completed.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;

namespace Eltador.Rhino.Plugin
{
    public class RhinoStoredRenderings : ICadStoredRenderings
    {
        public event EventHandler<TakeScreenshotRequestEventArgs> TakeScreenshotRequested;

        public Task StoreScreenshotAsync(ICadDocument targetDocument, string viewName, string sourceFilename)
        {
            return Task.FromResult(0);
        }
    }
}
