/*
 * Stores and reads asset metadata on Rhino geometry. The asset id, its source and the
 * millimetre-to-model unit scale are user strings on the single mesh inside an instance
 * definition, while parametric options are a user string on each instance object's attributes.
 * CreateAssetDefinition builds that mesh and definition and the CreateAssetInstance overloads add
 * instances of it. The lookup methods recover definitions and metadata from an existing document,
 * so definitions written here can be found again by GetAllAssetDefinitions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eltador.Cad.Assets;
using Eltador.Rhino.Plugin.RenderingSync;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Assets
{
    public static class EltadorAssetManager
    {
        internal const string AssetIdKey = "Eltador.Asset.Id";
        internal const string AssetSourceKey = "Eltador.Asset.Source";
        private const string AssetUnitScale = "Eltador.Asset.UnitScale";
        private const string AssetParametricOptionsKey = "Eltador.Asset.ParametricOptions";

        private const string RemoteSource = "REMOTE";
        private const string LocalSource = "LOCAL";
        /// <summary>
        /// Marker stored in place of null or empty options; ReadParametricOptions maps it back to
        /// an empty string.
        /// </summary>
        private const string EmptyParametricOptionsString = "\x03"; // nobody would call a parameter like this

        public static bool TryGetAssetData(RhinoObject obj, out (Guid, AssetSourceType) assetData)
        {
            assetData = default;

            // Only mesh objects can carry asset data; anything else returns false with a default
            // tuple.
            if (obj is not MeshObject meshObject)
            {
                return false;
            }

            var assetId = meshObject.Geometry.GetUserString(AssetIdKey);
            var assetSourceString = meshObject.Geometry.GetUserString(AssetSourceKey);

            var guidParsed = Guid.TryParse(assetId, out assetData.Item1);
            // A missing source means Remote, and an unrecognised source string throws from
            // ParseAssetSource instead of returning false. The return value reflects only whether
            // the id parsed.
            assetData.Item2 = string.IsNullOrEmpty(assetSourceString) ? AssetSourceType.Remote : ParseAssetSource(assetSourceString);

            return guidParsed;
        }

        public static Dictionary<Guid, RhinoAssetDefinition> GetAllAssetDefinitions(RhinoDoc doc)
        {
            var assetIdToDefinition = new Dictionary<Guid, RhinoAssetDefinition>();
            // Definitions flagged as deleted are skipped, so their assets are not reported.
            var nonDeletedDefinitions = doc.InstanceDefinitions.Where(d => !d.IsDeleted);

            foreach (var definition in nonDeletedDefinitions)
            {
                // Definitions that are not a single tagged mesh are ignored, so ordinary blocks in
                // the document do not appear in the result.
                if (TryGetAssetDefinition(definition, out var outDefinition))
                {
                    // This condition shouldn't occur. If we somehow come across an asset id we already know, only the first definition is kept.
                    if (!assetIdToDefinition.ContainsKey(outDefinition.AssetId))
                    {
                        assetIdToDefinition.Add(outDefinition.AssetId, outDefinition);
                    }
                }
            }

            return assetIdToDefinition;
        }

        public static RhinoAssetDefinition CreateAssetDefinition(RhinoDoc doc, PlaceableAsset asset)
        {
            // GetUnusedInstanceDefinitionName returns a name, based on the asset name, that no
            // existing definition uses, so repeated imports of one asset do not clash by name.
            string definitionName = doc.InstanceDefinitions.GetUnusedInstanceDefinitionName(asset.Name);

            // Create one mesh that has all points and faces. Add meta data as custom key value pairs.
            var assetMesh = new Mesh();
            var unitScale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            // Each point is swapped so the asset's y axis becomes Rhino's z axis and its z axis
            // becomes negative y, then scaled into model units. In a centimetre model unitScale is
            // 0.1, so a vertex at (0, 500, 0) mm ends at (0, 0, 50).
            assetMesh.Vertices.AddVertices(asset.Points.Select(point => new Point3d(new Vector3d(point.x, -point.z, point.y) * unitScale)));
            int[] indices = asset.TriangleIndices;

            // Each face in a mesh has either three or four vertex indices forming a triangular or quadrangular face, but we can assume all indices describe a triangular face.
            for (var i = 0; i < indices.Length; i += 3)
            {
                assetMesh.Faces.AddFace(indices[i], indices[i + 1], indices[i + 2]);
            }

            assetMesh.SetUserString(AssetIdKey, asset.Id.ToString());
            assetMesh.SetUserString(AssetSourceKey, FormatAssetSource(asset.AssetSource));
            // Invariant culture fixes the decimal separator, so GetUnitScalingFactor parses the
            // same value under any locale.
            assetMesh.SetUserString(AssetUnitScale, unitScale.ToString(CultureInfo.InvariantCulture));

            var attributes = new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };

            // The definition's base point is the origin, so each instance is positioned entirely
            // by its instance transform.
            var definitionIndex = doc.InstanceDefinitions.Add(definitionName, string.Empty, Point3d.Origin, assetMesh, attributes);

            return new RhinoAssetDefinition(asset.Id, asset.AssetSource, definitionIndex);
        }

        public static AssetPlacementResult CreateAssetInstance(RhinoDoc doc, RhinoAssetDefinition rhinoAssetDefinition, Point3d point, string parametricOptionsData)
        {
            try
            {
                var objectAttributes = new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };

                // Options are written before the object is added, so the instance is created with
                // them. Any exception in this block is returned as a failed, handled result
                // instead of propagating.
                if (!WriteParametricOptions(objectAttributes, parametricOptionsData))
                {
                    throw new InvalidOperationException("ParametricOptionsData could not be set.");
                }

                // Only a translation is applied: the definition origin lands on the picked point
                // with no rotation or scaling. An empty id means no instance was added.
                if (doc.Objects.AddInstanceObject(rhinoAssetDefinition.DefinitionTableIndex, dmat4.Translate(point.X, point.Y, point.Z).ToTransform(), objectAttributes) == Guid.Empty)
                {
                    throw new InvalidOperationException("The asset instance could not be added.");
                }

                return AssetPlacementResult.CreateSucceeded(isHandled: true);
            }
            catch (Exception e)
            {
                return AssetPlacementResult.CreateFailed(isHandled: true, reason: e.Message);
            }
        }

        public static void CreateAssetInstance(RhinoDoc doc, RhinoAssetDefinition rhinoAssetDefinition, Transform transform, string parametricOptionsData)
        {
            // Unlike the point overload, this one lets exceptions propagate and sets the options
            // after adding, through a separate attribute modification.
            var guid = doc.Objects.AddInstanceObject(rhinoAssetDefinition.DefinitionTableIndex, transform);
            var instanceObject = (InstanceObject)doc.Objects.FindId(guid);
            ModifyObjectParamentricOptions(doc, instanceObject, parametricOptionsData);
        }

        public static double? GetUnitScalingFactor(MeshObject assetMesh)
        {
            // Null when the key is missing or is not a number; AssetRepository then falls back to
            // the current document scaling.
            if (double.TryParse(assetMesh.Geometry.GetUserString(AssetUnitScale), NumberStyles.Float, CultureInfo.InvariantCulture, out var unitScale))
            {
                return unitScale;
            }

            return null;
        }

        public static string ReadParametricOptions(ObjectAttributes objectAttributes)
        {
            var readParametricOptions = objectAttributes.GetUserString(AssetParametricOptionsKey);
            return (readParametricOptions == EmptyParametricOptionsString) ? string.Empty : readParametricOptions;
        }

        public static bool WriteParametricOptions(ObjectAttributes objectAttributes, string parametricOptionsData)
        {
            parametricOptionsData = string.IsNullOrEmpty(parametricOptionsData) ? EmptyParametricOptionsString : parametricOptionsData;
            return objectAttributes.SetUserString(AssetParametricOptionsKey, parametricOptionsData);
        }

        private static bool TryGetAssetDefinition(InstanceDefinition instanceDefinition, out RhinoAssetDefinition definition)
        {
            definition = null;

            // An asset definition must contain exactly one object, and that object must be a mesh.
            if (TryGetSingleMesh(instanceDefinition, out var singleMesh) == false)
            {
                return false;
            }

            var index = instanceDefinition.Index;

            if (Guid.TryParse(singleMesh.Geometry.GetUserString(AssetIdKey), out Guid assetId) == false)
            {
                return false;
            }

            var assetSourceString = singleMesh.Geometry.GetUserString(AssetSourceKey);
            var assetSource = string.IsNullOrEmpty(assetSourceString) ? AssetSourceType.Remote : ParseAssetSource(assetSourceString);

            definition = new RhinoAssetDefinition(assetId, assetSource, index);
            return true;
        }

        private static bool TryGetSingleMesh(InstanceDefinition definition, out MeshObject singleMesh)
        {
            if (definition.ObjectCount == 1 && definition.GetObjects()[0] is MeshObject meshObject)
            {
                singleMesh = meshObject;
                return true;
            }

            singleMesh = null;
            return false;
        }

        /// <summary>
        /// Inverse of FormatAssetSource. Its two string constants are the only accepted values, and
        /// anything else throws ArgumentOutOfRangeException.
        /// </summary>
        private static AssetSourceType ParseAssetSource(string source)
        {
            return source switch
            {
                RemoteSource => AssetSourceType.Remote,
                LocalSource => AssetSourceType.Local,
                _ => throw new ArgumentOutOfRangeException(nameof(source), source, null)
            };
        }

        internal static string FormatAssetSource(AssetSourceType source)
        {
            return source switch
            {
                AssetSourceType.Remote => RemoteSource,
                AssetSourceType.Local => LocalSource,
                _ => throw new ArgumentOutOfRangeException(nameof(source), source, null)
            };
        }

        private static void ModifyObjectParamentricOptions(
            RhinoDoc document,
            InstanceObject objectToModify,
            string parametricOptionsData)
        {
            // Same copy-then-commit sequence as modifications in AssetRepository; if either step
            // fails, an InvalidOperationException is thrown.
            var objectAttributes = objectToModify.Attributes.Duplicate();

            if (!WriteParametricOptions(objectAttributes, parametricOptionsData))
            {
                throw new InvalidOperationException($"Asset {objectToModify}'s ParametricOptionsData could not be modified.");
            }

            if (!document.Objects.ModifyAttributes(objectToModify, objectAttributes, quiet: true) )
            {
                throw new InvalidOperationException($"Asset {objectToModify}'s Attributes could not be modified.");
            }
        }
    }
}
