// Stand-in for the product's section planes (Eltador.Cad.Views.GlobalSectionPlanes, ViewSectionPlanes, and the single-plane
// SectionPlane/ExplicitSectionPlane): each plane is a dvec4 with the normal in xyz (renderer frame) and the distance in
// meters in w.
using GlmSharp;

namespace Eltador.Cad.Views;

public class GlobalSectionPlanes
{
    public dvec4[] SectionPlanes { get; init; }
}

public class ViewSectionPlanes
{
    private ViewSectionPlanes(dvec4[] sectionPlanes)
    {
        SectionPlanes = sectionPlanes;
    }

    public dvec4[] SectionPlanes { get; }

    public static ViewSectionPlanes CreateFromSectionPlanes(dvec4[] sectionPlanes) => new(sectionPlanes);
}

public abstract class SectionPlane
{
}

public class ExplicitSectionPlane : SectionPlane
{
    public dvec4 SectionPlane { get; init; }
}
