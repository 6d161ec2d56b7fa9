/*
 * Builds Rhino render textures for export materials: a bitmap texture from a texture slot, a mask
 * texture that wraps such a bitmap and extracts one channel, and a multiply texture that tints
 * another texture by a color. The bitmap and mask builders decompose a 2D transformation into
 * width, height and rotation. They turn these into a repeat and a Z rotation in degrees. The mask
 * builds its child bitmap with an identity transformation and a factor of 1.0. The tint wraps its
 * input as a child unless the color is white.
 */
using System;
using System.Drawing;
using Eltador.Cad.Materials;
using Eltador.Materials;
using Eltador.Materials.Textures;
using GlmSharp;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using static Eltador.Materials.Textures.ComposedTextureMaskChannels;

namespace Eltador.Rhino.Plugin.Materials;

public static class RenderTextureCreator
{
    private const string MultiplyTextureTypeId = "95bf2b4a-c79b-48e8-97d0-2584f2e8e52b"; // Guid of the MultiplyTexture

    /// <summary>
    /// Create a RenderTexture from the given RenderMaterialTextureSlot.
    /// The basic properties, e.g., the filename of a bitmap, worldCoordinateSystemType, transformation, brightness, inverted state are set.
    /// </summary>
    /// <param name="source">The source RenderMaterialTextureSlot to extract the child texture from</param>
    /// <param name="transformation">The matrix to apply on the texture</param>
    /// <param name="unitScalingFactor">The unit scaling factor</param>
    /// <returns>The created texture</returns>
    public static RenderTexture CreateBitmapTexture(
        EltadorRenderMaterialTextureSlot source,
        dmat3 transformation,
        double unitScalingFactor)
    {
        // Scene-object mapping ignores unit scaling. For example, with a factor of 1000 and a
        // decomposed width of 2 and height of 4, the repeat becomes (500, 250, 1000); with
        // SceneObject it would be (0.5, 0.25, 1).
        var scalingFactor = source.WorldCoordinateSystemType == WorldCoordinateSystemType.SceneObject ?
            1.0 : unitScalingFactor;

        var renderContent = (RenderTexture)RenderContentType.NewContentFromTypeId(
            ContentUuids.BitmapTextureType); // See https://developer.rhino3d.com/api/RhinoCommon/html/F_Rhino_Render_ContentUuids_BitmapTextureType.htm
        // The slot's file path becomes the bitmap's filename field.
        renderContent.Fields.Set("filename", source.FilePath);

        var decomposedTransformation = TextureTransformationHelper.DecomposeTransformation(transformation);

        renderContent.SetProjectionMode(source.WorldCoordinateSystemType.ConvertToProjectionMode(), RenderContent.ChangeContexts.Ignore);
        // Unlocked so the X and Y repeat set below can differ.
        renderContent.SetRepeatLocked(false, RenderContent.ChangeContexts.Ignore);
        // The repeat is the inverse of the decomposed size, so a larger texture size gives fewer
        // repeats per unit.
        renderContent.SetRepeat(new Vector3d(
            scalingFactor / decomposedTransformation.Width,
            scalingFactor / decomposedTransformation.Height,
            scalingFactor
        ), RenderContent.ChangeContexts.Ignore);
        // Only rotation about Z is used; the decomposed angle is in radians and is converted to
        // degrees.
        renderContent.SetRotation(new Vector3d(0,
            0,
            Calculator.RadianToDegree(decomposedTransformation.RotationAngle)),
            RenderContent.ChangeContexts.Ignore
        );

        // Inversion and brightness come from the slot, with brightness written as the texture's
        // multiplier.
        renderContent.Fields.Set("rdk-texture-adjust-invert", source.IsInverted);
        renderContent.Fields.Set("rdk-texture-adjust-multiplier", source.Brightness);

        return renderContent;
    }

