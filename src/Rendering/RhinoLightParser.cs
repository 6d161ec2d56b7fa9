/*
 * Turns a Rhino light into an exported model instance. ParseLight first rejects lights that
 * IsValidLight refuses. CreateExportedLight then derives an intensity, a linear colour and a
 * model-to-metre scale, and passes them to a builder chosen by the light's style. Each builder
 * returns the exported light together with a 4x4 transform built from the light's position and,
 * for spot, linear and rectangular lights, three normalized axis vectors. The model definition and
 * the instance share one id made from the Rhino light's Guid.
 */
using System;
using Eltador.Cad.ExportedWorld;
using Eltador.UnitConversion;
using GlmSharp;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI.Controls;
using Light = Rhino.Geometry.Light;

namespace Eltador.Rhino.Plugin.Rendering;

public class RhinoLightParser
{
    /// <summary>
    /// These four styles are exactly the ones CreateExportedLight has builders for, so anything
    /// rejected here would reach its final throw.
    /// </summary>
    public bool IsSupportedLight(Light lightGeometry)
    {
        return lightGeometry.IsPointLight || 
               lightGeometry.IsSpotLight || 
               lightGeometry.IsLinearLight || 
               lightGeometry.IsRectangularLight;
    }
    
    public bool IsValidLight(Light lightGeometry)
    {
        // A light that is invalid, switched off, or has zero or negative intensity fails before
        // the style check; ParseLight throws for any light rejected here, so callers are expected
        // to filter with this first.
        if (!lightGeometry.IsValid || !lightGeometry.IsEnabled || lightGeometry.Intensity <= 0)
        {
            return false;
        }

        return IsSupportedLight(lightGeometry);
    }

    private static (ExportedLight light, GlmSharp.dmat4 lightTransformation) CreateExportedLight(global::Rhino.UnitSystem modelUnitSystem, Light lightGeometry)
    {
        // The position is used as given; documentScale is applied only to the lengths of linear
        // and rectangular lights, not to locations.
        var lightLocation = lightGeometry.Location.ToGlm();
        
        // Exponential mapping of Rhino's intensity: 0 gives 10^0 - 1 = 0, 0.5 gives 10^3 - 1 =
        // 999, and 1 gives 10^6 - 1 = 999999; subtracting one keeps zero intensity at zero.
        var luminousIntensity = Math.Pow(10, lightGeometry.Intensity * 6) - 1;
        
        var color = new dvec3(
            ColorUnitConverter.RgbSingleToLinearSingle(lightGeometry.Diffuse.R),
            ColorUnitConverter.RgbSingleToLinearSingle(lightGeometry.Diffuse.G),
            ColorUnitConverter.RgbSingleToLinearSingle(lightGeometry.Diffuse.B));

        // Factor from model units to metres, for example 0.001 for a millimetre model, so a 2000
        // mm light length is exported as 2.
        var documentScale = RhinoMath.UnitScale(modelUnitSystem, global::Rhino.UnitSystem.Meters);
        
        if (lightGeometry.IsPointLight)
        {
            return CreatePointLight(luminousIntensity, color, lightLocation);
        }

        if (lightGeometry.IsSpotLight)
        {
            return CreateSpotLight(lightGeometry, luminousIntensity, color, lightLocation);
        }

        if (lightGeometry.IsLinearLight)
        {
            return CreateLinearLight(lightGeometry, luminousIntensity, color, documentScale, lightLocation);
        }

        if (lightGeometry.IsRectangularLight)
        {
            return CreateRectangularLight(lightGeometry, luminousIntensity, color, documentScale, lightLocation);
        }

        // Reached only if the style matches none of the four checks above, which IsValidLight
        // already excludes for lights coming through ParseLight.
        throw new ArgumentOutOfRangeException($"Unknown type of light {lightGeometry.LightStyle}");
    }

    private static (ExportedLight light, dmat4 lightTransformation) CreateRectangularLight(Light lightGeometry, double luminousIntensity, dvec3 color, double documentScale, dvec3 position)
    {
        var exportedLight = new ExportedRectangularLight()
        {
            Intensity = luminousIntensity,
            Color = color,
            Length = lightGeometry.Length.ToGlm().Length * documentScale,
            Width = lightGeometry.Width.ToGlm().Length * documentScale
        };

        // Adding half the length vector and half the width vector moves the position from Location
        // to the point halfway along both edges, e.g. Location (0,0,0), Length (2,0,0), Width
        // (0,1,0) gives (1, 0.5, 0).
        position += lightGeometry.Length.ToGlm() / 2;
        position += lightGeometry.Width.ToGlm() / 2;

        
        var lengthGlm = lightGeometry.Length.ToGlm();
        var widthRightGlm = lightGeometry.Width.ToGlm();
        var directionGlm = lightGeometry.Direction.ToGlm();
        
        // Axis order here is length, width, direction; the three are only normalized, not made
        // perpendicular to one another.
        var transformGlm =
            new dmat4(lengthGlm.Normalized, widthRightGlm.Normalized, directionGlm.Normalized, position);
        
        return (exportedLight, transformGlm);
    }
    
