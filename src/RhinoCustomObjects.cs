/*
 * Implements the custom-object interface with no support: every method throws
 * NotSupportedException at call time instead of returning a task, so callers must not invoke them
 * for this host.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;

namespace Eltador.Rhino.Plugin;

/// <summary>
/// Nothing in this class raises the three events, so subscribers receive no notifications from it.
/// </summary>
public class RhinoCustomObjects : ICadCustomObjects
{
	public event EventHandler<AsyncEventArgs>? OpenCustomObjectsDialogRequested;
	public event EventHandler<SelectedObjectChangedEventArgs>? SelectedObjectChanged;
	public event EventHandler<SaveNativeObjectAsExternalDocumentRequestEventArgs>? SaveNativeObjectAsExternalDocumentRequested;

	public Task PlaceNewObjectAsync(Cad.CustomObjects.CustomObject data)
	{
		throw new NotSupportedException();
	}

	public Task SetPreviewOfSelectedObjectAsync(Cad.CustomObjects.CustomObject data)
	{
		throw new NotSupportedException();
	}

	public Task WriteSelectedObjectAsync(Cad.CustomObjects.CustomObject data)
	{
		throw new NotSupportedException();
	}

	public Task EnterEditToolAsync()
	{
		throw new NotSupportedException();
	}

	public Task SaveNativeObjectAsExternalDocumentAsync(ICadDocument document, string nativeObjectId, string filepath)
	{
		throw new NotSupportedException();
	}
}
