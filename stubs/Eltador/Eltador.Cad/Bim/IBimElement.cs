// Stand-in for the product's BIM element contract (Eltador.Cad.Bim.IBimElement); hosts without BIM support return none.
namespace Eltador.Cad.Bim;

public interface IBimElement
{
}