    /// <summary>
    /// Creates a mask texture.
    /// </summary>
    /// <param name="source">The mask texture for which a new RenderMaterial should be created.</param>
    /// <param name="transformation">The matrix to apply on the texture</param>
    /// <param name="maskChannel">The mask channel to extract from the source-texture</param>
    /// <returns>The created texture</returns>
    public static RenderTexture CreateMaskTexture(
        EltadorRenderMaterialTextureSlot source,
        dmat3 transformation, 
        string maskChannel)
    {
        // Rhino's built-in mask texture type
        var renderContent = (RenderTexture)RenderContentType.NewContentFromTypeId(ContentUuids.MaskTextureType);

        var decomposedTransformation = TextureTransformationHelper.DecomposeTransformation(transformation);
        
        renderContent.SetProjectionMode(source.WorldCoordinateSystemType.ConvertToProjectionMode(), RenderContent.ChangeContexts.Ignore);
        renderContent.SetRepeatLocked(false, RenderContent.ChangeContexts.Ignore);
        // Unlike the bitmap, no unit scaling is applied here: a width of 2 and a height of 4
        // always give a repeat of (0.5, 0.25, 1).
        renderContent.SetRepeat(new Vector3d(
            1.0 / decomposedTransformation.Width,
            1.0 / decomposedTransformation.Height,
            1.0),
            RenderContent.ChangeContexts.Ignore
        );
        renderContent.SetRotation(new Vector3d(0,
            0,
            Calculator.RadianToDegree(decomposedTransformation.RotationAngle)), RenderContent.ChangeContexts.Ignore);

        // The channel name chosen by the caller selects which channel of the source the mask
        // reads.
        renderContent.Fields.Set("mask-type", maskChannel);

        // The child gets the identity transformation and a factor of 1.0 instead of the caller's
        // values, so the caller's transformation is applied only by the mask above.
        var bitmapRenderContent = CreateBitmapTexture(source, dmat3.Identity, 1.0);
        renderContent.SetChild(bitmapRenderContent, "source-texture");
        // The slot is switched on at full amount so the mask reads the bitmap without blending.
        renderContent.SetChildSlotOn("source-texture", true, RenderContent.ChangeContexts.Ignore);
        renderContent.SetChildSlotAmount("source-texture", 100.0, RenderContent.ChangeContexts.Ignore);

        return renderContent;
    }

    /// <summary>
    /// Tints a texture to a specific color. Changes the <C>originalTexture</C> by multiplying it with the <C>tintColor</C>.
    /// If the tint is white, the <C>originalTexture</C> is returned without a tint.
    /// </summary>
    /// <param name="originalTexture">The original texture which should be tinted.</param>
    /// <param name="tintColor">The tint</param>
    /// <returns>The created texture</returns>
    public static RenderTexture CreateTintedTexture(
        RenderTexture originalTexture,
        Color tintColor)
    {
        // Don't tint if the tint color is pure white, since multiplying by one has no effect.
        if (tintColor.IsWhite())
        {
            // The same instance is returned, not a wrapper, so callers may get back the object
            // they passed in.
            return originalTexture;
        }

        // The multiply type is created from the type id constant, with neutral repeat and rotation
        // so the wrapper adds no mapping of its own.
        var tintTexture = (RenderTexture)RenderContentType.NewContentFromTypeId(new Guid(MultiplyTextureTypeId));
        tintTexture.SetRepeatLocked(false, RenderContent.ChangeContexts.Ignore);
        tintTexture.SetRepeat(new Vector3d(1.0, 1.0, 1.0), RenderContent.ChangeContexts.Ignore);
        tintTexture.SetRotation(new Vector3d(0.0, 0.0, 0.0), RenderContent.ChangeContexts.Ignore);
        // The original texture becomes the first factor at full amount and the tint color the
        // constant second factor; for example, a pure red tint keeps only the texture's red
        // channel.
        tintTexture.SetChild(originalTexture, "color-one");
        tintTexture.SetChildSlotOn("color-one", true, RenderContent.ChangeContexts.Ignore);
        tintTexture.SetChildSlotAmount("color-one", 100.0, RenderContent.ChangeContexts.Ignore);
        tintTexture.Fields.Set("color-two", new Color4f(tintColor));

        return tintTexture;
    }
}
