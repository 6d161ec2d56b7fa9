/*
 * Mirrors a Rhino document into an exported world model by subclassing Rhino's render ChangeQueue:
 * Rhino invokes the Apply* overrides during CreateWorld and Flush, and each override rewrites part
 * of the modifiable world tree, the material cache, the section plane cache or the current camera
 * and sun. Overrides set DiffChanges bits, and OnIdle clears those bits before a Flush and
 * afterwards raises one event per bit that was set. Initialize must run exactly once to build the
 * initial world, and batches opened with OpenDiffAggregationContext flush when their context is
 * disposed. MaterialFromId results are memoized only until the next Flush.
 */
using Eltador.Base;
using Eltador.Cad;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Core;
using Eltador.ExtensionMethods;
using Eltador.Rhino.Plugin.Assets;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Extensions;
using Eltador.Rhino.Plugin.Materials;
using Eltador.Rhino.Plugin.Views;
using Eltador.WorldExport;
using log4net;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Render.ChangeQueue;
using System;
using System.Collections.Generic;
using System.Linq;
using rhinoRending = Rhino.Render;

namespace Eltador.Rhino.Plugin.Rendering
{
	public class ChangeQueueExportSession : rhinoRending.ChangeQueue.ChangeQueue, IExportSession
	{
		public event EventHandler<Camera> CameraDiffUpdate;
		public event EventHandler<Eltador.Cad.ExportedWorld.ExportedWorld> ExportedWorldDiffUpdate;
		public event EventHandler<SunPosition> SunPositionDiffUpdate;
		public event EventHandler<SectionPlane> SectionPlaneDiffUpdate;
		/// <summary>
		/// Builds a new ExportedWorld on every read from the current root instance and material
		/// cache, so each event or ViewContent call gets its own snapshot object.
		/// </summary>
		private Eltador.Cad.ExportedWorld.ExportedWorld CurrentWorld => new Eltador.Cad.ExportedWorld.ExportedWorld { Geometry = _world.RootInstance, Materials = _worldMaterialCache.GetWorldGraphMaterials() };
		private readonly RhinoCameraParser _cameraParser;
		private readonly RhinoSunParser _sunParser;
		private readonly RhinoLightParser _lightParser;
		private readonly RhinoGeometryParser _geometryParser;
		private readonly IFileFinderSessionFactory _fileFinderSessionFactory;
		private readonly ICadDispatcher _dispatcher;
		private readonly ILogger _logger;
		private readonly SectionPlaneCache _sectionPlaneCache;
		private readonly WorldMaterialCache _worldMaterialCache;
		private readonly Guid _id = Guid.NewGuid();
		private readonly IModifiableWorldTree _world = new ModifiableWorldTree();
		/// <summary>
		/// Memoizes base MaterialFromId lookups by CRC; it is cleared after CreateWorld and after
		/// every Flush, so entries last only for one batch of callbacks.
		/// </summary>
		private readonly Dictionary<uint, rhinoRending.RenderMaterial> _materialFromIdCache = new();
		/// <summary>
		/// Holds the definitions that parsed as assets, keyed by mesh id; MarkInstanceForUpdate
		/// looks up instance parents here before falling back to _geometryDefinitions.
		/// </summary>
		private readonly Dictionary<Guid, ExportedModelDefinition> _assetDefinitions = new();
		private readonly Dictionary<Guid, ExportedModelDefinition> _geometryDefinitions = new();
		private Camera _currentCamera;
		private SunPosition _currentSunPosition;
		private bool _isInitialized;
		private System.Threading.Tasks.Task _flushTask;
		private AggregationContext _aggregationContext;
		/// <summary>
		/// Bit set accumulated by the Apply* overrides and read by OnIdle to decide which events to
		/// raise.
		/// </summary>
		private DiffChanges _diffChanges;
		/// <summary>
		/// Progress sink and calculator are non-null only while Initialize runs, so ReportProgress
		/// calls from later flushes do nothing.
		/// </summary>
		private IExportProgress _exportProgress;
		private ProgressCalculator _progressCalculator;
		public RhinoDocument Document { get; }

