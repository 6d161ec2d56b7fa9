/*
 * Applies single create, delete and modify operations to a Rhino document. Each operation's
 * transformation is given in millimetres in the parser's world frame and is converted into Rhino
 * model space. An existing asset is located by reverse-mapping its FlatWorld instance id to a tree
 * path whose last two entries name the asset mesh and its owning instance object. Failures are
 * thrown as exceptions so a batch runner can record them per operation.
 */
using System;
using System.Runtime.CompilerServices;
using Eltador.Cad.Assets;
using Eltador.Cad.FlatWorld;
using Eltador.Rhino.Plugin.RenderingSync;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Assets
{
    public class AssetRepository
    {
        private readonly RhinoDoc _document;
        private readonly IAssetDefinitionCache _assetDefinitionCache;
        private readonly FlatWorldContext _worldContext;

        /// <summary>
        /// Factor from millimetres to the current model unit, e.g. 0.001 for a model in metres. It
        /// is read on every access, so a change of model units is picked up.
        /// </summary>
        private double DocumentScaling =>
            RhinoMath.UnitScale(UnitSystem.Millimeters, _document.ModelUnitSystem);

        public AssetRepository(RhinoDoc document, IAssetDefinitionCache assetDefinitionCache, FlatWorldContext worldContext)
        {
            _document = document;
            _assetDefinitionCache = assetDefinitionCache;
            _worldContext = worldContext;
        }

        /// <summary>
        /// Read the product right to left: a point is mapped by WorldTransformation, divided by the
        /// geometry's unit scale to reach millimetres, transformed by the operation, scaled into
        /// document units and mapped back by the inverse. With equal factors the linear part is
        /// unchanged but translation is scaled, so in a metre model a 1000 mm shift becomes 1 m.
        /// </summary>
        private static dmat4 TransformIntoRhinoWorld(dmat4 transformation, double geometryScalingFactor, double documentScalingFactor)
        {
            var scaling = dmat4.Scale(documentScalingFactor);
            var invScaling = dmat4.Scale(1 / geometryScalingFactor);
            var invGlobal = RhinoGeometryParser.InverseWorldTransformation;
            var global = RhinoGeometryParser.WorldTransformation;
            return invGlobal * scaling * transformation * invScaling * global;
        }

        private static Transform ToRhinoSpace(dmat4 transformation, double geometryScalingFactor, double documentScalingFactor)
        {
            var world = TransformIntoRhinoWorld(transformation, geometryScalingFactor, documentScalingFactor);
            return world.ToTransform();
        }

        public void Execute(CreateOperation createOperation)
        {
            var scalingFactor = DocumentScaling;
            // Creation passes the document scaling as both factors because new definitions are
            // built with the current model unit scale.
            var transform = ToRhinoSpace(createOperation.Transformation, scalingFactor, scalingFactor);
            var rhinoAssetDefinition = _assetDefinitionCache.GetRhinoAssetDefinition(_document, createOperation.Asset);

            EltadorAssetManager.CreateAssetInstance(
                _document,
                rhinoAssetDefinition,
                transform,
                createOperation.ParametricOptionsData);
        }

        public void Execute(DeleteOperation deleteOperation)
        {
            var (obj, _) = FindAsset(deleteOperation.AssetInstanceId);
            // Deletion removes the owning instance object that FindAsset returns, not the mesh
            // inside its definition.
            if (!_document.Objects.Delete(obj))
            {
                throw new InvalidOperationException($"Asset {obj} could not be deleted.");
            }
        }

        public void Execute(ModifyOperation modifyOperation)
        {
            var (obj, assetMesh) = FindAsset(modifyOperation.AssetInstanceId);
            ModifyObjectTransform(modifyOperation.Transformation, assetMesh, obj);
            ModifyObjectParamentricOptions(obj, modifyOperation.ParametricOptionsData);
        }

        private void ModifyObjectTransform(dmat4 operationTransformation, MeshObject assetMesh, InstanceObject objectToModify)
        {
            var instanceUnitScalingFactor = EltadorAssetManager.GetUnitScalingFactor(assetMesh);
            // The unit scale stored on the mesh when the definition was built takes priority. A
            // definition built in a millimetre model and later edited in a metre model is
            // therefore divided by 1 and then scaled by 0.001. Only a mesh without a readable
            // stored scale falls back to the current document scaling.
            var geometryScalingFactor = instanceUnitScalingFactor ?? DocumentScaling;

            var world = TransformIntoRhinoWorld(operationTransformation, geometryScalingFactor, DocumentScaling);
            // Rhino applies the matrix on top of the existing instance transform X. Multiplying by
            // X inverse makes the final instance transform exactly world: world * X⁻¹ * X = world.
            var convertedTransformation = world * objectToModify.InstanceXform.ToGlm().Inverse;

            var didTransform = _document.Objects.Transform(objectToModify, convertedTransformation.ToTransform(), deleteOriginal: true) != Guid.Empty;
            if (!didTransform)
            {
                throw new InvalidOperationException($"Asset {objectToModify} could not be transformed.");
            }
        }

        private void ModifyObjectParamentricOptions(InstanceObject objectToModify, string parametricOptionsData)
        {
            // Attributes are edited on a duplicate and then committed through the object table;
            // quiet suppresses Rhino's warning messages.
            var objectAttributes = objectToModify.Attributes.Duplicate();

            if (!EltadorAssetManager.WriteParametricOptions(objectAttributes, parametricOptionsData))
            {
                throw new InvalidOperationException($"Asset {objectToModify}'s ParametricOptionsData could not be modified.");
            }

            if (!_document.Objects.ModifyAttributes(objectToModify, objectAttributes, quiet: true))
            {
                throw new InvalidOperationException($"Asset {objectToModify}'s Attributes could not be modified.");
            }
        }

        private (InstanceObject obj, MeshObject meshObject) FindAsset(FlatWorldContentInstanceId assetInstanceId)
        {
            var treePath = _worldContext.ReverseMapInstanceId(assetInstanceId);

            // The leaf entry must be a (string, Guid) pair tagged AssetInternalDefinitionInstance,
            // where the Guid is the id of the asset mesh object.
            if (treePath.PathFromRootToLeaf.Length < 1 ||
                treePath.PathFromRootToLeaf[^1].Id is not ITuple { Length: 2 } objectIdents1 ||
                objectIdents1[0] is not string objectType1 ||
                objectIdents1[1] is not Guid meshObjectId ||
                !objectType1.Equals(RhinoGeometryParser.AssetInternalDefinitionInstance))
            {
                throw new ArgumentException("Asset not defined with correct entity path.");
            }

            // Its parent entry must be a (string, MeshInstanceId) pair tagged AssetInstance, whose
            // ParentId is the id of the owning instance object. A path with fewer than two entries
            // fails here.
            if (treePath.PathFromRootToLeaf.Length < 2 ||
                treePath.PathFromRootToLeaf[^2].Id is not ITuple { Length: 2 } objectIdents2 ||
                objectIdents2[0] is not string objectType2 ||
                objectIdents2[1] is not MeshInstanceId instanceId ||
                !objectType2.Equals(RhinoGeometryParser.AssetInstance))
            {
                throw new ArgumentException("Asset not defined with correct entity path.");
            }

            if (_document.Objects.FindId(meshObjectId) is not MeshObject mesh)
            {
                throw new ArgumentException($"MeshObject with id {meshObjectId} could not be found in document {_document.Name}.");
            }

            if (_document.Objects.FindId(instanceId.ParentId) is not InstanceObject instanceObject)
            {
                throw new ArgumentException($"InstanceObject with id {instanceId} could not be found in document {_document.Name}.");
            }

            return (instanceObject, mesh);
        }
    }
}
