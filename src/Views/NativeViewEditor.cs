/*
 * Creates and edits Rhino named views from Eltador camera descriptions. CreateView builds a
 * ViewportInfo through ModifyCamera, applies it to the active viewport just long enough to save it
 * as a named view, then restores the viewport's previous projection. ModifyView handles a camera
 * change by deleting the view and recreating it under the old or new name, and handles a name-only
 * change with a rename. It returns one result per requested property; exceptions are logged and
 * turn the name and camera results into Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.Cad;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.RenderingSync;
using GlmSharp;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Views;

public sealed class NativeViewEditor
{
    private readonly ILogger _logger;

    public NativeViewEditor(ILogger logger)
    {
        _logger = logger;
    }

    public void CreateView(RhinoDoc doc, string viewName, Camera camera)
    {
        var activeViewport = doc.Views.ActiveView.ActiveViewport;
        var viewportInfo = new ViewportInfo();
        // The ViewportInfo starts fresh, so nothing from the active viewport's current projection
        // carries into the saved view.
        ModifyCamera(doc, viewportInfo, camera);

        // Saves the user's projection so it can be restored once the named view has been captured.
        activeViewport.PushViewProjection();
        activeViewport.SetViewProjection(viewportInfo, true);
        // The named view is taken from the viewport's current projection, so the camera must
        // already be applied at this point.
        doc.NamedViews.Add(viewName, activeViewport.Id);
        // This has to be called twice, as set camera also seems to push an (unknown) projection onto the stack.
        activeViewport.PopViewProjection();
        activeViewport.PopViewProjection();
        // Redraw so that the viewport reverts to its actual camera configuration after saving the new view
        activeViewport.ParentView.Redraw();
    }

    public (ViewProperty, ViewPropertySetResult)[] ModifyView(RhinoDoc document, int viewIndex, string? name, Camera? camera, SunPosition? sunPosition)
    {
        try
        {
            if (camera != null)
            {
                // The existing name is read before deletion, because the index no longer refers to
                // that view afterwards.
                var viewName = name ?? document.NamedViews[viewIndex].Name;
                // If CreateView throws after this call, the view stays deleted and Error is
                // reported.
                DeleteView(document, viewIndex);
                CreateView(document, viewName, camera);
            }
            else if (name != null)
            {
                Rename(document, viewIndex, name);
            }
            return GetResult(ViewPropertySetResult.SetOk);
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            return GetResult(ViewPropertySetResult.Error);
        }

        (ViewProperty, ViewPropertySetResult)[] GetResult(ViewPropertySetResult result)
        {
            var results = new List<(ViewProperty, ViewPropertySetResult)>();
            if (name != null)
            {
                results.Add((ViewProperty.Name, result));
            }

            if (camera != null)
            {
                // A camera carries both position and orientation, so both entries get the same
                // result.
                results.Add((ViewProperty.Position, result));
                results.Add((ViewProperty.Orientation, result));
            }

            if (sunPosition != null)
            {
                // The sun position is never applied, so it is reported as ignored even when the
                // other changes fail.
                results.Add((ViewProperty.Sun, ViewPropertySetResult.PropertyIgnored));
            }

            return results.ToArray();
        }
    }

    private void DeleteView(RhinoDoc document, int viewIndex)
    {
        // Delete and Rename report failure as false; throwing lets ModifyView's catch turn it into
        // an Error result.
        if (!document.NamedViews.Delete(viewIndex))
        {
            throw new Exception("Could not delete the view");
        }
    }

    private void ModifyCamera(RhinoDoc document, ViewportInfo viewportInfo, Camera camera)
    {
        // Camera positions are passed through the inverse of the unit-system transformation before
        // becoming the Rhino camera location.
        var worldToModel = RhinoGeometryParser.GetWorldTransformation(document.ModelUnitSystem).Inverse;

        if (camera is PerspectiveCamera perspectiveCamera)
        {
            SetCameraPosition(perspectiveCamera.Position, worldToModel);

            SetCameraOrientation(perspectiveCamera.Orientation);
                
            var verticalFieldOfView = GetVerticalFieldOfView(perspectiveCamera);
            if (verticalFieldOfView != null)
            {
                // The longer the focal length, the lesser the fieldOfView.
                // We simulate this by a default sensor height of 12 mm (looking directly from the front, 
                // the sensor is most likely long, not wide) and compute the resulting focal length of the lens.
                var focalLength = 12 / Math.Tan(verticalFieldOfView.Value / 2);
                // Math.Tan takes radians. For example, a vertical field of view of π/2 gives 12 /
                // tan(π/4) = 12 mm, and π/4 gives about 29 mm. If no angle can be derived, the
                // lens length stays at the ViewportInfo default.
                viewportInfo.Camera35mmLensLength = focalLength;
            }

            viewportInfo.IsPerspectiveProjection = true;
        }
        else if (camera is OrthogonalCamera orthoCamera)
        {
            SetCameraPosition(orthoCamera.Position, worldToModel);

            SetCameraOrientation(orthoCamera.Orientation);
                
            // This is the number of model units per meter. For a millimeter model it is 1000, so a
            // window edge at 2 m becomes 2000.
            var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, document.ModelUnitSystem);
            var orthoWindow = orthoCamera.OrthoWindow * (float) unitScale;
            viewportInfo.ChangeToParallelProjection(true);
            // The four window components become left, right, bottom and top, in that order. Near
            // and far keep the ViewportInfo's current values.
            viewportInfo.SetFrustum(orthoWindow.x, orthoWindow.y, orthoWindow.z, orthoWindow.w, viewportInfo.FrustumNear, viewportInfo.FrustumFar);
            viewportInfo.IsPerspectiveProjection = false;
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(camera));
        }

        void SetCameraOrientation(dquat orientation)
        {
            // After undoing the world rotation, column 1 of the rotation matrix is the view
            // direction and column 2 is the up vector.
            var preRotatedOrientation = Calculator.RotateQuat(orientation, RhinoGeometryParser.WorldRotation.Transposed);
            var rotationMatrix = preRotatedOrientation.ToMat3;
            var direction = rotationMatrix.Column1;
            var verticalDirection = rotationMatrix.Column2;
            viewportInfo.SetCameraDirection(new Vector3d(direction.x, direction.y, direction.z));
            viewportInfo.SetCameraUp(new Vector3d(verticalDirection.x, verticalDirection.y, verticalDirection.z));
        }

        void SetCameraPosition(dvec3 position, dmat4 transformation)
        {
            // A w of 1 makes the translation part of the transformation apply to the position.
            var modelPosition = transformation * new dvec4(position, 1.0);
            viewportInfo.SetCameraLocation(new Point3d(modelPosition.x, modelPosition.y, modelPosition.z));
        }
    }

    private static double? GetVerticalFieldOfView(PerspectiveCamera camera)
    {
        if (camera.FieldOfView.Orientation == FieldOfViewOrientation.Vertical)
        {
            return camera.FieldOfView.Angle;
        }

        // A horizontal angle can only be converted when the aspect ratio is known; otherwise null
        // leaves the lens length unchanged.
        if (camera.AspectRatio != null)
        {
            return Calculator.FovHorizontalToVertical(camera.FieldOfView.Angle, camera.AspectRatio!.Value);
        }

        return null;
    }

    private static void Rename(RhinoDoc doc, int index, string newName)
    {
        if (!doc.NamedViews.Rename(index, newName))
        {
            throw new Exception("Could not rename the view.");
        }
    }
}