		public ViewContent ViewContent => new ViewContent { World = CurrentWorld, Camera = _currentCamera, SectionPlane = _sectionPlaneCache.CurrentSectionPlane, SunPosition = _currentSunPosition };

		public ChangeQueueExportSession(
			RhinoDocument document,
			RhinoCameraParser cameraParser,
			RhinoSunParser sunParser,
			RhinoLightParser lightParser,
			RhinoGeometryParser geometryParser,
			SectionPlaneCache sectionPlaneCache,
			WorldMaterialCache worldMaterialCache,
			IFileFinderSessionFactory fileFinderSessionFactory,
			ICadDispatcher dispatcher,
			ILogger logger) :
			base(EltadorRhinoPlugin.PluginGuidIdentifier, document.Document.RuntimeSerialNumber, null, null, true, true)
		{
			_cameraParser = cameraParser;
			_sunParser = sunParser;
			_lightParser = lightParser;
			_geometryParser = geometryParser;
			_fileFinderSessionFactory = fileFinderSessionFactory;
			_dispatcher = dispatcher;
			_logger = logger;
			_sectionPlaneCache = sectionPlaneCache;
			_worldMaterialCache = worldMaterialCache;
			Document = document;
		}

		public void Initialize(IExportProgress exportProgress)
		{
			if (_isInitialized)
			{
				throw new InvalidOperationException("Initialize can only be executed once per session.");
			}
			_logger.LogInformation($"Initializing {nameof(ChangeQueueExportSession)} {_id}");

			_exportProgress = exportProgress;
			const int initOperations = 5;
			_progressCalculator = new ProgressCalculator(initOperations);

			// The active viewport is captured before the world is built and is then used to seed
			// the camera and section plane.
			var rhinoViewport = Document.Document.Views.ActiveView.ActiveViewport;

			// The root must exist before CreateWorld, because the mesh and light callbacks replace
			// definitions and sub-instances of this root.
			_world.Set(_geometryParser.CreateEmptyRoot(Document.Document.ModelUnitSystem));
			ReportProgress();
			// CreateWorld makes the base queue call the Apply* overrides for the whole document,
			// and those overrides fill the world tree and report progress.
			CreateWorld();
			ReportProgress(Localization.Commands.Start_Progress_Complete_Name);
			_materialFromIdCache.Clear();
			// Applied by hand so the camera and section plane are set even if no view change
			// arrives from the queue.
			ApplyViewChange(new global::Rhino.DocObjects.ViewInfo(rhinoViewport));

			// Clearing these turns ReportProgress into a no-op for all incremental updates after
			// initialization.
			_exportProgress = null;
			_progressCalculator = null;
			_isInitialized = true;

			_logger.LogInformation($"Finished initializion {nameof(ChangeQueueExportSession)} {_id}");
		}

		private void ReportProgress(string message = null)
		{
			if (_exportProgress != null && _progressCalculator != null)
			{
				// Calls without a message, such as those from the mesh callbacks, report under the
				// geometry and materials label. Each report advances the calculator by one
				// operation.
				message ??= Localization.Commands.Start_Progress_GeometryMaterials_Name;
				_exportProgress.ReportProgress(new ProgressInfo
				{
					Description = message,
					Progress = _progressCalculator.CalculateProgressAndIncrementOperations()
				});
			}
		}

		protected override void Dispose(bool isDisposing)
		{
			base.Dispose(isDisposing);
			_logger.LogInformation($"Disposed {nameof(ChangeQueueExportSession)} {_id}");
		}

		public void ReplaceMaterial(IRhinoMaterial material, Eltador.Cad.Materials.Material data)
		{
			// The material key is the render material hash, so two materials with the same hash
			// share a single cache entry.
			var materialId = new ExportId(material.GetEltadorRenderMaterialHash());
			_worldMaterialCache.MarkForUpdate(materialId, data);
			// Flushed at once rather than waiting for the next queue Flush. No DiffChanges bit is
			// set here.
			_worldMaterialCache.Flush();
		}

