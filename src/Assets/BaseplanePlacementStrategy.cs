/*
 * Lets the user pick a point on the command line, places the asset at that point and announces
 * each successful placement through AssetPlaced. The prompt, the pick, the placement and the event
 * all run inside one callback passed to the CAD dispatcher's InvokeAsync with the PreviewWindow
 * source.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eltador.Cad.Assets;
using Eltador.Localization;
using Eltador.Rhino.Plugin.RenderingSync;
using Eltador.Threading;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoStrings = Eltador.Localization.Rhino;

namespace Eltador.Rhino.Plugin.Assets
{
    public class BaseplanePlacementStrategy : IAssetPlacementStrategy
    {
        private const string BaseplanePlacementType = "Baseplane";

        private readonly AssetPlacement _assetPlacement;
        private readonly ICadDispatcher _dispatcher;

        public BaseplanePlacementStrategy(AssetPlacement assetPlacement, ICadDispatcher dispatcher)
        {
            _assetPlacement = assetPlacement;
            _dispatcher = dispatcher;
        }

        public event EventHandler<AssetPlacedEventArgs> AssetPlaced;

        public virtual string DisplayName => RhinoStrings.Assets_Placement_Baseplane;

        public virtual string PlacementMode => BaseplanePlacementType;

        public async Task<AssetPlacementResult> PlaceAssetAsync(PlaceableAsset asset, string parametricOptionsData)
        {
            // On macOS the application is activated through MacOsApplication before the dispatch
            // begins.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                MacOsApplication.Activate();
            }

            return await _dispatcher.InvokeAsync(() =>
            {
                RhinoApp.SetCommandPrompt(RhinoStrings.AssetPlacement_TargetPoint_HelpText);

                var point = new GetPoint();
                // Get(true) takes the point on mouse up. Cancel gives a canceled result and a
                // picked point goes to placement. Any other result becomes a failed result whose
                // reason names the GetResult value.
                var result = point.Get(true);
                switch (result)
                {
                    case GetResult.Cancel:
                        return AssetPlacementResult.CreateCanceled(isHandled: true);
                    case GetResult.Point:
                        return PlaceAssetInActiveDocument(asset, parametricOptionsData, point.Point());
                    default:
                        return AssetPlacementResult.CreateFailed(isHandled: true, reason: $"{nameof(GetPoint)}.{nameof(point.Get)} returned {result}");
                }
            }, DispatchSource.PreviewWindow);
        }

        protected virtual AssetPlacementResult PlaceAssetInActiveDocument(PlaceableAsset asset, string parametricOptionsData, Point3d point)
        {
            var result = _assetPlacement.PlaceAssetInActiveDocument(asset, parametricOptionsData, point);

            // AssetPlaced fires only when placement did not fail; a canceled or failed pick never
            // reaches this method.
            if (result.HasFailed == false)
            {
                AssetPlaced?.Invoke(this, new AssetPlacedEventArgs
                {
                    AssetId = asset.Id,
                    AssetSource = asset.AssetSource,
                    Strategy = this
                });
            }

            return result;
        }
    }
}
