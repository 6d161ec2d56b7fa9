/*
 * Converts between System.Drawing colours with byte channels and dvec3 colours, whose channels
 * ColorUnitConverter treats as linear. Alpha is dropped when converting to dvec3 and is always 255
 * when converting back. ColorSource values are first resolved with ToExplicit.
 */
namespace Eltador.Rhino.Plugin.Materials;

#nullable enable

using Eltador.Cad.Materials;
using Eltador.Materials;
using Eltador.UnitConversion;
using GlmSharp;
using System.Drawing;

using Color = System.Drawing.Color;

public static class ColorExtensions
{
    private static Color _trueWhiteColor = Color.FromArgb(255, 255, 255, 255);

    public static dvec3 ToDvec3(this Color color) => new(
        ColorUnitConverter.RgbSingleToLinearSingle(color.R),
        ColorUnitConverter.RgbSingleToLinearSingle(color.G),
        ColorUnitConverter.RgbSingleToLinearSingle(color.B));

    /// <summary>
    /// Compares the packed ARGB values, so alpha must also be 255. White at alpha 128 is not white.
    /// </summary>
    public static bool IsWhite(this Color color)
    {
        return color.ToArgb() == _trueWhiteColor.ToArgb();
    }

    /// <summary>
    /// The alpha is fixed at 255 because the dvec3 carries no alpha.
    /// </summary>
    public static Color ToSolidDrawingColor(this dvec3 color)
    {
        return Color.FromArgb(
            255,
            (int)ColorUnitConverter.LinearDoubleToRgbByte(color.r),
            (int)ColorUnitConverter.LinearDoubleToRgbByte(color.g),
            (int)ColorUnitConverter.LinearDoubleToRgbByte(color.b));
    }

    public static Color ToSolidDrawingColor(this ColorSource colorSource)
    {
        return colorSource.ToExplicit().ToSolidDrawingColor();
    }
}
