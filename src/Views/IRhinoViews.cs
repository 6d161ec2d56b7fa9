/*
 * The named views of the open documents, with a direct lookup by name for the export session.
 */
using Eltador.Cad.Documents;
using Eltador.Cad.Views;

namespace Eltador.Rhino.Plugin.Views
{
	public interface IRhinoViews : ICadViews
	{
		bool TryGetView(ICadDocument document, string name, out ICadView view);
	}
}
