// Stand-in for RhinoCommon's document (Rhino.RhinoDoc): an in-memory document with tables, undo records and static events.
// The events are raised by real table edits and by new/open/import/save/close. Documents are read from and written to
// the stand-in's own text format (see DocumentFile).
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;

namespace Rhino;

public class RhinoDoc
{
	private static readonly List<RhinoDoc> OpenDocuments = new();
	private static uint _lastSerialNumber;
	private static uint _lastUndoSerialNumber;
	private static RhinoDoc _activeDoc;

	private readonly Stack<UndoRecord> _openUndoRecords = new();
	private readonly Stack<UndoRecord> _undoSteps = new();
	private readonly Stack<UndoRecord> _redoSteps = new();
	/// <summary>While an undo or redo runs: the step that will undo what it does.</summary>
	private UndoRecord _replayRecord;

	/// <summary>An undo step: its custom undo events and the reverts of the object and block table edits made in it.</summary>
	private sealed class UndoRecord
	{
		public uint SerialNumber;
		public string Description;
		public readonly List<EventHandler<Rhino.Commands.CustomUndoEventArgs>> Events = new();
		public readonly List<Action> Reverts = new();
	}

	private RhinoDoc()
	{
		RuntimeSerialNumber = ++_lastSerialNumber;
		Objects = new ObjectTable(this);
		InstanceDefinitions = new InstanceDefinitionTable(this);
		Layers = new LayerTable(this);
		Materials = new MaterialTable(this);
		NamedViews = new NamedViewTable(this);
		Views = new ViewTable(this);
		Lights = new LightTable(this);
		Bitmaps = new BitmapTable(this);
		RenderMaterials = new Rhino.Render.RenderMaterialTable(this);
		OpenDocuments.Add(this);
	}

	public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;
	public static event EventHandler<DocumentEventArgs> NewDocument;
	public static event EventHandler<DocumentEventArgs> CloseDocument;
	public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
	public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
	public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
	public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
	public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
	public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
	public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
	public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
	public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
	public static event EventHandler<MaterialTableEventArgs> MaterialTableEvent;
	public static event EventHandler<LightTableEventArgs> LightTableEvent;
	public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
	public static event EventHandler<RenderContentTableEventArgs> RenderMaterialsTableEvent;
	/// <summary>The stand-in has no texture mappings, so this is never raised.</summary>
	public static event EventHandler<TextureMappingEventArgs> TextureMappingEvent;