		public IDisposable OpenDiffAggregationContext()
		{
			// Only one aggregation context may be open at a time; it stays open until it is
			// disposed, which runs ApplyBatchChanges.
			if (_aggregationContext != null)
			{
				throw new InvalidOperationException("Previous context wasn't completed.");
			}
			_aggregationContext = new AggregationContext(this);
			return _aggregationContext;
		}

		private void ApplyBatchChanges()
		{
			// The field is cleared before Flush, so a new context can be opened even if Flush
			// throws.
			_aggregationContext = null;
			Flush();
		}

		private void OnIdle()
		{
			// Bits are reset before Flush so that only changes applied during this flush produce
			// events.
			_diffChanges = DiffChanges.None;
			Flush();
			_flushTask = null;
			if (_diffChanges.HasFlag(DiffChanges.Camera))
			{
				CameraDiffUpdate?.Invoke(this, _currentCamera);
			}

			if (_diffChanges.HasFlag(DiffChanges.Sun))
			{
				SunPositionDiffUpdate?.Invoke(this, _currentSunPosition);
			}

			if (_diffChanges.HasFlag(DiffChanges.SectionPlane))
			{
				SectionPlaneDiffUpdate?.Invoke(this, _sectionPlaneCache.CurrentSectionPlane);
			}

			if (_diffChanges.HasFlag(DiffChanges.ExportedWorld))
			{
				ExportedWorldDiffUpdate?.Invoke(this, CurrentWorld);
			}
		}

		/// <summary>
		/// Hides rather than overrides the base Flush, so the memo clear only happens when Flush is
		/// called through this type.
		/// </summary>
		public new void Flush()
		{
			base.Flush();
			_materialFromIdCache.Clear();
		}

		public new rhinoRending.RenderMaterial MaterialFromId(UInt32 crc)
		{
			// Example: two instances with material CRC 7 in one flush make a single base lookup,
			// and the second call reads the dictionary.
			return _materialFromIdCache.TryGetValue(crc, out rhinoRending.RenderMaterial material)
				? material
				: _materialFromIdCache[crc] = base.MaterialFromId(crc);
		}

		protected override bool ProvideOriginalObject() { return true; }

		protected override void ApplyLightChanges(List<global::Rhino.Render.ChangeQueue.Light> lightChanges)
		{
			// Unsupported lights are dropped. If none remain, the world and the bits are left
			// untouched.
			var supportedLights = lightChanges
				.Where(x => _lightParser.IsSupportedLight(x.Data))
				.ToList();
			if (!supportedLights.Any())
			{
				return;
			}

			_diffChanges |= DiffChanges.ExportedWorld;
			// Every supported change, whether added, modified or deleted, removes the old entry by
			// id. Only non-deleted, valid lights are parsed back in, so a modification becomes a
			// remove followed by an add.
			var removedLightIds = supportedLights.Select(x => new ExportId(x.Id));
			var geometries = supportedLights
				.Where(x => x.ChangeType != global::Rhino.Render.ChangeQueue.Light.Event.Deleted && _lightParser.IsValidLight(x.Data))
				.Select(x => x.Data);
			ApplyLightsChangesInWorld(removedLightIds, geometries);
		}

		protected override void ApplyDynamicLightChanges(List<global::Rhino.Geometry.Light> dynamicLightChanges)
		{
			var supportedLights = dynamicLightChanges.Where(x => _lightParser.IsSupportedLight(x)).ToList();
			if (!supportedLights.Any())
			{
				return;
			}

			_diffChanges |= DiffChanges.ExportedWorld;
			var removedLightIds = supportedLights.Select(x => new ExportId(x.Id));
			// Dynamic lights carry no change type, so every supported and valid one is re-added
			// after removal by id.
			var geometries = supportedLights.Where(x => _lightParser.IsValidLight(x));
			ApplyLightsChangesInWorld(removedLightIds, geometries);
		}

