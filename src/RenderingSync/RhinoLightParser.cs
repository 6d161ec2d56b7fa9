/*
 * Turns a Rhino light into a renderer instance that owns its own definition. Only valid lights are
 * converted: enabled, positive intensity, and one of point, spot, linear or rectangular; anything
 * else makes ParseLight throw. CreateExportedLight first converts intensity and colour, then hands
 * off to a per-type builder. Each builder returns the light and a placement matrix whose axes are
 * built from the light's direction or edge vectors and whose translation is the light's centre.
 * Linear and rectangular sizes are converted to metres, while the position is kept in document
 * coordinates.
 */
using Eltador.Cad.ExportedWorld;
using Eltador.UnitConversion;
using GlmSharp;
using Rhino;
using Rhino.Geometry;
using System;

namespace Eltador.Rhino.Plugin.RenderingSync
{
	public class RhinoLightParser
	{
		public ExportedModelInstance ParseLight(RhinoDoc rhinoDoc, global::Rhino.Geometry.Light lightData)
		{
			if (!IsValidLight(lightData))
				throw new ArgumentException($"Light was not valid (Name: {lightData.Name}, id: {lightData.Id})");

			var lightId = new ExportId(lightData.Id);
			// The persistent id and layer are taken from the document object that has the light's
			// id.
			global::Rhino.DocObjects.RhinoObject lightEntity = rhinoDoc.Objects.FindId(lightData.Id);
			string persistentId = lightEntity.Attributes.ObjectId.ToString();
			(ExportedLight exportedLight, dmat4 worldTransformMatrix) =
				CreateExportedLight(rhinoDoc.ModelUnitSystem, lightData, persistentId);

			var lightDefinition = new ExportedModelDefinition
			{
				Id = lightId,
				Content = exportedLight
			};
			// Falls back to the light id when the light has no name.
			string instanceName = string.IsNullOrEmpty(lightData.Name) ? lightData.Id.ToString() : lightData.Name;

			string layerName = RhinoGeometryParser.GetLayerName(lightEntity.Attributes);
			return new ExportedModelInstance
			{
				Id = lightId,
				PersistentId = new[] { persistentId },
				SceneHierarchyPath = new[] { instanceName },
				Definition = lightDefinition,
				IsVisible = true,
				LayerName = layerName,
				IsLayerVisible = true,
				Transformation = worldTransformMatrix
			};
		}

		public bool IsSupportedLight(global::Rhino.Geometry.Light lightGeometry)
		{
			return lightGeometry.IsPointLight || lightGeometry.IsSpotLight 
			                                  || lightGeometry.IsLinearLight || lightGeometry.IsRectangularLight;
		}

		public bool IsValidLight(global::Rhino.Geometry.Light lightGeometry)
		{
			if (!lightGeometry.IsValid ||
			    !lightGeometry.IsEnabled ||
			    lightGeometry.Intensity <= 0.0)
				return false;

			return IsSupportedLight(lightGeometry);
		}

		private static (ExportedLight, dmat4) CreateExportedLight(UnitSystem modelUnitSystem,
			global::Rhino.Geometry.Light lightGeometry, string persistentId)
		{
			var position = lightGeometry.Location.ToGlm();
			// Maps intensity exponentially: 0 gives 0, 0.5 gives 10^3 − 1 = 999, and 1 gives 10^6
			// − 1 = 999999.
			double luminousIntensity = Math.Pow(10, lightGeometry.Intensity * 6) - 1;
			var color = new dvec3(ColorUnitConverter.RgbSingleToLinearSingle(lightGeometry.Diffuse.R),
				ColorUnitConverter.RgbSingleToLinearSingle(lightGeometry.Diffuse.G),
				ColorUnitConverter.RgbSingleToLinearSingle(lightGeometry.Diffuse.B));
			// Only linear and rectangular lights use this factor, and only for their sizes.
			double documentScale = RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters);
			if (lightGeometry.IsPointLight)
			{
				return CreatePointLight(lightGeometry, persistentId, luminousIntensity, color, position);
			}
			if (lightGeometry.IsSpotLight)
			{
				return CreateSpotLight(lightGeometry, persistentId, luminousIntensity, color, position);
			}
			if (lightGeometry.IsLinearLight)
			{
				return CreateLinearLight(lightGeometry, persistentId, luminousIntensity, color, documentScale, position);
			}
			if (lightGeometry.IsRectangularLight)
			{
				return CreateRectangularLight(lightGeometry, persistentId, luminousIntensity, color, documentScale,
					position);
			}

			// Reached only for a light that passes none of the four type checks; ParseLight
			// rejects such lights earlier through IsValidLight.
			throw new ArgumentOutOfRangeException($"Unknown type of light {lightGeometry.LightStyle}");
		}

