/*
 * Per-document cache of the default names given to Eltador materials, so that a free name can be
 * proposed for a new one.
 */
namespace Eltador.Rhino.Plugin.Materials
{
	using global::Rhino;

	public interface IEltadorRenderMaterialNameCache
	{
		void Load(RhinoDoc document);

		void Clear(RhinoDoc document);

		string GetNameProposal(RhinoDoc document);

		void Add(RhinoDoc document, EltadorRenderMaterial toBeAdded);

		void Change(RhinoDoc document, EltadorRenderMaterial toBeChanged);
	}
}
