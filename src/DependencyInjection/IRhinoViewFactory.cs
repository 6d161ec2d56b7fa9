/*
 * Creates the view wrapper for one named view of a document.
 */
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Views;

namespace Eltador.Rhino.Plugin.DependencyInjection
{
    public interface IRhinoViewFactory
    {
        RhinoView CreateView(RhinoDocument document, string name);
    }
}
