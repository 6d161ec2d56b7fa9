/*
 * Forwards a request to open the asset library by raising an async event and awaiting its
 * handlers.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad.Assets;

namespace Eltador.Rhino.Plugin.Assets
{
    public class RhinoAssets : ICadAssets
    {
        public event EventHandler<AsyncEventArgs> OpenAssetLibraryRequested;

        public async Task RequestOpenAssetLibraryAsync()
        {
            await OpenAssetLibraryRequested.InvokeAsync(this, new AsyncEventArgs());
        }
    }
}
