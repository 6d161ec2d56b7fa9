// Stand-in for the product's old "no section plane" value (Eltador.Cad.Views.NoSectionPlane): the section plane of a view that clips nothing.
namespace Eltador.Cad.Views;

public class NoSectionPlane : SectionPlane
{
}
