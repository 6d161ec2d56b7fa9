// Stand-in for RhinoCommon's render environment (Rhino.Render.RenderEnvironment): the third kind of render content.
namespace Rhino.Render;

public abstract class RenderEnvironment : RenderContent
{
}
