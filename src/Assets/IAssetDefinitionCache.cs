/*
 * Gives the block definition of an asset in a Rhino document, creating it on first use.
 */
using Eltador.Cad.Assets;
using Rhino;

namespace Eltador.Rhino.Plugin.Assets
{
    public interface IAssetDefinitionCache
    {
        RhinoAssetDefinition GetRhinoAssetDefinition(RhinoDoc rhinoDoc, PlaceableAsset asset);
    }
}
