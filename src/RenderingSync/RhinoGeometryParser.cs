/*
 * Builds the renderer's scene description from Rhino meshes. Each mesh becomes either an asset
 * wrapper, for meshes that carry asset data, or a plain triangle geometry definition. Each
 * placement then becomes an instance with a hierarchy path, persistent ids, layer, materials and
 * transform. CreateEmptyRoot supplies the root, whose transform turns document units into metres
 * and applies the fixed world rotation. Definitions are parsed first and then looked up by mesh id
 * when instances are built. Later transform changes are patched into existing instances by id, not
 * rebuilt.
 */
using Eltador.Cad.Assets;
using Eltador.Cad.ExportedWorld;
using Eltador.Rhino.Plugin.Assets;
using Eltador.UnitConversion;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using System.Collections.Generic;
using System.Linq;

namespace Eltador.Rhino.Plugin.RenderingSync
{
	public class RhinoGeometryParser
	{
		/// <summary>
		/// Fixed to Eltador standard (Y-up right handed) such that light geometries and others are independent of the actual Rhino document settings.
		/// </summary>
		public static dmat3 WorldRotation { get; } = new(dvec3.UnitX, -dvec3.UnitZ, dvec3.UnitY);
		/// <summary>
		/// Every column of WorldRotation is a unit axis, so its transpose is its inverse;
		/// InverseWorldTransformation relies on this.
		/// </summary>
		public static dmat4 WorldTransformation { get; } = new(WorldRotation);
		public static dmat4 InverseWorldTransformation { get; } = new(WorldRotation.Transposed);


		/// <summary>
		/// Tags paired with a Guid to build ExportIds, so the same mesh id yields distinct ids for
		/// its asset wrapper, its inner instance, its geometry definition and its instances.
		/// </summary>
		public static readonly string AssetExternalDefinition = "AssetExternalDefinition";
		public static readonly string AssetInternalDefinitionInstance = "AssetInternalDefinitionInstance";
		public static readonly string AssetInternalDefinition = "AssetInternalDefinition";
		public static readonly string GeometryDefinition = "GeometryDefinition";
		public static readonly string GeometryInstance = "GeometryInstance";
		public static readonly string AssetInstance = "AssetInstance";

		/// <summary>
		/// Returns a root whose transform scales document units to metres and applies the world
		/// rotation. Its only child is an empty lights container with an identity transform, so
		/// anything placed there inherits just the root's transform.
		/// </summary>
		public ExportedModelInstance CreateEmptyRoot(UnitSystem modelUnitSystem)
		{
			var innerInstance = new ExportedModelInstance()
			{
				Id = ExportId.SpecialLightsContainer,
				Definition = new ExportedModelDefinition()
				{
					Id = ExportId.SpecialLightsContainer,
					SubInstances = new ExportedModelInstance[] { },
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
					SubInstances =
						new ExportedModelInstance[]
						{
							innerInstance
						}
				},
				Transformation = GetWorldTransformation(modelUnitSystem),
				IsVisible = true,
				IsLayerVisible = true,
			};
		}

		public bool ContainsAssetTransformations(Dictionary<ExportId, Transform> newTransforms, ExportedModelInstance[] instances)
		{
			// True when at least one instance both has a new transform and has the single-asset
			// shape built by TryParseAssetDefinition.
			return instances.Any(t => newTransforms.ContainsKey(t.Id) && IsSingleAssetInstance(t));
		}

		public ExportedModelInstance[] ChangeInstancesTransforms(List<DynamicObjectTransform> objectTransforms, ExportedModelInstance[] instancesToChange)
		{
			// Geometry and asset instance ids pair a tag with a MeshInstanceId, which compares by
			// its Id alone, so the MeshInstanceIds are matched; the list stays in the same order as
			// objectTransforms so an index found here selects the matching transform.
			List<MeshInstanceId> transformInstanceIds =
				objectTransforms.Select(x => new MeshInstanceId(x.MeshInstanceId)).ToList();

			for (int i = 0; i < instancesToChange.Length; i++)
			{
				// Linear search per instance; with duplicate ids the first transform in the list
				// wins.
				int objectTransformIndex = instancesToChange[i].Id.Id is ValueTuple<string, MeshInstanceId> instanceId
					? transformInstanceIds.IndexOf(instanceId.Item2)
					: -1;
				if (objectTransformIndex == -1)
					continue;

				var newTransformation = objectTransforms[objectTransformIndex].Transform.ToGlm();
				// `with` creates a modified copy of the record and writes it back into the array.
				// The caller's array is changed in place and also returned.
				instancesToChange[i] = instancesToChange[i] with { Transformation = newTransformation };
			}

			return instancesToChange;
		}

		internal static int[] GetTriangleIndices(global::Rhino.Geometry.Mesh mesh)
		{
			// Capacity of six indices per face covers the worst case in which every face is a
			// quad.
			var indices = new List<int>(mesh.Faces.Count * 6);
			foreach (var face in mesh.Faces)
			{
				// A quad A,B,C,D is split along the A–C diagonal into (A,B,C) and (A,C,D); a
				// triangle contributes only the first three indices.
				indices.AddRange(new[] { face.A, face.B, face.C });
				if (face.IsQuad)
					indices.AddRange(new[] { face.A, face.C, face.D });
			}

			return indices.ToArray();
		}

