// Stand-in for RhinoCommon's render content event arguments (Rhino.Render.RenderContentEventArgs and its subclasses).
namespace Rhino.Render;

/// <summary>
/// Carry the content and document of a content event; the field-changed form adds the field's name.
/// </summary>
public class RenderContentEventArgs : EventArgs
{
	internal RenderContentEventArgs(RenderContent content, RhinoDoc document)
	{
		Content = content;
		Document = document;
	}

	public RenderContent Content { get; }

	/// <summary>May be null.</summary>
	public RhinoDoc Document { get; }
}

public class RenderContentChangedEventArgs : RenderContentEventArgs
{
	internal RenderContentChangedEventArgs(RenderContent content, RhinoDoc document) : base(content, document) { }
}

public class RenderContentFieldChangedEventArgs : RenderContentEventArgs
{
	internal RenderContentFieldChangedEventArgs(RenderContent content, RhinoDoc document, string fieldName) : base(content, document)
	{
		FieldName = fieldName;
	}

	public string FieldName { get; }
}
