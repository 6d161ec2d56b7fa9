// Stand-in for RhinoCommon's document render materials (Rhino.Render.RenderMaterialTable): the top-level render materials
// of a document. Adding and removing raise RenderContent.ContentAdded / ContentDeleting / ContentDeleted and the
// document's RenderMaterialsTableEvent; inside an undo record, undoing the step reverts them.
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
		Document.RecordUndo(() => Remove(material));
		// A change that a ContentAdded handler makes (a new name, say) is reported once the add is complete.
		material.BeginChange(RenderContent.ChangeContexts.Program);
		RenderContent.RaiseAdded(material, Document);
		material.EndChange();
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
		Document.RecordUndo(() => Add(material));
		RenderContent.RaiseDeleted(material, Document);
		Document.OnRenderMaterialsTableEvent(new RhinoDoc.RenderContentTableEventArgs(Document));
		return true;
	}

	public IEnumerator<RenderMaterial> GetEnumerator() => _materials.GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
