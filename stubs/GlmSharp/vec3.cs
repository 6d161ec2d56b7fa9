// Stand-in for GlmSharp's vec3: a three-component float vector (mesh points and normals).
namespace GlmSharp;

public struct vec3
{
    public float x;
    public float y;
    public float z;

    public vec3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }
}