	/// <summary>Setting it to another document raises ActiveDocumentChanged.</summary>
	public static RhinoDoc ActiveDoc
	{
		get => _activeDoc;
		set
		{
			if (ReferenceEquals(_activeDoc, value))
				return;
			_activeDoc = value;
			ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(value));
		}
	}

	public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) =>
		OpenDocuments.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

	/// <summary>A new empty document (the template is not used): raises NewDocument, then makes it the active one.</summary>
	public static RhinoDoc Create(string modelTemplateFileName)
	{
		var doc = new RhinoDoc();
		NewDocument?.Invoke(null, new DocumentEventArgs(doc));
		doc.Modified = false;
		ActiveDoc = doc;
		return doc;
	}

	/// <summary>
	/// Returns the open document of that file, or reads the file into a new document (BeginOpenDocument, the
	/// plug-ins' ReadDocument, EndOpenDocument) and makes it the active one. Null when the file cannot be read.
	/// </summary>
	public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
	{
		var fullPath = System.IO.Path.GetFullPath(filePath);
		var open = OpenDocuments.FirstOrDefault(d => d.Path != null && string.Equals(d.Path, fullPath, StringComparison.OrdinalIgnoreCase));
		wasAlreadyOpen = open != null;
		if (open != null)
		{
			ActiveDoc = open;
			return open;
		}

		if (!DocumentFile.TryParse(fullPath, out var file))
			return null;
		var doc = new RhinoDoc { Path = fullPath };
		var args = new DocumentOpenEventArgs(doc, fullPath, merge: false);
		BeginOpenDocument?.Invoke(null, args);
		file.ApplyTo(doc, new FileReadOptions());
		EndOpenDocument?.Invoke(null, args);
		doc.Modified = false;
		ActiveDoc = doc;
		return doc;
	}

	public uint RuntimeSerialNumber { get; }
	/// <summary>Full path of the document's file; null while unsaved.</summary>
	public string Path { get; private set; }
	public string Name => Path == null ? "" : System.IO.Path.GetFileName(Path);
	public bool Modified { get; set; }
	public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

	public ObjectTable Objects { get; }
	public InstanceDefinitionTable InstanceDefinitions { get; }
	public LayerTable Layers { get; }
	public MaterialTable Materials { get; }
	public NamedViewTable NamedViews { get; }
	public ViewTable Views { get; }
	public LightTable Lights { get; }
	public BitmapTable Bitmaps { get; }
	public EarthAnchorPoint EarthAnchorPoint { get; } = new();
	public Rhino.Render.RenderMaterialTable RenderMaterials { get; }
	public Rhino.Render.RenderSettings RenderSettings { get; } = new();

	/// <summary>Plug-in data of plug-ins that are not loaded, kept so that saving writes it back.</summary>
	internal Dictionary<string, byte[]> UnknownPlugInData { get; } = new();

	/// <summary>Adds the content of another document file (BeginOpenDocument/EndOpenDocument with Merge, plug-ins read in import mode).</summary>
	public bool Import(string filePath)
	{
		var fullPath = System.IO.Path.GetFullPath(filePath);
		if (!DocumentFile.TryParse(fullPath, out var file))
			return false;
		var args = new DocumentOpenEventArgs(this, fullPath, merge: true);
		BeginOpenDocument?.Invoke(null, args);
		file.ApplyTo(this, new FileReadOptions { ImportMode = true });
		EndOpenDocument?.Invoke(null, args);
		Modified = true;
		return true;
	}

	/// <summary>Writes the document, with the plug-ins' data, to the file and makes it the document's file.</summary>
	public bool SaveAs(string filePath)
	{
		var fullPath = System.IO.Path.GetFullPath(filePath);
		var args = new DocumentSaveEventArgs(this, fullPath);
		BeginSaveDocument?.Invoke(null, args);
		EmbedContentFiles();
		try
		{
			DocumentFile.Write(this, fullPath, new FileWriteOptions());
		}
		catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
		{
			RhinoApp.WriteLine($"Could not save {fullPath}: {e.Message}");
			return false;
		}
		Path = fullPath;
		Modified = false;
		EndSaveDocument?.Invoke(null, args);
		return true;
	}

	/// <summary>As Rhino embeds them on save, the existing files that render contents list in FilesToEmbed join the bitmap table.</summary>
	private void EmbedContentFiles()
	{
		foreach (var content in RenderMaterials.SelectMany(m => m.SelfAndDescendants()).ToList())
		{
			try
			{
				foreach (var file in content.FilesToEmbed.Where(System.IO.File.Exists))
					Bitmaps.Add(System.IO.Path.GetFullPath(file));
			}
			catch (Exception e)
			{
				RhinoApp.WriteLine($"Files of {content.Name} not embedded: {e.Message}");
			}
		}
	}

	/// <summary>Host hook: closes the document (CloseDocument); when it was the active one there is no active document any more.</summary>
	internal void Close()
	{
		CloseDocument?.Invoke(null, new DocumentEventArgs(this));
		OpenDocuments.Remove(this);
		if (ReferenceEquals(ActiveDoc, this))
			ActiveDoc = null;
	}

	public uint BeginUndoRecord(string description)
	{
		var record = new UndoRecord { SerialNumber = ++_lastUndoSerialNumber, Description = description };
		_openUndoRecords.Push(record);
		return record.SerialNumber;
	}

	/// <summary>Ends the innermost open undo record (false for any other serial number); the outermost one becomes an undo step.</summary>
	public bool EndUndoRecord(uint undoRecordSerialNumber)
	{
		if (_openUndoRecords.Count == 0 || _openUndoRecords.Peek().SerialNumber != undoRecordSerialNumber)
			return false;
		var record = _openUndoRecords.Pop();
		if (_openUndoRecords.Count > 0)
		{
			_openUndoRecords.Peek().Events.AddRange(record.Events);
			_openUndoRecords.Peek().Reverts.AddRange(record.Reverts);
		}
		else
		{
			_undoSteps.Push(record);
			_redoSteps.Clear();
		}
		return true;
	}

	/// <summary>
	/// Adds a handler that runs when the current undo step is undone (or, when added by such a handler, redone).
	/// False when no undo record is open.
	/// </summary>
	public bool AddCustomUndoEvent(string description, EventHandler<Rhino.Commands.CustomUndoEventArgs> handler)
	{
		var record = _replayRecord ?? (_openUndoRecords.Count > 0 ? _openUndoRecords.Peek() : null);
		if (record == null || handler == null)
			return false;
		record.Events.Add(handler);
		return true;
	}

	/// <summary>For the tables: an edit made while an undo record is open (or an undo or redo runs) is reverted by that step.</summary>
	internal void RecordUndo(Action revert) => (_replayRecord ?? (_openUndoRecords.Count > 0 ? _openUndoRecords.Peek() : null))?.Reverts.Add(revert);

	/// <summary>Host hook: undoes the last undo step (redo: redoes the last undone one); its description, null when there is none.</summary>
	internal string Undo(bool redo)
	{
		var from = redo ? _redoSteps : _undoSteps;
		if (from.Count == 0 || _openUndoRecords.Count > 0)
			return null;
		var step = from.Pop();
		_replayRecord = new UndoRecord { SerialNumber = ++_lastUndoSerialNumber, Description = step.Description };
		try
		{
			foreach (var revert in Enumerable.Reverse(step.Reverts))
				revert();
			foreach (var handler in Enumerable.Reverse(step.Events))
				handler(this, new Rhino.Commands.CustomUndoEventArgs(this));
		}
		finally
		{
			(redo ? _undoSteps : _redoSteps).Push(_replayRecord);
			_replayRecord = null;
		}
		return step.Description;
	}

	internal void OnObjectAdded(RhinoObject obj)
	{
		AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
		if (obj is LightObject light)
			LightTableEvent?.Invoke(this, new LightTableEventArgs(this, LightTableEventType.Added, Lights.IndexOf(light), null, light.LightGeometry));
	}

	internal void OnObjectDeleted(RhinoObject obj)
	{
		DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
		if (obj is LightObject light)
			LightTableEvent?.Invoke(this, new LightTableEventArgs(this, LightTableEventType.Deleted, Lights.IndexOf(light), light.LightGeometry, null));
	}

	internal void OnObjectUndeleted(RhinoObject obj)
	{
		UndeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
		if (obj is LightObject light)
			LightTableEvent?.Invoke(this, new LightTableEventArgs(this, LightTableEventType.Undeleted, Lights.IndexOf(light), null, light.LightGeometry));
	}

	internal void OnObjectAttributesModified(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
	{
		ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(obj, oldAttributes, newAttributes));
		if (oldAttributes.MaterialIndex != newAttributes.MaterialIndex)
			RenderMaterialsTableEvent?.Invoke(this, new RenderMaterialAssignmentChangedEventArgs(this, obj.Id,
				MaterialId(oldAttributes.MaterialIndex), MaterialId(newAttributes.MaterialIndex)));
	}

	private Guid MaterialId(int materialIndex) =>
		materialIndex >= 0 && materialIndex < Materials.Count ? Materials[materialIndex].RenderMaterial.Id : Guid.Empty;

	internal void OnInstanceDefinitionEvent(InstanceDefinitionTableEventType eventType, InstanceDefinition definition) =>
		InstanceDefinitionTableEvent?.Invoke(this, new InstanceDefinitionTableEventArgs(this, eventType, definition));

	internal void OnLayerEvent(LayerTableEventType eventType, int index, Layer oldState, Layer newState) =>
		LayerTableEvent?.Invoke(this, new LayerTableEventArgs(this, eventType, index, oldState, newState));

	internal void OnMaterialEvent(MaterialTableEventType eventType, int index, Material oldSettings) =>
		MaterialTableEvent?.Invoke(this, new MaterialTableEventArgs(this, eventType, index, oldSettings));

	/// <summary>For the render material table: raises RenderMaterialsTableEvent.</summary>
	internal void OnRenderMaterialsTableEvent(RenderContentTableEventArgs args) => RenderMaterialsTableEvent?.Invoke(this, args);

	public override string ToString() => $"RhinoDoc {RuntimeSerialNumber} ({(Path == null ? "untitled" : Name)})";

	public class RenderContentTableEventArgs : EventArgs
	{
		internal RenderContentTableEventArgs(RhinoDoc document) => Document = document;

		public RhinoDoc Document { get; }
	}

	public class RenderMaterialAssignmentChangedEventArgs : RenderContentTableEventArgs
	{
		internal RenderMaterialAssignmentChangedEventArgs(RhinoDoc document, Guid objectId, Guid oldRenderMaterial, Guid newRenderMaterial)
			: base(document)
		{
			ObjectId = objectId;
			OldRenderMaterial = oldRenderMaterial;
			NewRenderMaterial = newRenderMaterial;
		}

		public bool IsObject => ObjectId != Guid.Empty;
		public Guid ObjectId { get; }
		public Guid LayerId => Guid.Empty;
		public Guid OldRenderMaterial { get; }
		public Guid NewRenderMaterial { get; }
	}

	public enum TextureMappingEventType
	{
		Modified,
	}

	public class TextureMappingEventArgs : EventArgs
	{
		public RhinoDoc Document { get; }
		public TextureMappingEventType EventType { get; }
		public Rhino.Render.TextureMapping NewMapping { get; }
	}
}

public class DocumentEventArgs : EventArgs
{
	internal DocumentEventArgs(RhinoDoc document) => Document = document;

	/// <summary>May be null (no active document any more).</summary>
	public RhinoDoc Document { get; }
}

public class DocumentOpenEventArgs : DocumentEventArgs
{
	internal DocumentOpenEventArgs(RhinoDoc document, string fileName, bool merge) : base(document)
	{
		FileName = fileName;
		Merge = merge;
	}

	public string FileName { get; }
	/// <summary>True when the file is imported into an open document.</summary>
	public bool Merge { get; }
	public bool Reference => false;
}

public class DocumentSaveEventArgs : DocumentEventArgs
{
	internal DocumentSaveEventArgs(RhinoDoc document, string fileName) : base(document) => FileName = fileName;

	public string FileName { get; }
}
