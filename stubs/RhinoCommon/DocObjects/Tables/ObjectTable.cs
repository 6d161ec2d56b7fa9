// Stand-in for RhinoCommon's object table (Rhino.DocObjects.Tables.ObjectTable): the document's objects by id, with add, delete, transform and attribute edits that raise the document events and that undo reverts.
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public class ObjectTable : IEnumerable<RhinoObject>
{
	private readonly RhinoDoc _doc;
	private readonly List<RhinoObject> _objects = new();

	internal ObjectTable(RhinoDoc doc) => _doc = doc;

	/// <summary>Top-level objects, deleted ones included (they keep their place, as in Rhino's undo-able table).</summary>
	internal IReadOnlyList<RhinoObject> AllTopLevel => _objects;

	/// <summary>Any live object with that id, instance definition geometry included; null when there is none.</summary>
	public RhinoObject FindId(Guid id)
	{
		var found = _objects.LastOrDefault(o => o.Id == id && !o.IsDeleted);
		return found ?? _doc.InstanceDefinitions.AllObjects().FirstOrDefault(o => o.Id == id);
	}

	public RhinoObject[] FindByObjectType(ObjectType filter) =>
		this.Where(o => (o.ObjectType & filter) != 0).ToArray();

	/// <summary>Every object (deleted ones and block geometry included) whose runtime serial number is above the given one.</summary>
	public IEnumerable<RhinoObject> AllObjectsSince(uint runtimeSerialNumber) =>
		_objects.Concat(_doc.InstanceDefinitions.AllObjects()).Where(o => o.RuntimeSerialNumber > runtimeSerialNumber).ToList();

	public BoundingBox BoundingBoxVisible
	{
		get
		{
			var box = BoundingBox.Empty;
			foreach (var obj in this.Where(o => o.Attributes.Visible && IsLayerVisible(o.Attributes.LayerIndex)))
				box.Union(obj.Geometry.GetBoundingBox(Rhino.Geometry.Transform.Identity));
			return box;
		}
	}

	private bool IsLayerVisible(int index) => index < 0 || index >= _doc.Layers.Count || _doc.Layers[index].IsVisible;

	public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) =>
		AddInstanceObject(instanceDefinitionIndex, instanceXform, null);

	public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
	{
		var definition = _doc.InstanceDefinitions[instanceDefinitionIndex];
		if (definition == null || definition.IsDeleted)
			return Guid.Empty;
		return Add(new InstanceObject(definition, instanceXform, PrepareAttributes(attributes)));
	}

	internal ObjectAttributes PrepareAttributes(ObjectAttributes attributes)
	{
		var prepared = attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };
		prepared.ObjectId = Guid.NewGuid();
		return prepared;
	}

	internal Guid Add(RhinoObject obj)
	{
		if (obj.Geometry is Light light)
			light.Id = obj.Id;
		obj.Document = _doc;
		_objects.Add(obj);
		_doc.Modified = true;
		_doc.RecordUndo(() => Delete(obj));
		_doc.OnObjectAdded(obj);
		return obj.Id;
	}

	public bool Delete(RhinoObject obj)
	{
		if (obj == null || obj.IsDeleted || !_objects.Contains(obj))
			return false;
		obj.IsDeleted = true;
		_doc.Modified = true;
		_doc.RecordUndo(() => Undelete(obj));
		_doc.OnObjectDeleted(obj);
		return true;
	}

	/// <summary>For undo: brings a deleted object back (UndeleteRhinoObject).</summary>
	internal void Undelete(RhinoObject obj)
	{
		obj.IsDeleted = false;
		_doc.Modified = true;
		_doc.RecordUndo(() => Delete(obj));
		_doc.OnObjectUndeleted(obj);
	}

	/// <summary>
	/// Moves a copy of the object by the transformation. With deleteOriginal the copy replaces the original
	/// under the same id (the original is deleted); otherwise the copy is a new object. Returns the copy's id.
	/// </summary>
	public Guid Transform(RhinoObject obj, Rhino.Geometry.Transform xform, bool deleteOriginal)
	{
		if (obj == null || obj.IsDeleted || !_objects.Contains(obj))
			return Guid.Empty;
		var geometry = obj.Geometry.Duplicate();
		if (!geometry.Transform(xform))
			return Guid.Empty;
		var attributes = deleteOriginal ? obj.Attributes.Duplicate() : PrepareAttributes(obj.Attributes);
		var copy = obj.CopyWith(geometry, attributes);
		if (deleteOriginal)
			Delete(obj);
		copy.IsDeleted = false;
		return Add(copy);
	}

	/// <summary>Gives the object a copy of the attributes (its id stays); as in Rhino the object is found by its id, so a
	/// reference to an object since replaced under that id (Transform with deleteOriginal) reaches the replacement.</summary>
	public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
	{
		obj = obj == null ? null : FindId(obj.Id);
		if (obj == null || obj.IsDeleted || newAttributes == null)
			return false;
		var old = obj.Attributes;
		var attributes = newAttributes.Duplicate();
		attributes.ObjectId = old.ObjectId;
		attributes.IsInstanceDefinitionObject = old.IsInstanceDefinitionObject;
		obj.Attributes = attributes;
		_doc.Modified = true;
		_doc.RecordUndo(() => ModifyAttributes(obj, old, quiet));
		_doc.OnObjectAttributesModified(obj, old, attributes);
		return true;
	}

	public IEnumerator<RhinoObject> GetEnumerator() => _objects.Where(o => !o.IsDeleted).ToList().GetEnumerator();
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