		private static (ExportedLight, dmat4) CreateRectangularLight(global::Rhino.Geometry.Light lightGeometry,
			string persistentId, double luminousIntensity, dvec3 color, double documentScale, dvec3 position)
		{
			var rectangularLight = new ExportedRectangularLight
			{
				Name = GetLightName(lightGeometry, persistentId, ExportedLightHelper.ExportedLightType.RectangularLight),
				IsApproximationOfCadLight = false,
				Intensity = luminousIntensity,
				Color = color,
				Length = lightGeometry.Length.ToGlm().Length * documentScale,
				Width = lightGeometry.Width.ToGlm().Length * documentScale
			};
			// Location is a corner of the rectangle; adding half of each edge moves it to the
			// centre. Example: corner (0,0,0), length (2,0,0) and width (0,1,0) give (1,0.5,0).
			position += (lightGeometry.Length.ToGlm() / 2);
			position += (lightGeometry.Width.ToGlm() / 2);
			dvec3 lengthVector = lightGeometry.Length.ToGlm();
			dvec3 widthVector = lightGeometry.Width.ToGlm();
			dvec3 directionVector = lightGeometry.Direction.ToGlm();
			// Axes are the normalized length, width and direction, with the centre as translation;
			// their orthogonality is taken from the light's vectors as given.
			var worldTransformMatrix =
				new dmat4(lengthVector.Normalized, widthVector.Normalized, directionVector.Normalized, position);
			return (rectangularLight, worldTransformMatrix);
		}

		private static (ExportedLight, dmat4) CreateLinearLight(global::Rhino.Geometry.Light lightGeometry, string persistentId,
			double luminousIntensity, dvec3 color, double documentScale, dvec3 position)
		{
			var linearLight = new ExportedLinearLight
			{
				Name = GetLightName(lightGeometry, persistentId, ExportedLightHelper.ExportedLightType.LinearLight),
				IsApproximationOfCadLight = false,
				Intensity = luminousIntensity,
				Color = color,
				Length = lightGeometry.Length.ToGlm().Length * documentScale,
			};
			// Moves the position from the start of the line to its midpoint.
			position += (lightGeometry.Length.ToGlm() / 2);
			dvec3 lengthVector = lightGeometry.Length.ToGlm();
			// Crossing with a vector that is not parallel gives an axis perpendicular to the line;
			// a second cross product gives a third axis perpendicular to both, so the frame is
			// orthogonal with the line as its second axis.
			dvec3 inBetweenVector = dvec3.Cross(Calculator.GetNonParallelVector(lengthVector), lengthVector);
			dvec3 orthogonalWidthVector = dvec3.Cross(lengthVector, inBetweenVector);
			var worldTransformMatrix = new dmat4(orthogonalWidthVector.Normalized, lengthVector.Normalized,
				inBetweenVector.Normalized, position);
			return (linearLight, worldTransformMatrix);
		}

		private static (ExportedLight, dmat4) CreateSpotLight(global::Rhino.Geometry.Light lightGeometry, string persistentId,
			double luminousIntensity, dvec3 color, dvec3 position)
		{
			var spotLight = new ExportedSpotLight
			{
				Name = GetLightName(lightGeometry, persistentId, ExportedLightHelper.ExportedLightType.SpotLight),
				IsApproximationOfCadLight = false,
				Intensity = luminousIntensity,
				Color = color,
				BeamAngle = lightGeometry.SpotAngleRadians * 2
			};
			dvec3 directionVector = lightGeometry.Direction.ToGlm();
			// The same double cross product as for linear lights builds an orthogonal frame, here
			// with the spot direction as the third axis.
			dvec3 orthogonalVector = dvec3.Cross(Calculator.GetNonParallelVector(directionVector), directionVector);
			dvec3 inBetweenVector = dvec3.Cross(directionVector, orthogonalVector);
			var worldTransformMatrix = new dmat4(orthogonalVector.Normalized, inBetweenVector.Normalized,
				directionVector.Normalized, position);
			return (spotLight, worldTransformMatrix);
		}

		private static (ExportedLight, dmat4) CreatePointLight(global::Rhino.Geometry.Light lightGeometry, string persistentId,
			double luminousIntensity, dvec3 color, dvec3 position)
		{
			var pointLight = new ExportedPointLight
			{
				Name = GetLightName(lightGeometry, persistentId, ExportedLightHelper.ExportedLightType.PointLight),
				IsApproximationOfCadLight = false,
				Intensity = luminousIntensity,
				Color = color
			};
			// A point light has no orientation, so only translation is needed.
			var worldTransformMatrix = dmat4.Translate(position);
			return (pointLight, worldTransformMatrix);
		}

		private static string GetLightName(global::Rhino.Geometry.Light lightGeometry, string persistentId,
			ExportedLightHelper.ExportedLightType type)
		{
			// A user-given name wins; otherwise the default name is built from the light type and
			// the persistent id.
			if (!string.IsNullOrEmpty(lightGeometry.Name))
				return lightGeometry.Name;

			return ExportedLightHelper.GetDefaultName(type, persistentId);
		}
	}
}
