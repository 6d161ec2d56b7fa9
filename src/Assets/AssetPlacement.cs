/*
 * Places a single asset at a picked point in the active document and wraps the creation in one
 * undo step. The cached Rhino instance definition for the asset is looked up and an instance is
 * added at the point. Exceptions thrown during placement are turned into a failed, handled result
 * that carries the exception message.
 */
using Eltador.Cad.Assets;
using Eltador.Cad.Documents;
using Eltador.Localization;
using Eltador.Rhino.Plugin.Documents;
using Rhino;
using Rhino.Geometry;
using RhinoStrings = Eltador.Localization.Rhino;

namespace Eltador.Rhino.Plugin.Assets
{
    public class AssetPlacement : IAssetPlacement
    {
        private readonly ICadDocuments _documents;
        private readonly IAssetDefinitionCache _assetDefinitionCache;

        public AssetPlacement(ICadDocuments documents, IAssetDefinitionCache assetDefinitionCache)
        {
            _documents = documents;
            _assetDefinitionCache = assetDefinitionCache;
        }

        public AssetPlacementResult PlaceAssetInActiveDocument(PlaceableAsset asset, string parametricOptionsData, Point3d point)
        {
            var rhinoDoc = GetVerifiedRhinoDoc();
            var description = string.Format(RhinoStrings.AssetPlacement_Creating_HelpText, asset.Name);

            return RhinoUndo.ExecuteWithUndo(rhinoDoc, description,
                () => PlaceAsset(rhinoDoc, asset, parametricOptionsData, point),
                e => AssetPlacementResult.CreateFailed(isHandled: true, reason: e.Message));
        }

        private AssetPlacementResult PlaceAsset(RhinoDoc rhinoDoc, PlaceableAsset asset, string parametricOptionsData, Point3d point)
        {
            var rhinoAssetDefinition = _assetDefinitionCache.GetRhinoAssetDefinition(rhinoDoc, asset);
            return EltadorAssetManager.CreateAssetInstance(rhinoDoc, rhinoAssetDefinition, point, parametricOptionsData);
        }

        private RhinoDoc GetVerifiedRhinoDoc()
        {
            // The active document must be a RhinoDocument, or the cast throws. VerifyAccess runs
            // before the underlying RhinoDoc is handed out.
            var rhinoDoc = (RhinoDocument)_documents.ActiveDocument;
            rhinoDoc.VerifyAccess();
            return rhinoDoc.Document;
        }
    }
}
