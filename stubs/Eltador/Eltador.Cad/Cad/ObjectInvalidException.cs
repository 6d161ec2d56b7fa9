// Stand-in for the product's exception for a CAD object that no longer exists (Eltador.Cad.ObjectInvalidException).
namespace Eltador.Cad;

public class ObjectInvalidException : Exception
{
    public ObjectInvalidException(object invalidObject)
        : base($"The object {invalidObject} is no longer valid.")
    {
    }
}
