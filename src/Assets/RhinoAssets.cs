/*
 * Forwards a request to open the asset library by raising an async event and awaiting its
 * handlers, and hands the renderer the placement strategies.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Eltador.Cad.Assets;

namespace Eltador.Rhino.Plugin.Assets
{
    public class RhinoAssets : ICadAssets
    {
        public RhinoAssets(BaseplanePlacementStrategy baseplanePlacementStrategy, SurfacePlacementStrategy surfacePlacementStrategy)
        {
            PlacementStrategies = new IAssetPlacementStrategy[] { baseplanePlacementStrategy, surfacePlacementStrategy };
        }

        public IReadOnlyList<IAssetPlacementStrategy> PlacementStrategies { get; }

        public event EventHandler<AsyncEventArgs> OpenAssetLibraryRequested;

        public async Task RequestOpenAssetLibraryAsync()
        {
            await OpenAssetLibraryRequested.InvokeAsync(this, new AsyncEventArgs());
        }
    }
}
