/*
 * Places an asset at a point of the active document.
 */
using Eltador.Cad.Assets;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Assets
{
    public interface IAssetPlacement
    {
        AssetPlacementResult PlaceAssetInActiveDocument(PlaceableAsset asset, string parametricOptionsData, Point3d point);
    }
}
