/*
 * Adds small extension methods that give shared code host-specific accessors for render content,
 * materials, documents and the sun.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.Render;

namespace Eltador.Rhino.Plugin;

public static partial class RhinoApiExtensions
{
	// These methods are extensions of third-party classes and should, therefore, not have the "Rhino" prefix.
	// But they are consumed in shared code that needs distinct methods for each host.
	public static IEnumerable<T> GetChildren<T>(this RenderContent renderContent)
		where T : RenderContent
	{
		// Walks the sibling chain from the first child, yielding only children of type T; the walk
		// is lazy and restarts on each enumeration.
		var currentChild = renderContent.FirstChild;
		while (currentChild is not null)
		{
			if (currentChild is T t)
				yield return t;

			currentChild = currentChild.NextSibling;
		}
	}

	public static RhinoDoc? GetDocumentOwner(this RenderMaterial material)
		=> material.DocumentOwner;

	/// <summary>
	/// The string argument is accepted but not used.
	/// </summary>
	public static ContentUndoHelper CreateUndoHelper(this RhinoDoc document, string _)
		=> new ContentUndoHelper(document);

	public static GroundPlane GetGroundPlane(this RhinoDoc rhinoDoc)
		=> rhinoDoc.RenderSettings.GroundPlane;

	public static bool IsManualControlOn(this Sun sun)
		=> sun.ManualControlOn;
}
