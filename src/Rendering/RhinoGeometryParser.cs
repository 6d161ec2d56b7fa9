/*
 * Builds the renderer's exported scene tree from Rhino change-queue meshes and instances.
 * Definitions are parsed first, either as nested asset wrappers or as triangle geometry, and kept
 * in dictionaries keyed by mesh id that the instance parsers look up. The root from
 * CreateEmptyRoot rescales model units to metres and rotates Rhino's Z-up axes into the renderer's
 * frame. Later moves are written into existing instances by id.
 */
using System;
using System.Collections.Generic;
using Eltador.Cad.ExportedWorld;
using Eltador.Rhino.Plugin.Assets;
using Rhino;
using Rhino.Geometry;
using GlmSharp;
using Rhino.Render.ChangeQueue;
using System.Linq;

namespace Eltador.Rhino.Plugin.Rendering;

public class RhinoGeometryParser
{
    #region Public Methods

    public ExportedModelInstance CreateEmptyRoot(UnitSystem modelUnitSystem)
    {
        // Starts the root with a single child: an empty lights container with an identity
        // transform, whose definition uses the same special id.
        var lightsContainerInstance = new ExportedModelInstance()
        {
            Id = ExportId.SpecialLightsContainer,
            Definition = new ExportedModelDefinition()
            {
                Id = ExportId.SpecialLightsContainer,
                SubInstances = Array.Empty<ExportedModelInstance>(),
            },
            Transformation = dmat4.Identity,
            IsVisible = true,
            IsLayerVisible = true,
        };

        return new ExportedModelInstance()
        {
            Id = ExportId.SpecialRootInstance,
            Definition = new ExportedModelDefinition()
            {
                Id = ExportId.SpecialRootDefinition,
                SubInstances = new ExportedModelInstance[]
                {
                    lightsContainerInstance,
                },
            },
            Transformation = GetWorldTransformation(modelUnitSystem),
            IsVisible = true,
            IsLayerVisible = true,
        };
    }

    public bool ContainsAssetTransformations(Dictionary<ExportId, Transform> newTransforms, ExportedModelInstance[] instances)
    {
        // True only when some instance has an entry in newTransforms and also has the nested asset
        // shape that IsOnlyAsset checks.
        return instances.Any(t => newTransforms.ContainsKey(t.Id) && IsOnlyAsset(t));
    }

    public ExportedModelInstance[] ChangeInstancesTransforms(List<DynamicObjectTransform> objectTransforms, ExportedModelInstance[] instancesToChange)
    {
        var instanceIds = objectTransforms.Select(x => new ExportId(new MeshInstanceId(x.MeshInstanceId))).ToList();
        for (var i = 0; i < instancesToChange.Length; i++)
        {
            // IndexOf returns the first match, so if an id repeats in objectTransforms, its first
            // transform wins. Instances not listed keep their transform.
            var index = instanceIds.IndexOf(instancesToChange[i].Id);
            if (index != -1)
            {
                // The record is copied with the new transform and stored back into the caller's
                // array, which is also what the method returns.
                instancesToChange[i] = instancesToChange[i] with { Transformation = objectTransforms[index].Transform.ToGlm() };
            }
        }

        return instancesToChange;
    }