    private static (ExportedLight light, dmat4 lightTransformation) CreateLinearLight(Light lightGeometry, double luminousIntensity, dvec3 color, double documentScale, dvec3 position)
    {
        var exportedLight = new ExportedLinearLight()
        {
            Intensity = luminousIntensity,
            Color = color,
            Length = lightGeometry.Length.ToGlm().Length * documentScale
        };

        // Moves the position to the midpoint of the segment, Location plus half the Length vector.
        position += lightGeometry.Length.ToGlm() / 2;

        var lightDirectionGlm = lightGeometry.Length.ToGlm();
        // A helper vector not parallel to the axis is needed because the cross product of parallel
        // vectors is zero and could not be normalized.
        var workingUpGlm = Calculator.GetNonParallelVector(lightDirectionGlm);
        var widthRightGlm = dvec3.Cross(workingUpGlm, lightDirectionGlm);
        // widthRight is perpendicular to the axis, so crossing the axis with it gives a third
        // vector perpendicular to both.
        var perpendicularUpGlm = dvec3.Cross(lightDirectionGlm, widthRightGlm);

        // Unlike the rectangular light, the linear light's length runs along the second axis, with
        // the derived up vector first.
        var transformGlm =
            new dmat4(perpendicularUpGlm.Normalized, lightDirectionGlm.Normalized, widthRightGlm.Normalized, position);
        
        return (exportedLight, transformGlm);
    }
    
    private static (ExportedLight light, dmat4 lightTransformation) CreateSpotLight(Light lightGeometry, double luminousIntensity, dvec3 color, dvec3 position)
    {
        // The beam angle is twice SpotAngleRadians, so a spot angle of 0.5 rad is exported as a 1
        // rad beam.
        var exportedLight = new ExportedSpotLight
        {
            Intensity = luminousIntensity, Color = color, BeamAngle = lightGeometry.SpotAngleRadians * 2
        };

        var lightDirectionGlm = lightGeometry.Direction.ToGlm();
        var workingUpGlm = Calculator.GetNonParallelVector(lightDirectionGlm);
        var widthRightGlm = dvec3.Cross(workingUpGlm, lightDirectionGlm);
        var perpendicularUpGlm = dvec3.Cross(lightDirectionGlm, widthRightGlm);

        // For spots the light direction is the third axis, with the derived right and up vectors
        // first and second.
        var transformGlm =
            new dmat4(widthRightGlm.Normalized, perpendicularUpGlm.Normalized, lightDirectionGlm.Normalized, position);
        
        return (exportedLight, transformGlm);
    }
    
    private static (ExportedLight light, dmat4 lightTransformation) CreatePointLight(double luminousIntensity, dvec3 color, dvec3 position)
    {
        var exportedLight = new ExportedPointLight()
        {
            Intensity = luminousIntensity,
            Color = color
        };
        
        // A point light has no orientation, so a pure translation to its location is enough.
        var transform = dmat4.Translate(position);
        
        return (exportedLight, transform);
    }

    /// <summary>
    /// Throws ArgumentException for any light IsValidLight rejects instead of returning null.
    /// </summary>
    public ExportedModelInstance ParseLight(global::Rhino.UnitSystem modelUnitSystem, Light lightData, Guid lightId)
    {
        if (!IsValidLight(lightData))
        {
            throw new ArgumentException("Light was not valid");
        }

        // The same ExportId is given to both the definition and the instance that places it.
        var exportId = new ExportId(lightId);
        
        (ExportedLight light, dmat4 lightTransformation) = CreateExportedLight(modelUnitSystem, lightData);
        
        var modelDefinition = new ExportedModelDefinition()
        {
            Id = exportId, Content = light
        };

        // The instance is always marked visible, on its own and at layer level, whatever the
        // light's layer state in Rhino.
        return new ExportedModelInstance()
        {
            Id = exportId,
            Definition = modelDefinition,
            IsVisible = true,
            IsLayerVisible = true,
            Transformation = lightTransformation
        };
    }
}