		private void ApplyLightsChangesInWorld(IEnumerable<ExportId> removedLightIds, IEnumerable<global::Rhino.Geometry.Light> addedLightGeometries)
		{
			var removedLights = new HashSet<ExportId>(removedLightIds);
			var addedLights = addedLightGeometries.Select(x => _lightParser.ParseLight(Document.Document.ModelUnitSystem, x, x.Id)).ToList();
			// Lights live as sub-instances of a dedicated container definition, which is rebuilt
			// as a record copy and swapped in with Replace.
			var lightInstance = _world.GetDefinition(ExportId.SpecialLightsContainer);
			// Example: container [L1, L2], removed {L2}, added [L2'] gives [L1, L2'].
			var updatedSubinstances = lightInstance.SubInstances
				.Where(x => !removedLights.Contains(x.Id))
				.Concat(addedLights)
				.ToArray();
			var updatedInstances = lightInstance with { SubInstances = updatedSubinstances };
			_world.Replace(lightInstance, updatedInstances);
		}

		protected override void ApplyMaterialChanges(List<rhinoRending.ChangeQueue.Material> changedMaterials)
		{
			_diffChanges |= DiffChanges.ExportedWorld;
			var fileFinderSession = _fileFinderSessionFactory.CreateSession(Document.Document);
			// Both the file finder session and the parsed material cache last only for this batch.
			var renderMaterialCache = new EltadorRenderMaterialCache();

			var updatedInstances = new Dictionary<ExportId, ExportedModelInstance>();
			foreach (var materialLayer in changedMaterials)
			{
				var materialInstanceId = new ExportId(new MeshInstanceId(materialLayer.MeshInstanceId));
				// Material changes for mesh instances that are not in the world are skipped
				// entirely.
				if (_world.TryGetInstance(materialInstanceId, out var instance))
				{
					// The old material registration for the instance is removed before the
					// reparsed material is added under the same mesh instance id.
					_worldMaterialCache.MarkForRemoval(materialLayer.MeshInstanceId);
					var renderMaterialId = materialLayer.Id;
					var material = MaterialFromId(renderMaterialId);
					var parsedMaterial = renderMaterialCache.ParseMaterial(renderMaterialId, material);
					_worldMaterialCache.MarkForAdd(materialLayer.MeshInstanceId, parsedMaterial, fileFinderSession);

					var updatedInstance = instance with { FrontMaterial = parsedMaterial.GetFrontExportId(), BackMaterial = parsedMaterial.GetBackExportId() };
					updatedInstances[instance.Id] = updatedInstance;
				}
			}
			// Flushed before the world update so the material list matches the front and back ids
			// the updated instances refer to.
			_worldMaterialCache.Flush();

			// Only instances are remapped. Definitions and the third component pass through
			// unchanged.
			_world.UpdateAll(
				d => d,
				instance => updatedInstances.TryGetValue(instance.Id, out var updated) ? updated : instance,
				f => f);
		}

		protected override void ApplyMeshChanges(Guid[] deleted, List<rhinoRending.ChangeQueue.Mesh> added)
		{
			ReportProgress();
			// Deleted ids are dropped from both the asset and the geometry dictionaries, because a
			// mesh id could have been stored in either.
			DeleteDefinitions(deleted);
			var updatedDefinitions = AddOrUpdateDefinitions(added);

			// Only definitions already present in the world are swapped. New ones wait in the
			// dictionaries until instances reference them.
			_world.UpdateAll(
				definition => updatedDefinitions.TryGetValue(definition.Id, out var updated) ? updated : definition,
				i => i,
				f => f);
			ReportProgress();
		}

