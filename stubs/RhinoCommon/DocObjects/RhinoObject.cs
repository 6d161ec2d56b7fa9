// Stand-in for RhinoCommon's document objects (Rhino.DocObjects.ModelComponent, RhinoObject, MeshObject, InstanceObject, LightObject, ClippingPlaneObject): geometry plus attributes, owned by a document.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
	public abstract class ModelComponent
	{
		public abstract Guid Id { get; }

		/// <summary>True for objects that came from a linked (reference) file.</summary>
		public virtual bool IsReference => false;
	}

	public abstract class RhinoObject : ModelComponent, IDisposable
	{
		private static uint _lastSerialNumber;

		private protected RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
		{
			Geometry = geometry;
			Attributes = attributes;
			RuntimeSerialNumber = ++_lastSerialNumber;
		}

		public override Guid Id => Attributes.ObjectId;
		public ObjectAttributes Attributes { get; internal set; }
		public GeometryBase Geometry { get; private set; }
		public RhinoDoc Document { get; internal set; }
		public uint RuntimeSerialNumber { get; private set; }
		public bool IsDeleted { get; internal set; }
		public bool IsInstanceDefinitionGeometry { get; internal set; }
		internal bool FromReference { get; set; }
		public override bool IsReference => FromReference;
		public abstract ObjectType ObjectType { get; }

		/// <summary>The document material that renders this object: its own, else its layer's; null means the default material.</summary>
		public Material GetMaterial(bool frontMaterial)
		{
			if (Document == null)
				return null;
			// The stub takes the layer's material whenever the object's own index is negative, and
			// it ignores frontMaterial. RhinoCommon chooses by the attributes' material source,
			// and can return a separate back-face material when frontMaterial is false.
			int index = Attributes.MaterialIndex;
			if (index < 0 && Attributes.LayerIndex >= 0 && Attributes.LayerIndex < Document.Layers.Count)
				index = Document.Layers[Attributes.LayerIndex].RenderMaterialIndex;
			return index >= 0 && index < Document.Materials.Count ? Document.Materials[index] : null;
		}

		/// <summary>Texture mappings are not modelled: no object has mapping channels.</summary>
		public int[] GetTextureChannels() => Array.Empty<int>();

		/// <summary>
		/// This stub always returns null; RhinoCommon returns the object's texture mapping on that
		/// channel when one is set.
		/// </summary>
		public Rhino.Render.TextureMapping GetTextureMapping(int channel) => null;

		/// <summary>A free-standing copy (same id, own geometry and attributes), as handed out by the change queue.</summary>
		internal RhinoObject Copy() => CopyWith(Geometry.Duplicate(), Attributes.Duplicate());

		internal RhinoObject CopyWith(GeometryBase geometry, ObjectAttributes attributes)
		{
			var copy = (RhinoObject)MemberwiseClone();
			copy.Geometry = geometry;
			copy.Attributes = attributes;
			copy.RuntimeSerialNumber = ++_lastSerialNumber;
			return copy;
		}

		/// <summary>
		/// Does nothing in this stub; in RhinoCommon, disposing releases the underlying unmanaged
		/// object.
		/// </summary>
		public void Dispose() { }

		public override string ToString() => $"{GetType().Name} {Attributes.Name} ({Id})";
	}

	public class MeshObject : RhinoObject
	{
		public MeshObject(Mesh mesh, ObjectAttributes attributes) : base(mesh, attributes) { }

		public Mesh MeshGeometry => (Mesh)Geometry;
		public override ObjectType ObjectType => ObjectType.Mesh;
	}

	public class InstanceObject : RhinoObject
	{
		internal InstanceObject(InstanceDefinition definition, Transform xform, ObjectAttributes attributes)
			: base(new InstanceReferenceGeometry(definition, xform), attributes)
		{
		}

		public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
		public InstanceDefinition InstanceDefinition => ((InstanceReferenceGeometry)Geometry).Definition;
		public override ObjectType ObjectType => ObjectType.InstanceReference;
	}

	public class LightObject : RhinoObject
	{
		internal LightObject(Light light, ObjectAttributes attributes) : base(light, attributes) { }

		public Light LightGeometry => (Light)Geometry;
		public override ObjectType ObjectType => ObjectType.Light;
	}

	public class ClippingPlaneObject : RhinoObject
	{
		internal ClippingPlaneObject(ClippingPlaneSurface surface, ObjectAttributes attributes) : base(surface, attributes) { }

		public ClippingPlaneSurface ClippingPlaneGeometry => (ClippingPlaneSurface)Geometry;
		public override ObjectType ObjectType => ObjectType.ClippingPlane;
	}

	[Flags]
	public enum ObjectType : uint
	{
		Mesh = 0x20,
		Light = 0x100,
		InstanceReference = 0x1000,
		ClippingPlane = 0x20000,
	}

	public class RhinoObjectEventArgs : EventArgs
	{
		internal RhinoObjectEventArgs(RhinoObject obj) => TheObject = obj;

		public Guid ObjectId => TheObject.Id;
		public RhinoObject TheObject { get; }
	}

	public class RhinoModifyObjectAttributesEventArgs : EventArgs
	{
		internal RhinoModifyObjectAttributesEventArgs(RhinoObject obj, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
		{
			RhinoObject = obj;
			OldAttributes = oldAttributes;
			NewAttributes = newAttributes;
		}

		public RhinoObject RhinoObject { get; }
		public ObjectAttributes OldAttributes { get; }
		public ObjectAttributes NewAttributes { get; }
	}
}

namespace Rhino.Geometry
{
	/// <summary>The geometry of an instance object: its definition and placement (RhinoCommon's InstanceReferenceGeometry).</summary>
	internal sealed class InstanceReferenceGeometry : GeometryBase
	{
		internal InstanceReferenceGeometry(Rhino.DocObjects.InstanceDefinition definition, Transform xform)
		{
			Definition = definition;
			Xform = xform;
		}

		internal Rhino.DocObjects.InstanceDefinition Definition { get; }
		internal Transform Xform { get; private set; }

		public override bool Transform(Transform xform)
		{
			Xform = xform * Xform;
			return true;
		}

		public override BoundingBox GetBoundingBox(Transform xform)
		{
			var box = BoundingBox.Empty;
			foreach (var obj in Definition.GetObjects())
				box.Union(obj.Geometry.GetBoundingBox(xform * Xform));
			return box;
		}
	}
}
