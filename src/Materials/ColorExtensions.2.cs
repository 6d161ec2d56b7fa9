using System.Drawing;
using Eltador.Materials;
using Eltador.UnitConversion;
using GlmSharp;
using CadColorSource = Eltador.Cad.Materials.ColorSource;

namespace Eltador.Rhino.Plugin.Materials
{
    public static class ColorExtensions
    {
        public static dvec3 ToDvec3(this Color color)
        {
            return new dvec3(
                ColorUnitConverter.RgbSingleToLinearSingle(color.R),
                ColorUnitConverter.RgbSingleToLinearSingle(color.G),
                ColorUnitConverter.RgbSingleToLinearSingle(color.B));
        }

        public static bool IsWhite(this Color color)
        {
            return color.ToArgb() == Color.White.ToArgb();
        }

        public static Color ToSolidDrawingColor(this dvec3 color)
        {
            return Color.FromArgb(255,
                ColorUnitConverter.LinearDoubleToRgbByte(color.r),
                ColorUnitConverter.LinearDoubleToRgbByte(color.g),
                ColorUnitConverter.LinearDoubleToRgbByte(color.b));
        }

        public static Color ToSolidDrawingColor(this CadColorSource colorSource)
        {
            return ColorSourceExtensions.ToExplicit(colorSource).ToSolidDrawingColor();
        }
    }
}
