// Stand-in for the product's material math helpers (Eltador.Materials.Calculator), the older home of the angle conversion
// that Eltador.Calculator now holds.
namespace Eltador.Materials;

public static class Calculator
{
    public static double RadianToDegree(double radian) => Eltador.Calculator.RadianToDegree(radian);
}