		protected override void ApplyMeshInstanceChanges(List<uint> deleted, List<MeshInstance> addedOrChanged)
		{
			ReportProgress();
			_diffChanges |= DiffChanges.ExportedWorld;
			// Materials of deleted instances are released before the added or changed instances
			// register theirs.
			deleted.ForEach(_worldMaterialCache.MarkForRemoval);
			var fileFinderSession = _fileFinderSessionFactory.CreateSession(Document.Document);
			var renderMaterialCache = new EltadorRenderMaterialCache();

			var parsedInstancesCache = new List<ExportedModelInstance>();
			foreach (var meshInstance in addedOrChanged)
			{
				var renderId = meshInstance.MaterialId;
				var material = MaterialFromId(renderId);
				var parsedMaterial = renderMaterialCache.ParseMaterial(renderId, material);
				var meshInstanceExtraInfo = ExtraMeshInstanceInformation.CreateExtraInformation(parsedMaterial.GetFrontExportId(), parsedMaterial.GetBackExportId());
				MarkInstanceForUpdate(meshInstance, meshInstanceExtraInfo, parsedMaterial, parsedInstancesCache, fileFinderSession);
			}
			_worldMaterialCache.Flush();
			// Changed ids are removed together with deleted ones, so a changed instance replaces
			// its old entry instead of duplicating it. Example: root [A, B], deleted [A], changed
			// [B'] gives [B'].
			var removedIds = deleted.Concat(addedOrChanged.Select(x => x.InstanceId)).Select(x => new ExportId(new MeshInstanceId(x)));
			var removedInstances = new HashSet<ExportId>(removedIds);
			var root = _world.RootInstance.Definition;
			var subInstances = root.SubInstances
				.Where(instance => !removedInstances.Contains(instance.Id))
				.Concat(parsedInstancesCache);
			var updatedInstances = root with { SubInstances = subInstances.ToArray() };
			_world.Replace(root, updatedInstances);
			ReportProgress();
		}

		protected override void ApplyDynamicObjectTransforms(List<DynamicObjectTransform> dynamicObjectTransforms)
		{
			var root = _world.RootInstance.Definition;

			// ToDictionary throws if two transforms carry the same mesh instance id.
			var instTransforms = dynamicObjectTransforms.ToDictionary(x => new ExportId(new MeshInstanceId(x.MeshInstanceId)), x => x.Transform);
			// If the parser reports that any of these transforms touch asset instances, the whole
			// batch is ignored and no bit is set.
			if (_geometryParser.ContainsAssetTransformations(instTransforms, root.SubInstances))
			{
				return;
			}

			_diffChanges |= DiffChanges.ExportedWorld;
			var changedInstances = _geometryParser.ChangeInstancesTransforms(dynamicObjectTransforms, root.SubInstances.ToArray());
			var updatedContainer = root with { SubInstances = changedInstances };
			_world.Replace(root, updatedContainer);
		}

		protected override void ApplySunChanges(global::Rhino.Geometry.Light sun)
		{
			// The sun argument is not read; the position is always reparsed from the document.
			_currentSunPosition = _sunParser.ParseSun(Document.Document);
			_diffChanges |= DiffChanges.Sun;
		}

		protected override void ApplyViewChange(global::Rhino.DocObjects.ViewInfo viewInfo)
		{
			// Every view change flags the camera, while the section plane is flagged only when the
			// cache reports that it changed.
			_diffChanges |= DiffChanges.Camera;
			_currentCamera = _cameraParser.GetCamera(viewInfo.Viewport, Document.Document.ModelUnitSystem);

			if (_sectionPlaneCache.UpdateCurrentViewport(viewInfo))
			{
				_diffChanges |= DiffChanges.SectionPlane;
			}
		}

		protected override void ApplyClippingPlaneChanges(Guid[] deleted, List<ClippingPlane> addedOrModified)
		{
			// The bit is set only when the cache reports a difference, so unchanged clipping data
			// raises no event.
			if (_sectionPlaneCache.DeleteAndUpdateSections(deleted, addedOrModified, Document.Document.ModelUnitSystem))
			{
				_diffChanges |= DiffChanges.SectionPlane;
			}
		}

		protected override void ApplyDynamicClippingPlaneChanges(List<ClippingPlane> changed)
		{
			if (_sectionPlaneCache.UpdateExistingSections(changed, Document.Document.ModelUnitSystem))
			{
				_diffChanges |= DiffChanges.SectionPlane;
			}
		}

