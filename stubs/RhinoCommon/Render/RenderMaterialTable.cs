// Stand-in for RhinoCommon's document render materials (Rhino.Render.RenderMaterialTable): the top-level render materials
// of a document. Adding and removing raise RenderContent.ContentAdded / ContentDeleting / ContentDeleted and the
// document's RenderMaterialsTableEvent.
using System.Collections;

namespace Rhino.Render;

public sealed class RenderMaterialTable : IEnumerable<RenderMaterial>
{
	private readonly List<RenderMaterial> _materials = new();

	internal RenderMaterialTable(RhinoDoc document)
	{
		Document = document;
	}

	internal RhinoDoc Document { get; }

	public int Count => _materials.Count;

	/// <summary>Takes a free-standing material into the document; false for one that is a child or already owned.</summary>
	public bool Add(RenderMaterial material)
	{
		if (material == null || !material.CanAttach)
			return false;
		_materials.Add(material);
		material.Attach(Document);
		RenderContent.RaiseAdded(material, Document);
		Document.OnRenderMaterialsTableEvent(new RhinoDoc.RenderContentTableEventArgs(Document));
		return true;
	}

	public bool Remove(RenderMaterial material)
	{
		if (material == null || !_materials.Contains(material))
			return false;
		RenderContent.RaiseDeleting(material, Document);
		_materials.Remove(material);
		material.Attach(null);
		RenderContent.RaiseDeleted(material, Document);
		Document.OnRenderMaterialsTableEvent(new RhinoDoc.RenderContentTableEventArgs(Document));
		return true;
	}

	public IEnumerator<RenderMaterial> GetEnumerator() => _materials.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
