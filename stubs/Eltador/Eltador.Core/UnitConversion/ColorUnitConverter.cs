// Stand-in for the product's colour unit conversion (Eltador.UnitConversion.ColorUnitConverter): sRGB channel values to linear and back.
namespace Eltador.UnitConversion;

public static class ColorUnitConverter
{
    /// <summary>An sRGB channel value in 0..255 to a linear value in 0..1 (the sRGB transfer function).</summary>
    public static double RgbSingleToLinearSingle(float rgb)
    {
        double encoded = Math.Min(Math.Max(rgb / 255.0, 0.0), 1.0);
        return encoded <= 0.04045
            ? encoded / 12.92
            : Math.Pow((encoded + 0.055) / 1.055, 2.4);
    }

    /// <summary>A linear value in 0..1 to the nearest sRGB channel value in 0..255.</summary>
    public static byte LinearDoubleToRgbByte(double linear)
    {
        double clamped = Math.Min(Math.Max(linear, 0.0), 1.0);
        double encoded = clamped <= 0.0031308
            ? clamped * 12.92
            : 1.055 * Math.Pow(clamped, 1.0 / 2.4) - 0.055;
        return (byte)Math.Round(encoded * 255.0);
    }
}