		private void MarkForUpdate(ExportId worldInstanceId, uint meshInstanceId, ParsedRhinoMaterial updatedMaterial, IFileFinderSession fileFinderSession)
		{
			// Removal is requested only when the instance already exists in the world.
			// ApplyMeshInstanceChanges calls this before replacing the root, so existing means
			// present from an earlier flush.
			if (_world.TryGetInstance(worldInstanceId, out var _))
			{
				_worldMaterialCache.MarkForRemoval(meshInstanceId);
			}
			_worldMaterialCache.MarkForAdd(meshInstanceId, updatedMaterial, fileFinderSession);
		}

		private void DeleteDefinitions(Guid[] toBeDeleted)
		{
			toBeDeleted.ForEach(x => _ = _assetDefinitions.Remove(x));
			toBeDeleted.ForEach(x => _ = _geometryDefinitions.Remove(x));
		}

		private Dictionary<ExportId, ExportedModelDefinition> AddOrUpdateDefinitions(List<rhinoRending.ChangeQueue.Mesh> added)
		{
			var updatedDefinitions = new Dictionary<ExportId, ExportedModelDefinition>();
			// Reused as the ref output for every TryGetDefinition call in the loop below.
			ExportedModelDefinition existingDefinition = default;
			foreach (var meshChange in added)
			{
				var geometryId = meshChange.Id();
				// Asset parsing is tried first; only meshes that are not assets become plain
				// geometry definitions.
				if (_geometryParser.TryParseAssetDefinition(meshChange, Document.Document.ModelUnitSystem, out var assetDefinition))
				{
					_assetDefinitions[geometryId] = assetDefinition;
				}
				else
				{
					assetDefinition = _geometryParser.ParseGeometryDefinition(geometryId, meshChange.SingleMesh);
					_geometryDefinitions[geometryId] = assetDefinition;
				}
				if (_world.TryGetDefinition(assetDefinition.Id, ref existingDefinition))
				{
					// Add throws ArgumentException if two meshes in one batch resolve to the same
					// definition id.
					updatedDefinitions.Add(existingDefinition.Id, assetDefinition);
				}
			}
			return updatedDefinitions;
		}

		private void MarkInstanceForUpdate(MeshInstance meshInstance, ExtraMeshInstanceInformation meshInstanceExtraInfo, ParsedRhinoMaterial parsedMaterial, List<ExportedModelInstance> parsedInstancesCache, IFileFinderSession fileFinderSession)
		{
			// The parent object may be missing, in which case null attributes are passed to asset
			// parsing.
			var rhinoInstance = Document.Document.Objects.FindId(meshInstance.ParentId);
			// Asset instances are resolved against _assetDefinitions. Otherwise the instance is
			// parsed as plain geometry and carries the material ids in the extra information.
			if (!_geometryParser.TryParseAssetInstance(meshInstance, rhinoInstance?.Attributes, _assetDefinitions, out var worldInstance))
			{
				_geometryParser.ParseGeometryInstance(meshInstance, _geometryDefinitions, meshInstanceExtraInfo, out worldInstance);
			}
			parsedInstancesCache.Add(worldInstance);
			MarkForUpdate(worldInstance.Id, meshInstance.InstanceId, parsedMaterial, fileFinderSession);
		}

		[Flags]
		private enum DiffChanges
		{
			/// <summary>
			/// Each kind of change has its own bit, so several kinds can be combined within one
			/// flush.
			/// </summary>
			None = 0, ExportedWorld = 1 << 0, Camera = 1 << 1, SectionPlane = 1 << 2, Sun = 1 << 3
		}

		private class AggregationContext : Disposable
		{
			private readonly ChangeQueueExportSession _exportSession;

			public AggregationContext(ChangeQueueExportSession exportSession)
			{
				_exportSession = exportSession;
			}

			/// <summary>
			/// Disposing flushes the batch whether or not disposing is true.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				_exportSession.ApplyBatchChanges();
			}
		}
	}
}