    /// <summary>
    /// The rotation is applied first and the uniform scale after it. For example, a Rhino point (1,
    /// 2, 3) in millimetres becomes (0.001, 0.003, -0.002).
    /// </summary>
    public static dmat4 GetWorldTransformation(UnitSystem modelUnitSystem)
    {
        // Eltador uses left-handed +X+Z-Y coordinates for its transformation matrices while Rhino is based on right-handed +X+Y+Z coordinates:
        // (+X,+Y,+Z)_Rhino -> +X+Z-Y_Eltador
        return dmat4.Scale(RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters)) * WorldTransformation;
    }

    /// <summary>
    /// These columns send Rhino X to X, Y to -Z and Z to Y.
    /// </summary>
    public static dmat3 WorldRotation { get; } = new(dvec3.UnitX, -dvec3.UnitZ, dvec3.UnitY);
    public static dmat4 WorldTransformation { get; } = new(WorldRotation);
    /// <summary>
    /// The rotation is orthonormal, so its transpose is its inverse.
    /// </summary>
    public static dmat4 InverseWorldTransformation { get; } = new(WorldRotation.Transposed);

    /// <summary>
    /// Exported assets are double nested instance _instanceDefinition
    /// Model Instance 1 (InstanceId = Rhino AssetId) -> Model Definition 1 (DefinitionId = Rhino AssetId) ->
    /// Model Instance 2 (InstanceId = Rhino AssetId) -> Model Definition 2(DefinitionId = AssetId, InstanceId = AssetId) -> ModelContent(ExportedAsset)
    /// </summary>
    internal static bool IsOnlyAsset(ExportedModelInstance instance)
    {
        // Requires exactly one sub-instance whose definition content is an ExportedAsset, which is
        // the shape TryParseAssetDefinition builds. Anything else, including a null definition,
        // gives false.
        if (instance.Definition is { SubInstances: { Length: 1 } })
        {
            return instance.Definition.SubInstances[0].Definition?.Content is ExportedAsset;
        }

        return false;
    }

    public static dmat4 GetTransformation(global::Rhino.DocObjects.RhinoObject obj, double fallbackScaling)
    {
        if (obj is not global::Rhino.DocObjects.MeshObject meshObject)
        {
            return dmat4.Identity;
        }

        // Re-map the world base given by Rhino to a left-handed axes system as used by Eltador
        var worldToLhw = new dmat4(dvec3.UnitX, dvec3.UnitZ, -dvec3.UnitY);

        // Apply asset-local scaling to transform the asset's geometry into the model's units
        var scale = dmat4.Scale(EltadorAssetManager.GetUnitScalingFactor(meshObject) ?? fallbackScaling);

        // worldToLhw is the transpose, and so the inverse, of WorldRotation, which undoes the
        // root's axis swap for asset content. The scale is applied before it.
        return worldToLhw * scale;
    }

    public bool TryParseAssetDefinition(global::Rhino.Render.ChangeQueue.Mesh mesh, UnitSystem documentUnit, out ExportedModelDefinition? definition)
    {
        // The using declaration disposes the Rhino object when the method returns, on both the
        // failure and the success path.
        using var rhinoObject = mesh.Object;

        var meshDefinitionGuid = mesh.Id();
        if (!EltadorAssetManager.TryGetAssetData(rhinoObject, out var assetData))
        {
            definition = null;
            return false;
        }

        // This factor converts metres to document units, so a millimetre document gives 1000. It
        // applies when the asset has no factor of its own, so asset geometry in metres lands in
        // model units before the root scales it by 0.001.
        var modelToWorldScalingFactor = RhinoMath.UnitScale(UnitSystem.Meters, documentUnit);
        var modelTransformation = GetTransformation(rhinoObject, modelToWorldScalingFactor);
        var definitionId = new ExportId(meshDefinitionGuid);

        definition = new ExportedModelDefinition()
        {
            Id = definitionId,
            SubInstances = new[]
            {
                new ExportedModelInstance()
                {
                    // The outer definition and its one wrapper instance share the mesh id. The
                    // innermost definition uses an ("Asset", id) tuple, so its id stays distinct
                    // from both.
                    Id = definitionId,
                    IsVisible = true,
                    IsLayerVisible = true,
                    Transformation = modelTransformation,
                    FrontMaterial = ExportId.Empty,
                    BackMaterial = ExportId.Empty,
                    Definition = new ExportedModelDefinition()
                    {
                        Id = new ExportId(("Asset", meshDefinitionGuid)),
                        Content = new ExportedAsset()
                        {
                            Id = assetData.Item1,
                            Source = assetData.Item2,
                        },
                    },
                    IsReadonly = rhinoObject.IsReference,
                },
            },
        };

        return true;
    }

    public ExportedModelDefinition ParseGeometryDefinition(System.Guid meshId, global::Rhino.Geometry.Mesh mesh)
    {
        var vertices = mesh.Vertices.Select(v => v.ToGlm()).ToArray();
        var normals = mesh.Normals.Select(n => n.ToGlm()).ToArray();
        // UVs are kept only when there is exactly one per vertex. Otherwise every vertex gets (0,
        // 0), so the UV array still matches the points in length.
        var uvs = mesh.TextureCoordinates.Count == mesh.Vertices.Count
            ? mesh.TextureCoordinates.Select(t => t.ToGlm()).ToArray()
            : Enumerable.Repeat(vec2.Zero, mesh.Vertices.Count).ToArray();

        var triangleIndices = GetTriangleIndices(mesh);

        var meshDefinitionId = new ExportId(meshId);

        // Both sides take UseParentMaterial, leaving the material to the instances that reference
        // this definition, which set FrontMaterial and BackMaterial themselves.
        var face = new ExportedFace
        {
            Id = meshDefinitionId,
            MaterialFront = ExportId.UseParentMaterial,
            MaterialBack = ExportId.UseParentMaterial,
            Points = vertices,
            Normals = normals,
            UvsFront = uvs,
            TriangleIndices = triangleIndices,
            IsVisible = true,
            IsLayerVisible = true,
        };

        return new ExportedModelDefinition
        {
            Id = meshDefinitionId,
            Content = new ExportedGeometry
            {
                Faces = new[] { face },
            },
        };
    }

    public bool TryParseAssetInstance(MeshInstance meshInstance, global::Rhino.DocObjects.ObjectAttributes? attributes, IReadOnlyDictionary<System.Guid, ExportedModelDefinition> assetDefinitions, out ExportedModelInstance? instance)
    {
        // Only meshes already parsed into assetDefinitions qualify; any other mesh gives false and
        // a null instance.
        if (!assetDefinitions.TryGetValue(meshInstance.MeshId, out var definition))
        {
            instance = null;
            return false;
        }

        var parametricOptions = string.Empty;
        if (attributes != null)
        {
            parametricOptions = EltadorAssetManager.ReadParametricOptions(attributes);
        }

        // Pairing InstanceId with ParentId gives the same instance distinct ids under different
        // parents. The instance is read-only when its parent is not the root, and asset instances
        // carry no material.
        instance = new ExportedModelInstance()
        {
            Id = new ExportId(new MeshInstanceId(meshInstance.InstanceId, meshInstance.ParentId)),
            Definition = definition,
            FrontMaterial = ExportId.NoMaterial,
            BackMaterial = ExportId.NoMaterial,
            IsVisible = true,
            IsLayerVisible = true,
            IsReadonly = meshInstance.ParentId != meshInstance.RootId,
            Transformation = meshInstance.Transform.ToGlm(),
            AssetParametricOptionsData = parametricOptions,
        };

        return true;
    }

    public void ParseGeometryInstance(MeshInstance meshInstance, IReadOnlyDictionary<System.Guid, ExportedModelDefinition> geometryDefinition, ExtraMeshInstanceInformation meshInstanceExtraInfo, out ExportedModelInstance instance)
    {
        // Both sides start from the mesh instance's own material. Each side is replaced only by an
        // extra-info id that is neither Empty nor NoMaterial, so a back-only override leaves the
        // front on the instance material.
        var frontMaterialId = new ExportId(meshInstance.MaterialId);
        var backMaterialId = frontMaterialId;

        if (meshInstanceExtraInfo.FrontMaterialId != ExportId.Empty && meshInstanceExtraInfo.FrontMaterialId != ExportId.NoMaterial)
        {
            frontMaterialId = meshInstanceExtraInfo.FrontMaterialId;
        }

        if (meshInstanceExtraInfo.BackMaterialId != ExportId.Empty && meshInstanceExtraInfo.BackMaterialId != ExportId.NoMaterial)
        {
            backMaterialId = meshInstanceExtraInfo.BackMaterialId;
        }

        // geometryDefinition must already hold meshInstance.MeshId; unlike the asset parser, this
        // has no path that returns false.
        instance = new ExportedModelInstance()
        {
            Id = new ExportId(new MeshInstanceId(meshInstance.InstanceId, meshInstance.ParentId)),
            Definition = geometryDefinition[meshInstance.MeshId],
            FrontMaterial = frontMaterialId,
            BackMaterial = backMaterialId,
            IsVisible = true,
            IsLayerVisible = true,
            IsReadonly = meshInstance.ParentId != meshInstance.RootId,
            Transformation = meshInstance.Transform.ToGlm(),
            AssetParametricOptionsData = string.Empty,
        };
    }
    #endregion Public Methods

    #region Private Methods

    private static int[] GetTriangleIndices(global::Rhino.Geometry.Mesh mesh)
    {
        // The capacity assumes every face is a quad, since a quad yields six indices.
        var triangeIndices = new List<int>(mesh.Faces.Count * 6);

        foreach (var face in mesh.Faces)
        {
            triangeIndices.Add(face.A);
            triangeIndices.Add(face.B);
            triangeIndices.Add(face.C);

            // Quads are split along the A-C diagonal, so quad (0, 1, 2, 3) gives triangles (0, 1,
            // 2) and (0, 2, 3). Triangle faces add only the first three indices.
            if (face.IsQuad)
            {
                triangeIndices.Add(face.A);
                triangeIndices.Add(face.C);
                triangeIndices.Add(face.D);
            }
        }

        return triangeIndices.ToArray();
    }

    #endregion Private Methods
}
