/*
 * Converts texture UVW transforms between Rhino's 4x4 Transform and GlmSharp's 3x3 matrix, keeping
 * the 2D linear part and the translation.
 */
using Eltador.Cad.Materials;
using Eltador.Rhino.Plugin.RenderingSync;
using Rhino;
using Rhino.Geometry;

namespace Eltador.Rhino.Plugin.Materials
{
    public static partial class RhinoUvwConverter
    {
        /// <summary>
        /// Convert Rhino UVW transform to GLM dmat3.
        /// </summary>
        /// <param name="uvwTransform">UVW Transform in Rhino format.</param>
        /// <param name="wcsType">Use object or World Coordinates for scaling transform.</param>
        /// <param name="documentUnitSystem">Document Unit system</param>
        public static GlmSharp.dmat3 ConvertRhinoUvwToGlm(Transform uvwTransform, WorldCoordinateSystemType wcsType, global::Rhino.UnitSystem documentUnitSystem)
        {
            // Object coordinates are not scaled; otherwise the scale from meters to the document unit system is applied.
            var unitFactor = wcsType == WorldCoordinateSystemType.Object ? 1.0 : RhinoMath.UnitScale(UnitSystem.Meters, documentUnitSystem);
            // For a World mapping in a millimetre document, unitFactor is 1000, so a linear entry
            // of 0.002 becomes 2. Only the 2x2 linear part is scaled; the translation from m30 and
            // m31 is not. Camera is scaled like World.
            var glmUvwTransform = uvwTransform.ToGlm();
            return new GlmSharp.dmat3(
                unitFactor * glmUvwTransform.m00, unitFactor * glmUvwTransform.m01, 0,
                unitFactor * glmUvwTransform.m10, unitFactor * glmUvwTransform.m11, 0,
                glmUvwTransform.m30, glmUvwTransform.m31, 1);
        }

        /// <summary>
        /// Convert GLM dmat3 to Rhino UVW transform.
        /// </summary>
        /// <param name="glmTransform">UVW Transform in GLM format.</param>
        public static Transform ConvertGlmToRhinoUvw(GlmSharp.dmat3 glmTransform)
        {
            var rhinoTransform = new Transform(1.0);
            // The transposed GLM matrix is copied into the upper-left 3x3 of an identity
            // Transform, so the fourth row and column stay identity.
            var transposedInput = glmTransform.Transposed;
            rhinoTransform.M00 = transposedInput[0, 0];
            rhinoTransform.M01 = transposedInput[0, 1];
            rhinoTransform.M02 = transposedInput[0, 2];
            rhinoTransform.M10 = transposedInput[1, 0];
            rhinoTransform.M11 = transposedInput[1, 1];
            rhinoTransform.M12 = transposedInput[1, 2];
            rhinoTransform.M20 = transposedInput[2, 0];
            rhinoTransform.M21 = transposedInput[2, 1];
            rhinoTransform.M22 = transposedInput[2, 2];
            return rhinoTransform;
        }
    }
}
