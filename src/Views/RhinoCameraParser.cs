/*
 * Turns a viewport's camera into one of three camera descriptions: orthographic, ordinary
 * perspective, or two-point perspective. Every variant takes its position through the model-unit
 * world transformation. The orientation is built from the viewport's direction and up vectors and
 * then rotated into the target world. For two-point views it comes from yaw and pitch only. The
 * orthographic window is scaled to meters, and the field of view is the doubled vertical half
 * angle.
 */
using System;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.RenderingSync;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Views
{
	public class RhinoCameraParser
	{
		/// <summary>
		/// The case is chosen in order: a parallel projection gives an orthogonal camera, a
		/// perspective that is not two-point gives an ordinary perspective camera, and anything
		/// left is two-point.
		/// </summary>
		public Camera GetCamera(ViewportInfo viewport, UnitSystem modelUnitSystem)
		{
			if (!viewport.IsPerspectiveProjection)
				return new OrthogonalCamera
				{
					Position = GetPosition(viewport, modelUnitSystem),
					Orientation = GetOrientation(viewport),
					OrthoWindow = GetOrthoWindow(viewport, modelUnitSystem)
				};

			if (!viewport.IsTwoPointPerspectiveProjection)
			{
				return new PerspectiveCamera
				{
					Position = GetPosition(viewport, modelUnitSystem),
					Orientation = GetOrientation(viewport),
					FieldOfView = GetFieldOfView(viewport)
				};
			}

			return new PerspectiveCamera
			{
				Position = GetPosition(viewport, modelUnitSystem),
				Orientation = GetTwoPointOrientation(viewport),
				FieldOfView = GetFieldOfView(viewport),
				IsTwoPointPerspective = true
			};
		}

		private static FieldOfView GetFieldOfView(ViewportInfo viewport)
		{
			// The second out value is the half vertical angle, so a half angle of 0.35 rad gives a
			// vertical field of view of 0.7 rad. Null is returned when the angles cannot be read.
			return viewport.GetCameraAngles(out _, out var halfAngle, out _)
				? new FieldOfView
				{
					Orientation = FieldOfViewOrientation.Vertical,
					Angle = halfAngle * 2
				}
				: null;
		}

		private static dvec3 GetPosition(ViewportInfo viewport, UnitSystem modelUnitSystem)
		{
			var toModelUnit = RhinoGeometryParser.GetWorldTransformation(modelUnitSystem);
			// A w of 1 lets the translation part of the transformation apply to the point.
			return (toModelUnit * new dvec4(viewport.CameraLocation.ToGlm(), 1)).xyz;
		}

		private static dquat GetOrientation(ViewportInfo viewport)
		{
			var directionVector = viewport.CameraDirection.ToGlm();
			var upVector = viewport.CameraUp.ToGlm();
			// Right is direction × up, and the corrected up is right × direction, so the three
			// axes are mutually perpendicular even when the stored up vector is not exactly
			// perpendicular to the direction.
			var rightVector = dvec3.Cross(directionVector, upVector);
			var correctedUpVec = dvec3.Cross(rightVector, directionVector);
			var targetRotation = new dmat3(
				rightVector.Normalized,
				directionVector.Normalized,
				correctedUpVec.Normalized
			);
			return Calculator.RotateQuat(dquat.FromMat3(targetRotation), RhinoGeometryParser.WorldRotation);
		}

		private static dquat GetTwoPointOrientation(ViewportInfo viewport)
		{
			// The direction runs from the camera to the frustum center point at depth 1. It is
			// sent through the world transformation with w = 0, so no translation is applied.
			var dir = viewport.FrustumCenterPoint(1) - viewport.CameraLocation;
			dir.Unitize();
			var localDir = RhinoGeometryParser.WorldTransformation * new dvec4(dir.ToGlm(), 0);
			// Roll is fixed at 0, which keeps verticals upright. A local direction of (0, 0, -1)
			// gives yaw 0 and pitch 0.
			var yaw = Math.Atan2(-localDir.x, -localDir.z);
			var pitch = Math.Atan2(localDir.y, Math.Sqrt(localDir.x * localDir.x + localDir.z * localDir.z));
			return Calculator.FromEulerAngles(yaw, pitch, 0);
		}

		private static dvec4 GetOrthoWindow(ViewportInfo viewport, UnitSystem modelUnitSystem)
		{
			// define viewport window in unit
			var unit = RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters);
			// For a millimeter model the scale is 0.001, so a frustum left of -500 becomes -0.5.
			return new dvec4(viewport.FrustumLeft, viewport.FrustumRight, viewport.FrustumBottom, viewport.FrustumTop) * unit;
		}
	}
}
