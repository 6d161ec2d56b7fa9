// Stand-in for RhinoCommon's render change queue (Rhino.Render.ChangeQueue.ChangeQueue): CreateWorld walks the document
// and hands the view, meshes, mesh instances, sun, lights and clipping planes to the derived class's Apply* overrides;
// later document edits are queued, NotifyEndUpdates tells the derived class at the next Idle that some are waiting, and
// Flush delivers them through the same overrides.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.Render.ChangeQueue;

public abstract class ChangeQueue : IDisposable
{
	[Flags]
	public enum BakingFunctions : uint
	{
		None = 0,
		WcsBasedMappings = 8,
		NoRepeatTextures = 32,
		All = 0xFFFFFFFF,
	}

	/// <summary>What the queue last delivered for one top-level object.</summary>
	private sealed class Delivered
	{
		public readonly List<(MeshInstance Instance, RhinoObject Leaf)> Instances = new();
		public readonly HashSet<Guid> MeshIds = new();
		public Rhino.Geometry.Light Light;
		public bool ClippingPlane;

		public bool IsEmpty => Instances.Count == 0 && Light == null && !ClippingPlane;
	}

	private readonly RhinoDoc _doc;
	private readonly bool _notifyChanges;
	private readonly Dictionary<Guid, Delivered> _delivered = new();
	private readonly Dictionary<Guid, int> _meshUsers = new();
	private readonly Dictionary<string, uint> _instanceIds = new();
	private readonly Dictionary<uint, RenderMaterial> _materials = new();
	private readonly HashSet<Guid> _dirtyObjects = new();
	private bool _materialsDirty, _sunDirty, _viewDirty;
	private RenderMaterial _defaultMaterial;
	private bool _disposed;

	/// <summary>Changes of the document are queued from now on when bNotifyChanges is true.</summary>
	protected ChangeQueue(Guid pluginId, uint docRuntimeSerialNumber, ViewInfo viewinfo, DisplayPipelineAttributes attributes,
		bool bRespectDisplayPipelineAttributes, bool bNotifyChanges)
	{
		_doc = RhinoDoc.FromRuntimeSerialNumber(docRuntimeSerialNumber)
			?? throw new ArgumentException($"No document with runtime serial number {docRuntimeSerialNumber}.", nameof(docRuntimeSerialNumber));
		_notifyChanges = bNotifyChanges;
		if (!_notifyChanges)
			return;

		RhinoDoc.AddRhinoObject += OnObjectEvent;
		RhinoDoc.DeleteRhinoObject += OnObjectEvent;
		RhinoDoc.UndeleteRhinoObject += OnObjectEvent;
		RhinoDoc.ModifyObjectAttributes += OnModifyObjectAttributes;
		RhinoDoc.LightTableEvent += OnLightTableEvent;
		RhinoDoc.LayerTableEvent += OnLayerTableEvent;
		RhinoDoc.MaterialTableEvent += OnMaterialTableEvent;
		RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableEvent;
		RenderContent.ContentAdded += OnContentEvent;
		RenderContent.ContentDeleted += OnContentEvent;
		RenderContent.ContentChanged += OnContentEvent;
		Sun.Changed += OnSunChanged;
		RhinoViewport.ProjectionChanged += OnProjectionChanged;
		RhinoApp.Idle += OnIdle;
	}

	/// <summary>Delivers the whole document: view, meshes (before their instances), mesh instances, sun, lights, clipping planes.</summary>
	public void CreateWorld()
	{
		_delivered.Clear();
		_meshUsers.Clear();
		_dirtyObjects.Clear();
		_materialsDirty = _sunDirty = _viewDirty = false;

		var changes = CollectObjectChanges(_doc.Objects.Select(o => o.Id).ToList());

		ApplyViewChange(ActiveViewInfo());
		ApplyMeshChanges(changes.DeletedMeshes.ToArray(), changes.Meshes);
		ApplyMeshInstanceChanges(changes.DeletedInstances, changes.Instances);
		ApplySunChanges(SunLight());
		ApplyLightChanges(changes.Lights);
		ApplyClippingPlaneChanges(changes.DeletedClippingPlanes.ToArray(), changes.ClippingPlanes);
	}

