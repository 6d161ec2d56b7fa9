/*
 * Maps an Eltador render material onto Rhino materials in two ways. UpdateNativeMaterial edits a
 * classic Rhino material: first its plain colours and factors, then its diffuse, bump and
 * transparency texture slots. Each slot is filled from the matching Eltador slot or, when that
 * slot is inactive, set to GetFallbackTexture of what it held. The Apply and Create helpers
 * instead build render textures for a render material, turning UV transforms into repeat and
 * rotation and wrapping tinted or masked images in composed textures. Bump, roughness and
 * transparency textures without their own transformation reuse the diffuse one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eltador.Cad.Materials;
using Eltador.Materials.Textures;
using Eltador.Materials;
using G3 = GlmSharp;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Calculator = Eltador.Materials.Calculator;
using CadMaterial = Eltador.Cad.Materials.Material;
using CadTexture = Eltador.Cad.Materials.Texture;
using Material = Rhino.DocObjects.Material;
using MaterialPreview = Eltador.Cad.Materials.MaterialPreview;
using MaterialType = Eltador.Cad.Materials.MaterialType;
using RenderMaterial = Rhino.Render.RenderMaterial;
using Texture = Rhino.DocObjects.Texture;

namespace Eltador.Rhino.Plugin.Materials
{
    public partial class EltadorRenderMaterialParser
    {
        /// <summary>
        /// Content type id of the render texture that CreateTintedTexture creates to combine an
        /// image, held in its color-one child, with a tint colour in its color-two field.
        /// </summary>
        private const string MultiplyTextureTypeId = "95bf2b4a-c79b-48e8-97d0-2584f2e8e52b";

        /// <summary>
        /// Carries the grass height and its variation over into straw settings unchanged;
        /// CadMaterialParser.UpdateFromStrawSettings copies them the other way.
        /// </summary>
        private StrawSettings ParseStrawSettings(EltadorRenderMaterial renderMaterial)
        {
            return new StrawSettings
            {
                Height = renderMaterial.GrassHeight,
                HeightVariation = renderMaterial.GrassHeightVariation
            };
        }

        /// <summary>
        ///     Updates a simulated Rhino material in case an Eltador material gets edited.
        /// </summary>
        /// <param name="source">Eltador material from which to read the desired values.</param>
        /// <param name="target">Simulated Rhino material which should be updated.</param>
        public void UpdateNativeMaterial(EltadorRenderMaterial source, Material target)
        {
            target.Name = source.Name;

            target.DiffuseColor = source.DiffuseColor;
            target.ReflectionColor = source.TintColor;
            // Ambient and specular colours are fixed to black and white, whatever the source
            // holds.
            target.AmbientColor = Color.Black;
            target.SpecularColor = Color.White;
            // Opacity becomes Rhino transparency, so opacity 0.8 gives 0.2. The transparent colour
            // takes the tint only while the material is partly see-through, and emission stays
            // black unless the emissive strength is above zero.
            target.Transparency = 1 - source.Opacity;
            target.TransparentColor = source.Opacity < 1 ? source.TintColor : Color.White;
            target.EmissionColor = source.EmissiveStrength > 0 ? source.EmissiveColor : Color.Black;
            // When the opacity counts as a transparency mask, specular is remapped by (4s − 1) /
            // 3, so 0.25 gives 0 and 1 stays 1; otherwise it passes through unchanged.
            target.Reflectivity = MaterialThresholds.IsTransparancyMask(source.Opacity)
                ? (4 * source.Specular - 1) / 3
                : source.Specular;
            // Shine runs from 0 to 255, opposite to roughness: roughness 0.2 gives 204 and
            // roughness 1 gives 0.
            target.Shine = (1 - source.Roughness) * 255;

            // The three slots are updated one after another and independently; the bump and
            // transparency steps read the source diffuse slot's transform, not the Rhino diffuse
            // texture.
            UpdateDiffuseTexture(source, target);
            UpdateBumpTexture(source, target);
            UpdateTransparencyTexture(source, target);
        }

        private void UpdateDiffuseTexture(
            EltadorRenderMaterial source,
            Material simulatedMaterial)
        {
            var sourceDiffuseTexture = source.DiffuseTexture;

            // An inactive source slot doesn't simply empty the Rhino slot: the texture the slot
            // held is passed through GetFallbackTexture and the result is set back.
            if (!sourceDiffuseTexture.IsActive)
            {
                var newDiffuseTexture = GetFallbackTexture(GetDiffuseTexture(simulatedMaterial));

                SetDiffuseTexture(simulatedMaterial, newDiffuseTexture);

                return;
            }

            // An existing Rhino diffuse texture is reused and written back; a new Texture is made
            // only when the slot holds none.
            var nativeTexture = GetDiffuseTexture(simulatedMaterial) ?? new Texture();

            // The image fade goes through SetAlphaBlend for the diffuse texture, just as the bump
            // amount does for the bump texture.
            SetAlphaBlend(nativeTexture, source.ImageFade);
            SetCommonTextureValues(nativeTexture, sourceDiffuseTexture.FilePath, sourceDiffuseTexture.Transform);

            SetDiffuseTexture(simulatedMaterial, nativeTexture);
        }

        private void UpdateBumpTexture(
            EltadorRenderMaterial source,
            Material simulatedMaterial)
        {
            var sourceBumpTexture = source.BumpTexture;

            if (!sourceBumpTexture.IsActive)
            {
                var newBumpTexture = GetFallbackTexture(GetBumpTexture(simulatedMaterial));

                SetBumpTexture(simulatedMaterial, newBumpTexture);

                return;
            }

            var nativeTexture = GetBumpTexture(simulatedMaterial) ?? new Texture();

            // Without its own transformation the bump texture follows the diffuse slot's
            // transform, so the two stay aligned.
            var transform = sourceBumpTexture.UseExplicitTransformation
                ? sourceBumpTexture.Transform
                : source.DiffuseTexture.Transform;

            SetAlphaBlend(nativeTexture, source.BumpAmount);
            SetCommonTextureValues(nativeTexture, sourceBumpTexture.FilePath, transform);

            SetBumpTexture(simulatedMaterial, nativeTexture);
        }

        private void UpdateTransparencyTexture(
            EltadorRenderMaterial source,
            Material simulatedMaterial)
        {
            var sourceTransparencyTexture = source.TransparencyTexture;

            if (!sourceTransparencyTexture.IsActive)
            {
                var newOpacityTexture = GetFallbackTexture(GetOpacityTexture(simulatedMaterial));

                SetOpacityTexture(simulatedMaterial, newOpacityTexture);

                return;
            }

            var sourceDiffuseTexture = source.DiffuseTexture;
            var transparencyFilePath = sourceTransparencyTexture.FilePath;

            // Handling of transparency textures embedded in diffuse textures
            if (MaterialThresholds.IsTransparancyMask(source.Opacity) &&
                sourceDiffuseTexture.IsActive &&
                sourceDiffuseTexture.FilePath == transparencyFilePath &&
                _alphaMaskDetector.HasAlphaChannel(sourceDiffuseTexture.FilePath))
            {
                // A diffuse image that has an alpha channel is served through Rhino's alpha
                // transparency flag instead of a separate opacity texture. This happens when its
                // file is also the transparency slot's file and the opacity counts as a mask. The
                // opacity slot then goes through the fallback as if inactive.
                // NativeMaterialParser.ParseTransparencyTexture reads this flag back as a mask
                // alpha channel.
                simulatedMaterial.AlphaTransparency = true;

                var newOpacityTexture = GetFallbackTexture(GetOpacityTexture(simulatedMaterial));

                SetOpacityTexture(simulatedMaterial, newOpacityTexture);

                return;
            }

            var nativeTexture = GetOpacityTexture(simulatedMaterial) ?? new Texture();

            // Like bump, the transparency texture falls back to the diffuse slot's transform when
            // it has none of its own.
            var transform = sourceTransparencyTexture.UseExplicitTransformation
                ? sourceTransparencyTexture.Transform
                : source.DiffuseTexture.Transform;

            // No alpha blend is set on the transparency texture, unlike the diffuse and bump
            // textures.
            SetCommonTextureValues(nativeTexture, transparencyFilePath, transform);

            SetOpacityTexture(simulatedMaterial, nativeTexture);
        }

        private static void SetCommonTextureValues(Texture nativeTexture, string filePath,
            G3.dmat3 transform)
        {
            // Every filled slot is enabled, and its UVW transform is switched on and set from the
            // GLM 3×3 matrix, converted through RhinoUvwConverter.
            nativeTexture.Enabled = true;
            nativeTexture.FileName = filePath;

            nativeTexture.ApplyUvwTransform = true;
            nativeTexture.UvwTransform = RhinoUvwConverter.ConvertGlmToRhinoUvw(transform);
        }

        private void ApplyDiffuseTexture(EltadorRenderMaterial source, RenderMaterial target,
            EltadorRenderMaterialTextureSlot diffuseTexture, Color tintColor)
        {
            // For render materials the diffuse image uses identity UVs unless it carries an
            // explicit transformation; it never inherits another slot's transform.
            var uvTransformation = diffuseTexture.UseExplicitTransformation
                ? diffuseTexture.Transform
                : G3.dmat3.Identity;

            var textureFromFile = CreateBitmapTexture(diffuseTexture, uvTransformation);

            // The tint is applied by wrapping the image; CreateTintedTexture skips the wrapping
            // for a white tint.
            var newTexture = CreateTintedTexture(textureFromFile, tintColor);

            var albedoTextureSlotName =
                target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrBaseColor);

            // Slot amounts are scaled by 100, so an image fade of 0.6 becomes 60.
            SetTexture(target, albedoTextureSlotName, newTexture, source.ImageFade * 100);
        }

        private void ApplyBumpTexture(EltadorRenderMaterial source, RenderMaterial target,
            EltadorRenderMaterialTextureSlot bumpTexture, EltadorRenderMaterialTextureSlot diffuseTexture)
        {
            // Bump falls back to the diffuse slot's transform when it has no explicit one.
            var uvTransformation = bumpTexture.UseExplicitTransformation
                ? bumpTexture.Transform
                : diffuseTexture.Transform;

            var newTexture = CreateBitmapTexture(bumpTexture, uvTransformation);

            var bumpTextureSlotName =
                target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrBump);

            // A bump amount of 0.3 becomes a slot amount of 30.
            SetTexture(target, bumpTextureSlotName, newTexture, source.BumpAmount * 100);
        }

        private static void ApplyRoughnessTexture(EltadorRenderMaterialTextureSlot roughnessTexture,
            EltadorRenderMaterialTextureSlot diffuseTexture, RenderMaterial target)
        {
            var uvTransformation = roughnessTexture.UseExplicitTransformation
                ? roughnessTexture.Transform
                : diffuseTexture.Transform;

            var newTexture = CreateBitmapTexture(roughnessTexture, uvTransformation);

            var roughnessTextureSlotName =
                target.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrRoughness);

            // The source has no roughness strength, so the slot is always set at 100.
            SetTexture(target, roughnessTextureSlotName, newTexture, 100);
        }

        private static RenderTexture CreateBitmapTexture(EltadorRenderMaterialTextureSlot source,
            G3.dmat3 transformation)
        {
            // Creates a fresh bitmap texture from its content type and points its filename field
            // at the slot's file path.
            var target = (RenderTexture) RenderContentType.NewContentFromTypeId(ContentUuids.BitmapTextureType);
            target.Fields.Set("filename", source.FilePath);

            // The UV matrix is decomposed into width, height and rotation. Repeat is the
            // reciprocal of each size, so a width of 2 and a height of 0.5 give repeat 0.5 by 2.
            // The rotation angle is converted from radians to degrees about Z.
            var transformationParams = transformation.DecomposeTransformation();
            target.SetRepeat(
                new Vector3d(1 / transformationParams.Width, 1 / transformationParams.Height, 1),
                RenderContent.ChangeContexts.Ignore);
            target.SetRotation(
                new Vector3d(0, 0, Calculator.RadianToDegree(transformationParams.RotationAngle)),
                RenderContent.ChangeContexts.Ignore);
            // Inversion and brightness map onto the texture's adjust-invert flag and adjust
            // multiplier.
            target.Fields.Set("rdk-texture-adjust-invert", source.IsInverted);
            target.Fields.Set("rdk-texture-adjust-multiplier", source.Brightness);

            return target;
        }

        private static RenderTexture CreateMaskTexture(EltadorRenderMaterialTextureSlot source,
            G3.dmat3 transformation,
            string maskChannel)
        {
            // The mask texture carries the repeat and rotation itself and takes its channel from
            // the mask-type value given by the caller.
            var target = (RenderTexture) RenderContentType.NewContentFromTypeId(ContentUuids.MaskTextureType);
            var transformationParams = transformation.DecomposeTransformation();
            target.SetRepeat(
                new Vector3d(1 / transformationParams.Width, 1 / transformationParams.Height, 1),
                RenderContent.ChangeContexts.Ignore);
            target.SetRotation(
                new Vector3d(0, 0, Calculator.RadianToDegree(transformationParams.RotationAngle)),
                RenderContent.ChangeContexts.Ignore);
            target.Fields.Set("mask-type", maskChannel);

            // The inner bitmap uses the identity transform, so the mask's own repeat and rotation
            // are the only mapping set.
            var texture = CreateBitmapTexture(source, G3.dmat3.Identity);

            // The bitmap becomes the source-texture child, switched on at the full amount of 100.
            target.SetChild(texture, "source-texture");
            target.SetChildSlotOn("source-texture", true, RenderContent.ChangeContexts.Ignore);
            target.SetChildSlotAmount("source-texture", 100.0, RenderContent.ChangeContexts.Ignore);

            return target;
        }

        private static RenderTexture CreateTintedTexture(RenderTexture originalTexture, Color tintColor)
        {
            // A white tint returns the original texture without wrapping it.
            if (tintColor.IsWhite())
            {
                return originalTexture;
            }

            // Otherwise a composed texture with repeat 1 and no rotation takes the image as its
            // color-one child at full amount and the tint as its color-two colour.
            var composedTexture =
                (RenderTexture) RenderContentType.NewContentFromTypeId(new Guid(MultiplyTextureTypeId));
            composedTexture.SetRepeat(new Vector3d(1, 1, 1), RenderContent.ChangeContexts.Ignore);
            composedTexture.SetRotation(new Vector3d(0, 0, 0), RenderContent.ChangeContexts.Ignore);
            composedTexture.SetChild(originalTexture, "color-one");
            composedTexture.SetChildSlotOn("color-one", true, RenderContent.ChangeContexts.Ignore);
            composedTexture.SetChildSlotAmount("color-one", 100.0, RenderContent.ChangeContexts.Ignore);
            composedTexture.Fields.Set("color-two", new Color4f(tintColor));

            return composedTexture;
        }

        /// <summary>
        /// These helpers tie each role to one Rhino texture type: diffuse is Bitmap, bump is Bump
        /// and opacity is Transparency.
        /// </summary>
        private static Texture GetDiffuseTexture(Material material)
        {
            return material.GetTexture(TextureType.Bitmap);
        }

        private static void SetDiffuseTexture(Material material, Texture newTexture)
        {
            material.SetTexture(newTexture,
                TextureType.Bitmap);
        }

        private static Texture GetBumpTexture(Material material)
        {
            return material.GetTexture(TextureType.Bump);
        }

        private static void SetBumpTexture(Material material, Texture newTexture)
        {
            material.SetTexture(newTexture,
                TextureType.Bump);
        }

        private static Texture GetOpacityTexture(Material material)
        {
            return material.GetTexture(TextureType.Transparency);
        }

        private static void SetOpacityTexture(Material material, Texture newTexture)
        {
            material.SetTexture(newTexture,
                TextureType.Transparency);
        }
    }
}
