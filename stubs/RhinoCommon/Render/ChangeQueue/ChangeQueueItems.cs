// Stand-in for the items a RhinoCommon change queue hands to its Apply* overrides (Rhino.Render.ChangeQueue.Mesh,
// MeshInstance, Material, Light, ClippingPlane, DynamicObjectTransform).
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render.ChangeQueue;

/// <summary>The mesh of one document object (top-level, or geometry of a block definition).</summary>
public class Mesh
{
	private readonly Guid _id;

	internal Mesh(Guid id, Rhino.Geometry.Mesh singleMesh, RhinoObject obj)
	{
		_id = id;
		SingleMesh = singleMesh;
		Object = obj;
	}

	/// <summary>The id of the object the mesh belongs to.</summary>
	public Guid Id() => _id;

	public Rhino.Geometry.Mesh SingleMesh { get; }

	/// <summary>A free-standing copy of the object (null unless the queue provides original objects); the receiver disposes it.</summary>
	public RhinoObject Object { get; }
}

/// <summary>One placement of a mesh in the world.</summary>
public class MeshInstance
{
	internal MeshInstance(uint instanceId, Guid meshId, uint materialId, Transform transform, ObjectAttributes objectAttributes,
		Guid parentId, Guid rootId, AncestryRecord[] ancestry)
	{
		InstanceId = instanceId;
		MeshId = meshId;
		MaterialId = materialId;
		Transform = transform;
		ObjectAttributes = objectAttributes;
		ParentId = parentId;
		RootId = rootId;
		Ancestry = ancestry;
	}

	/// <summary>Unique and stable for the object and its chain of block instances.</summary>
	public uint InstanceId { get; }
	public Guid MeshId { get; }
	/// <summary>The render hash of the material that renders the instance (see ChangeQueue.MaterialFromId).</summary>
	public uint MaterialId { get; internal set; }
	/// <summary>Block geometry to world; identity for a top-level object.</summary>
	public Transform Transform { get; }
	public ObjectAttributes ObjectAttributes { get; }
	/// <summary>The block instance the mesh is placed by (the object itself for a top-level object).</summary>
	public Guid ParentId { get; }
	/// <summary>The top-level object (block instance or the object itself).</summary>
	public Guid RootId { get; }
	/// <summary>The block instances from the top-level one down to the direct parent; empty for a top-level object.</summary>
	public AncestryRecord[] Ancestry { get; }

	public class AncestryRecord
	{
		internal AncestryRecord(Guid referenceId, ObjectAttributes referenceAttributes)
		{
			ReferenceId = referenceId;
			ReferenceAttributes = referenceAttributes;
		}

		public Guid ReferenceId { get; }
		public ObjectAttributes ReferenceAttributes { get; }
	}
}

/// <summary>A new material (render hash) of a mesh instance.</summary>
public class Material
{
	internal Material(uint id, uint meshInstanceId)
	{
		Id = id;
		MeshInstanceId = meshInstanceId;
	}

	public uint Id { get; }
	public uint MeshInstanceId { get; }
}

public class Light
{
	public enum Event
	{
		Added,
		Deleted,
		Modified,
	}

	internal Light(Guid id, Rhino.Geometry.Light data, Event changeType)
	{
		Id = id;
		Data = data;
		ChangeType = changeType;
	}

	/// <summary>The id of the light object.</summary>
	public Guid Id { get; }
	public Rhino.Geometry.Light Data { get; }
	public Event ChangeType { get; }
}

public class ClippingPlane
{
	internal ClippingPlane(ClippingPlaneObject obj)
	{
		Id = obj.Id;
		IsEnabled = obj.ClippingPlaneGeometry.Enabled;
		ViewIds = obj.ClippingPlaneGeometry.ViewportIds();
		Plane = obj.ClippingPlaneGeometry.Plane;
	}

	public Guid Id { get; }
	public bool IsEnabled { get; }
	public IEnumerable<Guid> ViewIds { get; }
	public Plane Plane { get; }
}

/// <summary>A transformation applied to a mesh instance while an object is dragged (the stand-in never drags).</summary>
public class DynamicObjectTransform
{
	public uint MeshInstanceId { get; }
	public Transform Transform { get; }
}
