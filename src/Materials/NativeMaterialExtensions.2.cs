using System.Drawing;

using Eltador.Materials;

using GlmSharp;

using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Materials
{
    /// <summary>
    /// Rhino Material helpers
    /// </summary>
    public static class NativeMaterialExtensions
    {
        /// <summary>
        /// Roughness is derived from Rhino's shine value (0..255) in reverse
        /// </summary>
        /// <param name="material">The material.</param>
        public static double GetRoughness(this Material material)
        {
            return 1 - (material.Shine / 255.0);
        }

        /// <summary>
        /// Determines whether the material is self illuminated.
        /// </summary>
        /// <param name="material">The material.</param>
        /// <returns>
        /// <c>true</c> if the material is self illuminated; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSelfIlluminatedMaterial(this Material material)
        {
            return material.EmissionColor.ToDvec3() != dvec3.Zero;
        }

        /// <summary>
        /// Gets the specular.
        /// </summary>
        /// <param name="material">The material.</param>
        public static double GetSpecular(this Material material)
        {
            return material.GetOpacity().IsTransparancyMask() ? 0.25 + (material.Reflectivity * (1 - 0.25)) : material.Reflectivity;
        }

        public static bool IsMetalMaterial(this Material material)
        {
            return material.RenderMaterial is { } renderMaterial && renderMaterial.SmellsLikeMetal;
        }

        public static double GetOpacity(this Material material) => 1 - material.Transparency;

        public static Color GetTintColor(this Material material)
        {
            return material.GetOpacity().IsTransparancyMask() ? MaterialConstants.TintColorFallback.ToSolidDrawingColor() : material.TransparentColor;
        }
    }
}
