// Stand-in for RhinoCommon's document tables (Rhino.DocObjects.Tables.InstanceDefinitionTable, LayerTable, MaterialTable, LightTable, BitmapTable) and their event arguments.
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
	public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
	{
		private readonly RhinoDoc _doc;
		private readonly List<InstanceDefinition> _definitions = new();

		internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;

		public InstanceDefinition this[int index] => index >= 0 && index < _definitions.Count ? _definitions[index] : null;

		internal InstanceDefinition Find(string name) => _definitions.LastOrDefault(d => !d.IsDeleted && d.Name == name);

		public string GetUnusedInstanceDefinitionName(string root)
		{
			root = string.IsNullOrWhiteSpace(root) ? "Block" : root;
			var name = root;
			for (int i = 1; Find(name) != null; i++)
				name = $"{root} {i:00}";
			return name;
		}

		/// <summary>Makes a block of one mesh; the mesh is moved so that the base point lands on the origin.</summary>
		public int Add(string name, string description, Point3d basePoint, GeometryBase geometry, ObjectAttributes attributes)
		{
			geometry = geometry.Duplicate();
			geometry.Transform(Transform.Translation(-basePoint.X, -basePoint.Y, -basePoint.Z));
			// Only a mesh makes a block in this stub, and any other geometry gives -1; RhinoCommon
			// accepts any geometry here.
			if (geometry is not Mesh mesh)
				return -1;
			return Add(name, description, new RhinoObject[] { new MeshObject(mesh, _doc.Objects.PrepareAttributes(attributes)) });
		}

		/// <summary>Makes a block of the given (not yet added) objects.</summary>
		internal int Add(string name, string description, RhinoObject[] objects)
		{
			if (string.IsNullOrEmpty(name) || Find(name) != null)
				return -1;
			foreach (var obj in objects)
			{
				obj.Document = _doc;
				obj.IsInstanceDefinitionGeometry = true;
				obj.Attributes.IsInstanceDefinitionObject = true;
			}
			var definition = new InstanceDefinition(_definitions.Count, name, description, objects);
			_definitions.Add(definition);
			_doc.Modified = true;
			_doc.RecordUndo(() => Delete(definition));
			_doc.OnInstanceDefinitionEvent(InstanceDefinitionTableEventType.Added, definition);
			return definition.Index;
		}

		/// <summary>Deletes a block and the instances that refer to it.</summary>
		internal bool Delete(InstanceDefinition definition)
		{
			if (definition == null || definition.IsDeleted)
				return false;
			foreach (var instance in _doc.Objects.OfType<InstanceObject>().Where(i => i.InstanceDefinition == definition).ToList())
				_doc.Objects.Delete(instance);
			definition.IsDeleted = true;
			_doc.Modified = true;
			_doc.RecordUndo(() => Undelete(definition));
			_doc.OnInstanceDefinitionEvent(InstanceDefinitionTableEventType.Deleted, definition);
			return true;
		}

		/// <summary>For undo: brings a deleted block back (its instances come back through their own undo).</summary>
		private void Undelete(InstanceDefinition definition)
		{
			definition.IsDeleted = false;
			_doc.Modified = true;
			_doc.RecordUndo(() => Delete(definition));
			_doc.OnInstanceDefinitionEvent(InstanceDefinitionTableEventType.Undeleted, definition);
		}

		internal IEnumerable<RhinoObject> AllObjects() => _definitions.Where(d => !d.IsDeleted).SelectMany(d => d.Objects);

		public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.ToList().GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class LayerTable : IEnumerable<Layer>
	{
		private readonly RhinoDoc _doc;
		private readonly List<Layer> _layers = new();

		internal LayerTable(RhinoDoc doc)
		{
			_doc = doc;
			_layers.Add(new Layer { Name = "Default", Index = 0 });
		}

		public int CurrentLayerIndex { get; internal set; }
		public int Count => _layers.Count;
		public Layer this[int index] => _layers[index];

		internal Layer FindName(string name) => _layers.FirstOrDefault(l => l.Name == name);

		public int Add(Layer layer)
		{
			if (string.IsNullOrEmpty(layer.Name) || FindName(layer.Name) != null)
				return -1;
			// This stub keeps the caller's layer object itself and writes its index into it.
			// RhinoCommon adds a copy and leaves the argument outside the document.
			layer.Index = _layers.Count;
			_layers.Add(layer);
			_doc.Modified = true;
			_doc.OnLayerEvent(LayerTableEventType.Added, layer.Index, null, layer);
			return layer.Index;
		}

		public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class MaterialTable : IEnumerable<Material>
	{
		private readonly RhinoDoc _doc;
		private readonly List<Material> _materials = new();

		internal MaterialTable(RhinoDoc doc) => _doc = doc;

		public int Count => _materials.Count;
		public Material this[int index] => _materials[index];

		internal int Find(string name) => _materials.FindIndex(m => m.Name == name);

		public int Add(Material material)
		{
			// As with layers, this stub keeps the passed material itself and sets its Index and
			// Document. RhinoCommon stores a copy.
			material.Index = _materials.Count;
			material.Document = _doc;
			_materials.Add(material);
			_doc.Modified = true;
			_doc.OnMaterialEvent(MaterialTableEventType.Added, material.Index, null);
			return material.Index;
		}

		public IEnumerator<Material> GetEnumerator() => _materials.ToList().GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class LightTable
	{
		private readonly RhinoDoc _doc;

		internal LightTable(RhinoDoc doc)
		{
			_doc = doc;
			Sun = new Rhino.Render.Sun(doc);
		}

		public Rhino.Render.Sun Sun { get; }

		internal int IndexOf(LightObject light) =>
			_doc.Objects.AllTopLevel.OfType<LightObject>().Where(l => !l.IsDeleted || l == light).ToList().IndexOf(light);
	}

	public class BitmapTable
	{
		private readonly RhinoDoc _doc;
		private readonly List<BitmapEntry> _bitmaps = new();

		internal BitmapTable(RhinoDoc doc) => _doc = doc;

		internal IReadOnlyList<BitmapEntry> Entries => _bitmaps;

		internal void Add(string fileName)
		{
			if (_bitmaps.All(b => !string.Equals(b.FileName, fileName, StringComparison.OrdinalIgnoreCase)))
				_bitmaps.Add(new BitmapEntry(fileName));
		}

		/// <summary>
		/// Finds the bitmap by full path or by file name. fileName is set to the bitmap's file when it exists, either
		/// at the stored path or beside the document; else it is left empty.
		/// </summary>
		public BitmapEntry Find(string name, bool createFile, out string fileName)
		{
			// createFile is ignored, so this stub never writes a file. fileName stays empty unless
			// a file already exists at the stored path or beside the document; RhinoCommon can
			// write out a copy when asked.
			fileName = "";
			if (string.IsNullOrEmpty(name))
				return null;
			var entry = _bitmaps.FirstOrDefault(b => string.Equals(b.FileName, name, StringComparison.OrdinalIgnoreCase))
				?? _bitmaps.FirstOrDefault(b => string.Equals(System.IO.Path.GetFileName(b.FileName), System.IO.Path.GetFileName(name), StringComparison.OrdinalIgnoreCase));
			if (entry == null)
				return null;
			var candidates = new List<string> { entry.FileName };
			var folder = string.IsNullOrEmpty(_doc.Path) ? null : System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_doc.Path));
			if (folder != null)
				candidates.Add(System.IO.Path.Combine(folder, System.IO.Path.GetFileName(entry.FileName)));
			fileName = candidates.FirstOrDefault(System.IO.File.Exists) ?? "";
			return entry;
		}
	}

	public enum InstanceDefinitionTableEventType { Added, Deleted, Undeleted }
	public enum LayerTableEventType { Added }
	public enum MaterialTableEventType { Added }
	public enum LightTableEventType { Added, Deleted, Undeleted }

	public class InstanceDefinitionTableEventArgs : EventArgs
	{
		internal InstanceDefinitionTableEventArgs(RhinoDoc doc, InstanceDefinitionTableEventType eventType, InstanceDefinition definition)
		{
			Document = doc;
			EventType = eventType;
			NewState = definition;
		}

		public RhinoDoc Document { get; }
		public InstanceDefinitionTableEventType EventType { get; }
		public int InstanceDefinitionIndex => NewState.Index;
		/// <summary>
		/// For Deleted and Undeleted this stub returns the same object as NewState, so it shows the
		/// current state. In RhinoCommon OldState is a separate record of the state before the
		/// change.
		/// </summary>
		public InstanceDefinition OldState => EventType == InstanceDefinitionTableEventType.Added ? null : NewState;
		public InstanceDefinition NewState { get; }
	}

	public class LayerTableEventArgs : EventArgs
	{
		internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType eventType, int index, Layer oldState, Layer newState)
		{
			Document = doc;
			EventType = eventType;
			LayerIndex = index;
			OldState = oldState;
			NewState = newState;
		}

		public RhinoDoc Document { get; }
		public LayerTableEventType EventType { get; }
		public int LayerIndex { get; }
		public Layer OldState { get; }
		public Layer NewState { get; }
	}

	public class MaterialTableEventArgs : EventArgs
	{
		internal MaterialTableEventArgs(RhinoDoc doc, MaterialTableEventType eventType, int index, Material oldSettings)
		{
			Document = doc;
			EventType = eventType;
			Index = index;
			OldSettings = oldSettings;
		}

		public RhinoDoc Document { get; }
		public MaterialTableEventType EventType { get; }
		public int Index { get; }
		public Material OldSettings { get; }
	}

	public class LightTableEventArgs : EventArgs
	{
		internal LightTableEventArgs(RhinoDoc doc, LightTableEventType eventType, int index, Light oldState, Light newState)
		{
			Document = doc;
			EventType = eventType;
			LightIndex = index;
			OldState = oldState;
			NewState = newState;
		}

		public RhinoDoc Document { get; }
		public LightTableEventType EventType { get; }
		public int LightIndex { get; }
		public Light OldState { get; }
		public Light NewState { get; }
	}
}