		public static dmat4 GetWorldTransformation(UnitSystem modelUnitSystem)
		{
			// Example: for millimetres UnitScale gives 0.001, so one document unit becomes 0.001 m
			// after the rotation.
			return dmat4.Scale(RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters))
				* WorldTransformation;
		}

		public static dmat4 GetTransformation(RhinoObject obj, double fallbackScaling)
		{
			switch (obj)
			{
				case MeshObject meshObj:
				{
					// The asset's own scaling factor takes priority; the fallback applies only
					// when none is stored on the object.
					double scaling = EltadorAssetManager.GetUnitScalingFactor(meshObj) ?? fallbackScaling;

					//Rotation due to Yup -> Zup
					var rotMat = new dmat4(dvec3.UnitX, dvec3.UnitZ, -dvec3.UnitY);
					// Because the scale sits on the right, it is applied before the Y-up to Z-up
					// rotation; any object that is not a MeshObject gets identity.
					return rotMat * dmat4.Scale(scaling);
				}
				default:
					return dmat4.Identity;
			}

		}

		private static string GetName(ObjectAttributes objectAttributes)
		{
			if (string.IsNullOrEmpty(objectAttributes.Name))
				return objectAttributes.ObjectId.ToString();

			return objectAttributes.Name;
		}

		public static string GetLayerName(ObjectAttributes objectAttributes)
		{
			return $"Layer {objectAttributes.LayerIndex}";
		}

		public bool TryParseAssetDefinition(global::Rhino.Render.ChangeQueue.Mesh mesh, UnitSystem documentUnit, out ExportedModelDefinition? definition)
		{
			// The RhinoObject is disposed when this block ends, so none of it is used after the
			// definition is built.
			using (RhinoObject rhinoObj = mesh.Object)
			{
				if (!EltadorAssetManager.TryGetAssetData(rhinoObj, out (System.Guid AssetId, AssetSourceType SourceType) asset))
				{
					definition = null;
					return false;
				}

				// Converts metres into document units. Example: a millimetre document gives 1000,
				// so an asset stored in metres is scaled up to match document coordinates.
				double fallbackScaling = RhinoMath.UnitScale(UnitSystem.Meters, documentUnit);
				dmat4 transformation = GetTransformation(rhinoObj, fallbackScaling);

				System.Guid meshId = rhinoObj.Id;

				// Three nested levels share one mesh id: an outer definition, a single inner
				// instance carrying the asset transform, and an inner definition whose content is
				// the asset reference. IsSingleAssetInstance checks for this shape.
				definition = new ExportedModelDefinition
				{
					Id = new ExportId((AssetExternalDefinition, meshId)),
					SubInstances = new[]
					{
						new ExportedModelInstance
						{
							Id = new ExportId((AssetInternalDefinitionInstance, meshId)),
							IsVisible = true,
							IsLayerVisible = true,
							Transformation = transformation,
							FrontMaterial = ExportId.Empty,
							BackMaterial = ExportId.Empty,
							Definition = new ExportedModelDefinition
							{
								Id = new ExportId((AssetInternalDefinition, meshId)),
								Content = new ExportedAsset { Id = asset.AssetId, Source = asset.SourceType }
							},
							IsReadonly = rhinoObj.IsReference
						}
					}
				};
				return true;
			}
		}

		public ExportedModelDefinition ParseGeometryDefinition(System.Guid meshId, global::Rhino.Geometry.Mesh mesh)
		{
			vec3[] vertices = mesh.Vertices.Select(GeometryExtensions.ToGlm).ToArray();
			vec3[] normals = mesh.Normals.Select(GeometryExtensions.ToGlm).ToArray();
			// UVs are exported only when there is exactly one per vertex; otherwise every vertex
			// gets (0,0) so the arrays stay the same length.
			vec2[] meshTextures = mesh.TextureCoordinates.Count == mesh.Vertices.Count
				? mesh.TextureCoordinates.Select(GeometryExtensions.ToGlm).ToArray()
				: Enumerable.Repeat(vec2.Zero, mesh.Vertices.Count).ToArray();
			int[] triangleIndexes = GetTriangleIndices(mesh);

			var face = new ExportedFace
			{
				Id = new ExportId(meshId),
				MaterialFront = ExportId.UseParentMaterial,
				MaterialBack = ExportId.UseParentMaterial,
				Points = vertices,
				Normals = normals,
				UvsFront = meshTextures,
				TriangleIndices = triangleIndexes,
				IsVisible = true,
				IsLayerVisible = true
			};

			return new ExportedModelDefinition
			{
				Id = new ExportId((GeometryDefinition, meshId)),
				Content = new ExportedGeometry
				{
					Faces = new[]
					{
						face
					}
				}
			};
		}
		