	/// <summary>Delivers the changes queued since CreateWorld or the last Flush, in the order CreateWorld uses (materials after instances).</summary>
	public void Flush()
	{
		var dirty = _dirtyObjects.ToList();
		_dirtyObjects.Clear();
		var changes = CollectObjectChanges(dirty);
		var materialChanges = _materialsDirty ? CollectMaterialChanges(dirty) : new List<Material>();
		_materialsDirty = false;

		if (_viewDirty)
		{
			_viewDirty = false;
			ApplyViewChange(ActiveViewInfo());
		}
		if (changes.Meshes.Count > 0 || changes.DeletedMeshes.Count > 0)
			ApplyMeshChanges(changes.DeletedMeshes.ToArray(), changes.Meshes);
		if (changes.Instances.Count > 0 || changes.DeletedInstances.Count > 0)
			ApplyMeshInstanceChanges(changes.DeletedInstances, changes.Instances);
		if (materialChanges.Count > 0)
			ApplyMaterialChanges(materialChanges);
		if (_sunDirty)
		{
			_sunDirty = false;
			ApplySunChanges(SunLight());
		}
		if (changes.Lights.Count > 0)
			ApplyLightChanges(changes.Lights);
		if (changes.ClippingPlanes.Count > 0 || changes.DeletedClippingPlanes.Count > 0)
			ApplyClippingPlaneChanges(changes.DeletedClippingPlanes.ToArray(), changes.ClippingPlanes);
	}

	/// <summary>The render material whose render hash the queue handed out as a MaterialId; null for an unknown id.</summary>
	public RenderMaterial MaterialFromId(uint crc)
	{
		if (_materials.TryGetValue(crc, out var material))
			return material;
		return _doc.RenderMaterials.SelectMany(m => m.SelfAndDescendants()).OfType<RenderMaterial>().FirstOrDefault(m => m.RenderHash == crc);
	}

