// Stand-in for the product's XML helpers (Eltador.ExtensionMethods): setting several attributes of an element at once.
using System.Xml;

namespace Eltador.ExtensionMethods;

public static class XmlElementExtensions
{
    /// <summary>Sets every given attribute and returns the element, for chaining.</summary>
    public static XmlElement SetAttributes(this XmlElement element, params (string Name, string Value)[] attributes)
    {
        foreach (var (name, value) in attributes)
        {
            element.SetAttribute(name, value);
        }

        return element;
    }
}