		public bool TryParseAssetInstance( 
			RhinoDoc rhinoDoc,
			MeshInstance meshInstance, 
			IReadOnlyDictionary<System.Guid, ExportedModelDefinition> assetDefinitions, 
			out ExportedModelInstance instance)
		{
			// Fails when the mesh has no asset definition or has no ancestry, because the group id
			// and parametric options come from the last ancestry record.
			if (!assetDefinitions.TryGetValue(meshInstance.MeshId, out ExportedModelDefinition definition) 
				|| meshInstance.Ancestry.Length == 0)
			{
				instance = null;
				return false;
			}
			
			System.Guid groupId = meshInstance.Ancestry.Last().ReferenceId;
			var groupIdData = new ExportId(groupId);
			
			string parametricOptions = string.Empty;
			if (meshInstance.Ancestry.Last().ReferenceAttributes is { } groupAttributes)
			{
				parametricOptions = EltadorAssetManager.ReadParametricOptions(groupAttributes);
			}

			(string[] names, string[] instanceIds) = ParseAncestry(meshInstance);

			instance = new ExportedModelInstance
			{
				Id = new ExportId((AssetInstance, new MeshInstanceId(meshInstance.InstanceId, groupId))),
				SceneHierarchyPath = names,
				GroupId = groupIdData,
				Definition = definition,
				PersistentId = instanceIds,
				FrontMaterial = ExportId.NoMaterial,
				BackMaterial = ExportId.NoMaterial,
				IsVisible = true,
				LayerName = GetLayerName(meshInstance.ObjectAttributes),
				IsLayerVisible = true,
				IsReadonly = !(meshInstance.Ancestry.Length == 1),
				Transformation = meshInstance.Transform.ToGlm(),
				AssetParametricOptionsData = parametricOptions
			};
			return true;
		}

		public ExportedModelInstance ParseGeometryInstance(
			RhinoDoc rhinoDoc,
			MeshInstance meshInstance,
			IReadOnlyDictionary<System.Guid, ExportedModelDefinition> geometryDefinition,
			ExtraMeshInstanceInformation meshInstanceExtraInfo)
		{
			var material = new ExportId(meshInstance.MaterialId);
			var materialBack = material;
			
			// clumsy at the moment, since for a mesh object we do not know the materialbackid (easily)
			// the materialId could be back as well as front (so we apply it twice)
			// however, if a backmaterial is specified that should be used
			if (meshInstanceExtraInfo.FrontMaterialId != ExportId.Empty &&
			    meshInstanceExtraInfo.FrontMaterialId != ExportId.NoMaterial)
			{
				material = meshInstanceExtraInfo.FrontMaterialId;	
			}
			if (meshInstanceExtraInfo.BackMaterialId != ExportId.Empty &&
			    meshInstanceExtraInfo.BackMaterialId != ExportId.NoMaterial)
			{
				materialBack = meshInstanceExtraInfo.BackMaterialId;
			}
			
			(string[] names, string[] instanceIds) = ParseAncestry(meshInstance);

			return new ExportedModelInstance
			{
				Id = new ExportId((GeometryInstance, new MeshInstanceId(meshInstance.InstanceId, meshInstance.ParentId))),
				SceneHierarchyPath = names.Concat(new[] { GetName(meshInstance.ObjectAttributes) }).ToArray(),
				Definition = geometryDefinition[meshInstance.MeshId],
				PersistentId = instanceIds.Concat(new[] { meshInstance.ObjectAttributes.ObjectId.ToString() }).ToArray(),
				FrontMaterial = material,
				BackMaterial = materialBack,
				IsVisible = true,
				LayerName = GetLayerName(meshInstance.ObjectAttributes),
				IsLayerVisible = true,
				IsReadonly = meshInstance.ParentId != meshInstance.RootId,
				Transformation = meshInstance.Transform.ToGlm(),
				AssetParametricOptionsData = string.Empty,
			};
		}
		
		/// <summary>
		/// Returns two arrays of the same length as the ancestry, index for index: display names
		/// (object id when unnamed) and reference ids as strings.
		/// </summary>
		private static (string[] Names, string[] InstanceIds) ParseAncestry(MeshInstance meshInstance)
		{
			int count = meshInstance.Ancestry.Length;
			var names = new string[count];
			var instanceIds = new string[count];
			
			for (var i = 0; i < count; i++)
			{
				MeshInstance.AncestryRecord ancestry = meshInstance.Ancestry[i];
				names[i] = GetName(ancestry.ReferenceAttributes);
				instanceIds[i] = ancestry.ReferenceId.ToString();
			}
			return (names, instanceIds);
		}

		internal static bool IsSingleAssetInstance(
			ExportedModelInstance instance)
		{
			ExportedModelDefinition? instanceDefinition = instance.Definition;
			// Any other count of sub-instances, or a missing definition, counts as not an asset
			// instance.
			if (instanceDefinition != null && instanceDefinition.SubInstances.Length == 1)
			{
				ExportedModelDefinition? subDefinition = instanceDefinition.SubInstances[0].Definition;
				return subDefinition is { Content: ExportedAsset _ };
			}

			return false;
		}
	}
}
