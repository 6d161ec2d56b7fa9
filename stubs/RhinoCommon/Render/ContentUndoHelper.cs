// Stand-in for RhinoCommon's content undo helper (Rhino.Render.ContentUndoHelper): records which contents of the
// document an undoable edit modifies.
namespace Rhino.Render;

public sealed class ContentUndoHelper : IDisposable
{
	private readonly RhinoDoc _document;
	private readonly List<RenderContent> _modified = new();

	public ContentUndoHelper(RhinoDoc doc)
	{
		_document = doc;
	}

	/// <summary>True when the content belongs to the helper's document.</summary>
	public bool ModifyContent(RenderContent content)
	{
		if (content == null || content.DocumentOwner != _document)
			return false;
		_modified.Add(content);
		return true;
	}

	public void Dispose() => _modified.Clear();
}
