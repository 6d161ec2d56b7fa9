// Stand-in for GlmSharp's vec2: a two-component float vector (mesh texture coordinates).
namespace GlmSharp;

public struct vec2
{
    public float x;
    public float y;

    public vec2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static vec2 Zero => new vec2(0f, 0f);
}
