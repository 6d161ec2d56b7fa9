using System;
using Eltador.Cad;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Rendering;
using GlmSharp;
using Rhino;
using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Views;

public class RhinoCameraParser
{
    public Camera GetCamera(ViewportInfo viewport, UnitSystem modelUnitSystem)
    {
        if (!viewport.IsPerspectiveProjection)
        {
            return new OrthogonalCamera
            {
                Position = GetPosition(viewport, modelUnitSystem),
                Orientation = GetOrientation(viewport),
                OrthoWindow = GetOrthoWindow(viewport, modelUnitSystem),
            };
        }

        if (!viewport.IsTwoPointPerspectiveProjection)
        {
            return new PerspectiveCamera
            {
                Position = GetPosition(viewport, modelUnitSystem),
                Orientation = GetOrientation(viewport),
                FieldOfView = GetFieldOfView(viewport),
            };
        }

        return new PerspectiveCamera
        {
            Position = GetPosition(viewport, modelUnitSystem),
            Orientation = GetTwoPointOrientation(viewport),
            FieldOfView = GetFieldOfView(viewport),
            IsTwoPointPerspective = true,
        };
    }

    private static FieldOfView? GetFieldOfView(ViewportInfo viewport)
    {
        if (viewport.GetCameraAngles(out _, out var angleAbove, out _))
        {
            return new FieldOfView
            {
                Orientation = FieldOfViewOrientation.Vertical,
                // GetCameraAngles returns "the camera angle from the center of the frustum to the top plane."
                Angle = angleAbove * 2,
            };
        }

        return null;
    }

    private static dvec3 GetPosition(ViewportInfo viewport, UnitSystem modelUnitSystem) =>
        (RhinoGeometryParser.GetWorldTransformation(modelUnitSystem) * new dvec4(viewport.CameraLocation.ToGlm(), 1.0)).xyz;

    private static dquat GetOrientation(ViewportInfo viewport)
    {
        var negativeCameraZ = viewport.CameraDirection.ToGlm();
        var viewUp = viewport.CameraUp.ToGlm();
        var cameraX = dvec3.Cross(negativeCameraZ, viewUp);
        var cameraY = dvec3.Cross(cameraX, negativeCameraZ);
        var orientation = Calculator.RotateQuat(dquat.FromMat3(new dmat3(cameraX.Normalized, negativeCameraZ.Normalized, cameraY.Normalized)), RhinoGeometryParser.WorldRotation);
        return orientation;
    }

    private static dquat GetTwoPointOrientation(ViewportInfo viewport)
    {
        var direction = viewport.FrustumCenterPoint(1) - viewport.CameraLocation;
        direction.Unitize();

        var worldDirection = RhinoGeometryParser.WorldTransformation * new dvec4(direction.ToGlm(), 0);

        var yaw = Math.Atan2(-worldDirection.x, -worldDirection.z);
        var pitch = Math.Atan2(worldDirection.y, Math.Sqrt(worldDirection.x * worldDirection.x + worldDirection.z * worldDirection.z));

        return Calculator.FromEulerAngles(yaw, pitch, 0);
    }

    private static dvec4 GetOrthoWindow(ViewportInfo viewport, UnitSystem modelUnitSystem)
    {
        var unitScale = RhinoMath.UnitScale(modelUnitSystem, UnitSystem.Meters);
        var frustumMeasurements = new dvec4(
            viewport.FrustumLeft,
            viewport.FrustumRight,
            viewport.FrustumBottom,
            viewport.FrustumTop);

        return frustumMeasurements * unitScale;
    }
}