	/// <summary>Called at Idle while queued changes wait for a Flush.</summary>
	protected virtual void NotifyEndUpdates() { }
	protected virtual void ApplyViewChange(ViewInfo viewInfo) { }
	protected virtual void ApplyMeshChanges(Guid[] deleted, List<Mesh> added) { }
	protected virtual void ApplyMeshInstanceChanges(List<uint> deleted, List<MeshInstance> addedOrChanged) { }
	protected virtual void ApplyMaterialChanges(List<Material> mats) { }
	protected virtual void ApplySunChanges(Rhino.Geometry.Light sun) { }
	protected virtual void ApplyLightChanges(List<Light> lightChanges) { }
	protected virtual void ApplyClippingPlaneChanges(Guid[] deleted, List<ClippingPlane> addedOrModified) { }
	/// <summary>True makes every Mesh carry a copy of its object.</summary>
	protected virtual bool ProvideOriginalObject() => false;
	protected virtual BakingFunctions BakeFor() => BakingFunctions.None;

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool isDisposing)
	{
		if (_disposed || !_notifyChanges)
			return;
		_disposed = true;
		RhinoDoc.AddRhinoObject -= OnObjectEvent;
		RhinoDoc.DeleteRhinoObject -= OnObjectEvent;
		RhinoDoc.UndeleteRhinoObject -= OnObjectEvent;
		RhinoDoc.ModifyObjectAttributes -= OnModifyObjectAttributes;
		RhinoDoc.LightTableEvent -= OnLightTableEvent;
		RhinoDoc.LayerTableEvent -= OnLayerTableEvent;
		RhinoDoc.MaterialTableEvent -= OnMaterialTableEvent;
		RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableEvent;
		RenderContent.ContentAdded -= OnContentEvent;
		RenderContent.ContentDeleted -= OnContentEvent;
		RenderContent.ContentChanged -= OnContentEvent;
		Sun.Changed -= OnSunChanged;
		RhinoViewport.ProjectionChanged -= OnProjectionChanged;
		RhinoApp.Idle -= OnIdle;
	}

	private sealed class ObjectChanges
	{
		public readonly List<Guid> DeletedMeshes = new();
		public readonly List<Mesh> Meshes = new();
		public readonly List<uint> DeletedInstances = new();
		public readonly List<MeshInstance> Instances = new();
		public readonly List<Light> Lights = new();
		public readonly List<Guid> DeletedClippingPlanes = new();
		public readonly List<ClippingPlane> ClippingPlanes = new();
	}

	/// <summary>
	/// Compares what the given top-level objects are now with what was delivered for them: an object that is gone or
	/// hidden is deleted, a present one is (re)sent whole. Block geometry meshes are sent once, while some instance uses
	/// them, and deleted when the last instance goes.
	/// </summary>
	private ObjectChanges CollectObjectChanges(IEnumerable<Guid> ids)
	{
		var changes = new ObjectChanges();
		var sentMeshes = new HashSet<Guid>();
		foreach (var id in ids)
		{
			_delivered.TryGetValue(id, out var old);
			var now = new Delivered();
			switch (CurrentTopLevelObject(id))
			{
				case LightObject light:
					now.Light = light.LightGeometry;
					changes.Lights.Add(new Light(id, now.Light, old?.Light != null ? Light.Event.Modified : Light.Event.Added));
					break;
				case ClippingPlaneObject clippingPlane:
					now.ClippingPlane = true;
					changes.ClippingPlanes.Add(new ClippingPlane(clippingPlane));
					break;
				case { } obj:
					foreach (var (instance, leaf) in Expand(obj))
					{
						now.Instances.Add((instance, leaf));
						now.MeshIds.Add(leaf.Id);
						bool isNewMesh = leaf == obj || !_meshUsers.ContainsKey(leaf.Id);
						if (isNewMesh && sentMeshes.Add(leaf.Id))
							changes.Meshes.Add(new Mesh(leaf.Id, (Rhino.Geometry.Mesh)leaf.Geometry, ProvideOriginalObject() ? leaf.Copy() : null));
					}
					break;
			}

			if (old != null)
			{
				if (old.Light != null && now.Light == null)
					changes.Lights.Add(new Light(id, old.Light, Light.Event.Deleted));
				if (old.ClippingPlane && !now.ClippingPlane)
					changes.DeletedClippingPlanes.Add(id);
				var kept = new HashSet<uint>(now.Instances.Select(i => i.Instance.InstanceId));
				changes.DeletedInstances.AddRange(old.Instances.Select(i => i.Instance.InstanceId).Where(i => !kept.Contains(i)));
				foreach (var meshId in old.MeshIds)
					_meshUsers[meshId]--;
			}
			changes.Instances.AddRange(now.Instances.Select(i => i.Instance));
			foreach (var meshId in now.MeshIds)
				_meshUsers[meshId] = _meshUsers.TryGetValue(meshId, out var users) ? users + 1 : 1;

			if (now.IsEmpty)
				_delivered.Remove(id);
			else
				_delivered[id] = now;
		}

		foreach (var meshId in _meshUsers.Where(u => u.Value <= 0).Select(u => u.Key).ToList())
		{
			_meshUsers.Remove(meshId);
			changes.DeletedMeshes.Add(meshId);
		}
		return changes;
	}

	/// <summary>A new material for every delivered instance (not re-sent in this flush) whose material's render hash changed.</summary>
	private List<Material> CollectMaterialChanges(IEnumerable<Guid> resent)
	{
		var skip = new HashSet<Guid>(resent);
		var changes = new List<Material>();
		foreach (var delivered in _delivered.Where(d => !skip.Contains(d.Key)).Select(d => d.Value))
		{
			foreach (var (instance, leaf) in delivered.Instances)
			{
				var materialId = MaterialIdOf(leaf);
				if (materialId == instance.MaterialId)
					continue;
				instance.MaterialId = materialId;
				changes.Add(new Material(materialId, instance.InstanceId));
			}
		}
		return changes;
	}

	/// <summary>The object as a top-level object of the document: null when it is gone, hidden, on a hidden layer or block geometry.</summary>
	private RhinoObject CurrentTopLevelObject(Guid id)
	{
		var obj = _doc.Objects.FindId(id);
		if (obj == null || obj.IsDeleted || obj.IsInstanceDefinitionGeometry || !IsVisible(obj))
			return null;
		return obj;
	}

	private bool IsVisible(RhinoObject obj)
	{
		int layer = obj.Attributes.LayerIndex;
		return obj.Attributes.Visible && (layer < 0 || layer >= _doc.Layers.Count || _doc.Layers[layer].IsVisible);
	}

	/// <summary>The mesh instances of a top-level object: itself when it has a mesh, or the meshes of its block, nested blocks included.</summary>
	private IEnumerable<(MeshInstance Instance, RhinoObject Leaf)> Expand(RhinoObject obj)
	{
		if (obj is InstanceObject instanceObject)
			return ExpandBlock(instanceObject, Transform.Identity, new List<InstanceObject>());
		if (obj.Geometry is Rhino.Geometry.Mesh)
			return new[] { (NewInstance(obj, Transform.Identity, new List<InstanceObject>()), obj) };
		return Enumerable.Empty<(MeshInstance, RhinoObject)>();
	}

	private IEnumerable<(MeshInstance Instance, RhinoObject Leaf)> ExpandBlock(InstanceObject instanceObject, Transform parentXform, List<InstanceObject> ancestors)
	{
		if (ancestors.Any(a => a.InstanceDefinition == instanceObject.InstanceDefinition))
			yield break;
		var xform = parentXform * instanceObject.InstanceXform;
		var chain = new List<InstanceObject>(ancestors) { instanceObject };
		foreach (var obj in instanceObject.InstanceDefinition.GetObjects().Where(o => o.Attributes.Visible))
		{
			if (obj is InstanceObject nested)
			{
				foreach (var item in ExpandBlock(nested, xform, chain))
					yield return item;
			}
			else if (obj.Geometry is Rhino.Geometry.Mesh)
			{
				yield return (NewInstance(obj, xform, chain), obj);
			}
		}
	}

	private MeshInstance NewInstance(RhinoObject leaf, Transform xform, List<InstanceObject> chain)
	{
		var path = string.Join("/", chain.Select(c => c.Id).Append(leaf.Id));
		if (!_instanceIds.TryGetValue(path, out var instanceId))
			_instanceIds[path] = instanceId = (uint)_instanceIds.Count + 1;
		var parentId = chain.Count > 0 ? chain[chain.Count - 1].Id : leaf.Id;
		var rootId = chain.Count > 0 ? chain[0].Id : leaf.Id;
		var ancestry = chain.Select(c => new MeshInstance.AncestryRecord(c.Id, c.Attributes)).ToArray();
		return new MeshInstance(instanceId, leaf.Id, MaterialIdOf(leaf), xform, leaf.Attributes, parentId, rootId, ancestry);
	}

	/// <summary>The render hash of the object's render material (its own, else its layer's, else the default one), remembered for MaterialFromId.</summary>
	private uint MaterialIdOf(RhinoObject obj)
	{
		var material = obj.GetMaterial(true)?.RenderMaterial ?? DefaultMaterial;
		var hash = material.RenderHash;
		_materials[hash] = material;
		return hash;
	}

	/// <summary>What renders objects without a material: a white physically based material.</summary>
	private RenderMaterial DefaultMaterial
	{
		get
		{
			if (_defaultMaterial == null)
			{
				_defaultMaterial = (RenderMaterial)RenderContentType.NewContentFromTypeId(ContentUuids.PhysicallyBasedMaterialType);
				_defaultMaterial.Name = "Default";
				_defaultMaterial.Fields.Set("pbr-base-color", new Color4f(System.Drawing.Color.White));
			}
			return _defaultMaterial;
		}
	}

	private ViewInfo ActiveViewInfo() => new(_doc.Views.ActiveView.ActiveViewport);

	/// <summary>A directional light shining from the sun's manual azimuth and altitude; null when the document has no sun.</summary>
	private Rhino.Geometry.Light SunLight()
	{
		var sun = _doc.Lights.Sun;
		if (sun == null)
			return null;
		double north = sun.North * Math.PI / 180, azimuth = sun.Azimuth * Math.PI / 180, altitude = sun.Altitude * Math.PI / 180;
		var toNorth = new Vector3d(Math.Cos(north), Math.Sin(north), 0);
		var toEast = new Vector3d(Math.Sin(north), -Math.Cos(north), 0);
		var toSun = new Vector3d(
			Math.Cos(altitude) * (Math.Cos(azimuth) * toNorth.X + Math.Sin(azimuth) * toEast.X),
			Math.Cos(altitude) * (Math.Cos(azimuth) * toNorth.Y + Math.Sin(azimuth) * toEast.Y),
			Math.Sin(altitude));
		return new Rhino.Geometry.Light
		{
			Name = "Sun",
			IsEnabled = sun.Enabled,
			LightStyle = LightStyle.WorldDirectional,
			Direction = -toSun,
		};
	}

	private void OnIdle(object sender, EventArgs e)
	{
		if (_dirtyObjects.Count > 0 || _materialsDirty || _sunDirty || _viewDirty)
			NotifyEndUpdates();
	}

	private void OnObjectEvent(object sender, RhinoObjectEventArgs e) => MarkDirty(e.TheObject);

	private void OnModifyObjectAttributes(object sender, RhinoModifyObjectAttributesEventArgs e) => MarkDirty(e.RhinoObject);

	/// <summary>An edit of block geometry touches every instance of the block.</summary>
	private void MarkDirty(RhinoObject obj)
	{
		if (obj.Document != _doc)
			return;
		if (obj.IsInstanceDefinitionGeometry)
			MarkAllObjectsDirty();
		else
			_dirtyObjects.Add(obj.Id);
	}

	private void MarkAllObjectsDirty()
	{
		_dirtyObjects.UnionWith(_delivered.Keys);
		_dirtyObjects.UnionWith(_doc.Objects.Select(o => o.Id));
	}

	private void OnLightTableEvent(object sender, LightTableEventArgs e)
	{
		if (e.Document != _doc)
			return;
		if (e.OldState != null)
			_dirtyObjects.Add(e.OldState.Id);
		if (e.NewState != null)
			_dirtyObjects.Add(e.NewState.Id);
	}

	/// <summary>Layers decide visibility and materials of the objects on them.</summary>
	private void OnLayerTableEvent(object sender, LayerTableEventArgs e)
	{
		if (e.Document != _doc)
			return;
		MarkAllObjectsDirty();
	}

	private void OnMaterialTableEvent(object sender, MaterialTableEventArgs e)
	{
		if (e.Document == _doc)
			_materialsDirty = true;
	}

	private void OnInstanceDefinitionTableEvent(object sender, InstanceDefinitionTableEventArgs e)
	{
		if (e.Document == _doc)
			MarkAllObjectsDirty();
	}

	private void OnContentEvent(object sender, RenderContentEventArgs e)
	{
		if (e.Document == _doc)
			_materialsDirty = true;
	}

	private void OnSunChanged(object sender, RenderPropertyChangedEvent e)
	{
		if (e.Document == _doc)
			_sunDirty = true;
	}

	private void OnProjectionChanged(RhinoViewport viewport)
	{
		if (viewport.ParentView?.Document == _doc)
			_viewDirty = true;
	}
}
