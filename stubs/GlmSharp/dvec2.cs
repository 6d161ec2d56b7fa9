// Stand-in for GlmSharp's dvec2: a two-component double vector.
namespace GlmSharp;

public struct dvec2
{
    public double x;
    public double y;

    public dvec2(double x, double y)
    {
        this.x = x;
        this.y = y;
    }
}
