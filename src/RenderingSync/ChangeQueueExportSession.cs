/*
 * Mirrors a document into an in-memory world tree of definitions, instances and materials. It does
 * this by overriding the change queue's Apply callbacks, which the base queue invokes during
 * Flush. Each callback updates the world, the material cache, the section plane cache or the
 * camera and sun fields, and records the kind of change in a flag set. OnIdle resets those flags,
 * flushes, and then raises one event per flagged kind. An open aggregation context defers that
 * idle flush until the context is disposed, which then flushes once. Initialize must run exactly
 * once before use; it builds the world and picks the starting view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Abstractions;
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Interoperability;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Assets;
using Eltador.Rhino.Plugin.DependencyInjection;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.FileSystem;
using Eltador.Rhino.Plugin.Materials;
using Eltador.Rhino.Plugin.Views;
using Eltador.Threading;
using Eltador.WorldExport;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using Light = Rhino.Render.ChangeQueue.Light;
using Mesh = Rhino.Render.ChangeQueue.Mesh;
using Material = Eltador.Cad.Materials.Material;
using Localization_Commands = Eltador.Localization.Commands;

namespace Eltador.Rhino.Plugin.RenderingSync
{
    public class ChangeQueueExportSession : ChangeQueue, IExportSession
    {
        /// <summary>
        /// Bit flags, so several kinds of change from one flush combine in _diffChanges and each
        /// can raise its own event; a camera move plus a sun edit gives Camera | Sun, value 2 | 8 =
        /// 10.
        /// </summary>
        [Flags]
        private enum DiffChanges
        {
            None = 0,
            ExportedWorld = 1 << 0,
            Camera = 1 << 1,
            SectionPlane = 1 << 2,
            Sun = 1 << 3,
            View = 1 << 4
        }

        public RhinoDocument Document { get; }

        /// <summary>
        /// Builds a new snapshot on every read, pairing the current world with the camera, the
        /// cached section planes and the sun position as of the last processed change.
        /// </summary>
        public ViewContent ViewContent =>
            new ViewContent
            {
                World = CurrentWorld,
                Camera = _currentCamera,
                GlobalSectionPlanes = _sectionPlaneCache.CurrentSectionPlanes,
                SunPosition = _currentSunPosition
            };

        public ViewportContext ViewportContext { get; private set; }

        public FlatWorldContext WorldContext { get; } = new FlatWorldContext();

        /// <summary>
        /// Each read wraps the live root instance and the material cache's current materials in a
        /// new handle; nothing is kept between reads.
        /// </summary>
        private IFlatWorldHandle CurrentWorld => new FlatWorldHandle(
            new Eltador.Cad.ExportedWorld.ExportedWorld
            {
                Geometry = _world.RootInstance,
                Materials = _worldMaterialCache.GetWorldGraphMaterials()
            }, WorldContext);

        private readonly Guid _id = Guid.NewGuid();

        private readonly RhinoCameraParser _cameraParser;
        private readonly RhinoSunParser _sunParser;
        private readonly RhinoLightParser _lightParser;
        private readonly RhinoGeometryParser _geometryParser;
        private readonly IFileFinderSessionFactory _fileFinderSessionFactory;

        private readonly ICadDispatcher _dispatcher;
        private readonly ILogger _logger;

        private readonly IRhinoViews _rhinoViews;

        private readonly IModifiableWorldTree _world = new ModifiableWorldTree();
        /// <summary>
        /// Asset definitions parsed from meshes, keyed by mesh id; ParseMeshInstance resolves
        /// instances against this and the geometry dictionary, so both hold the definitions for
        /// meshes applied so far.
        /// </summary>
        private readonly Dictionary<Guid, ExportedModelDefinition> _assetDefinitions = new Dictionary<Guid, ExportedModelDefinition>();
        private readonly Dictionary<Guid, ExportedModelDefinition> _geometryDefinitions = new Dictionary<Guid, ExportedModelDefinition>();
        private readonly WorldMaterialCache _worldMaterialCache;

        /// <summary>
        /// Kinds of change seen during the current flush; the Apply callbacks OR bits in, and
        /// OnIdle resets it before flushing and reads it afterwards.
        /// </summary>
        private DiffChanges _diffChanges;

        /// <summary>
        /// Per-flush memo of base MaterialFromId results by material id; cleared by Flush and by
        /// Initialize.
        /// </summary>
        private readonly Dictionary<uint, RenderMaterial> _materialFromIdCache = new Dictionary<uint, RenderMaterial>();
        private readonly SectionPlaneCache _sectionPlaneCache;

        private Camera _currentCamera;
        private SunPosition _currentSunPosition;

        /// <summary>
        /// Name of the named view driving ViewportContext; null before any view is processed and
        /// empty when the active view is not a named view.
        /// </summary>
        private string _currentViewName;
        private bool _isInitialized = false;
        private Task _flushTask;
        private AggregationContext _aggregationContext;
        private ISynchronizedExportProgress _exportProgress;
        private ProgressCalculator _progressCalculator;

        public event EventHandler<Camera> CameraDiffUpdate;

        public event EventHandler<IFlatWorldHandle> ExportedWorldDiffUpdate;

        public event EventHandler<SunPosition> SunPositionDiffUpdate;

        public event EventHandler<GlobalSectionPlanes> GlobalSectionPlaneDiffUpdate;

        public event EventHandler ViewDiffUpdate;

        public ChangeQueueExportSession(
            RhinoDocument document,
            RhinoCameraParser cameraParser,
            RhinoSunParser sunParser,
            RhinoLightParser lightParser,
            RhinoGeometryParser geometryParser,
            ISectionPlaneCacheFactory sectionPlaneCacheFactory,
            WorldMaterialCache worldMaterialCache,
            IFileFinderSessionFactory fileFinderSessionFactory,
            ICadDispatcher dispatcher,
            ILogger logger,
            IRhinoViews rhinoViews) : base(
            EltadorRhinoPlugin.PluginGuidIdentifier,
            document.Document.RuntimeSerialNumber,
            null,
            null,
            true,
            true)
        {
            _cameraParser = cameraParser;
            _sunParser = sunParser;
            _lightParser = lightParser;
            _geometryParser = geometryParser;
            _fileFinderSessionFactory = fileFinderSessionFactory;
            _dispatcher = dispatcher;
            _logger = logger;
            _worldMaterialCache = worldMaterialCache;
            _rhinoViews = rhinoViews;

            Document = document;
            _sectionPlaneCache = sectionPlaneCacheFactory.Create(Document.Document);
        }

        /// <summary>
        /// Can run only once per session; a second call throws. Fills the world and reports
        /// progress, then sets up the camera, view context and section planes from the given view
        /// or, when it is null, from the document's active viewport.
        /// </summary>
        public void Initialize(ISynchronizedExportProgress exportProgress, RhinoView rhinoView)
        {
            if (_isInitialized)
            {
                throw new InvalidOperationException("Initialize can only be executed once per session.");
            }

            _logger.LogInformation($"Initializing {nameof(ChangeQueueExportSession)} {_id}");

            _exportProgress = exportProgress;
            // Five steps seed the progress calculator, and each ReportProgress call advances it by
            // one.
            var progressInitialSteps = 5;
            _progressCalculator = new ProgressCalculator(progressInitialSteps);

            var rhinoViewport = Document.Document.Views.ActiveView.ActiveViewport;

            // The world starts as an empty root in the document's unit system, and later callbacks
            // extend it.
            _world.Set(_geometryParser.CreateEmptyRoot(Document.Document.ModelUnitSystem));

            ReportProgress();

            CreateWorld();

            ReportProgress(Localization_Commands.Start_Progress_Complete_Name);

            // Drops material lookups made while building the world, so later flushes start fresh.
            _materialFromIdCache.Clear();

            if (rhinoView != null)
            {
                ProcessViewChange(rhinoView.GetViewInfo());
            }
            else
            {
                // With no explicit view, the session starts unbound from any named view, with a
                // document-based context and cleared section plane view state, before the active
                // viewport is processed.
                _currentViewName = null;
                _sectionPlaneCache.ClearCurrentView();
                ViewportContext = ViewportContext.CreateFromDocument(Document);
                ProcessViewChange(new ViewInfo(rhinoViewport));
            }

            // Clearing these makes every later ReportProgress call from the Apply callbacks do
            // nothing, so progress is reported only during initialization.
            _exportProgress = null;
            _progressCalculator = null;

            _isInitialized = true;
            _logger.LogInformation($"Finished initializion {nameof(ChangeQueueExportSession)} {_id}");
        }

        /// <summary>
        /// Reports only while both the progress sink and the calculator are set; a null message
        /// falls back to the geometry and materials text.
        /// </summary>
        private void ReportProgress(string message = null)
        {
            if (_exportProgress != null && _progressCalculator != null)
            {
                message ??= Localization_Commands.Start_Progress_GeometryMaterials_Name;
                _exportProgress.ReportProgress(new ProgressInfo(_progressCalculator.CalculateProgressAndIncrementOperations(), message));
            }
        }

        protected override void Dispose(Boolean isDisposing)
        {
            base.Dispose(isDisposing);
            _logger.LogInformation($"Disposed {nameof(ChangeQueueExportSession)} {_id}");
        }

        /// <summary>
        /// Replaces one material's data in the material cache right away, outside the change queue;
        /// no diff flag is set, so no event follows.
        /// </summary>
        public void ReplaceMaterial(IRhinoMaterial material, Material data)
        {
            var materialId = new ExportId(material.GetEltadorRenderMaterialHash());
            _worldMaterialCache.MarkForUpdate(materialId, data);
            _worldMaterialCache.Flush();
        }

        /// <summary>
        /// Only one context may be open at a time; opening a second before the first is disposed
        /// throws. Disposing the returned object flushes once.
        /// </summary>
        public IDisposable OpenDiffAggregationContext()
        {
            if (_aggregationContext != null)
            {
                throw new InvalidOperationException("Previous context wasn't completed.");
            }

            _aggregationContext = new AggregationContext(this);
            return _aggregationContext;
        }

        /// <summary>
        /// Clearing the context first lets OnIdle flush again and lets a new context be opened; the
        /// flush runs the Apply callbacks for every change queued in the meantime.
        /// </summary>
        private void ApplyBatchChanges()
        {
            _aggregationContext = null;
            Flush();
        }

        /// <summary>
        /// The base queue reports queued changes here; OnIdle flushes them on the dispatcher, and
        /// only one such call is pending at a time.
        /// </summary>
        protected override void NotifyEndUpdates()
        {
            if (_flushTask == null || _flushTask.IsCompleted)
            {
                _flushTask = _dispatcher.InvokeAsync(OnIdle, DispatchSource.Logic);
            }
        }

        /// <summary>
        /// While a batch is open the flush is skipped, and the changes stay queued until the
        /// context is disposed.
        /// </summary>
        private void OnIdle()
        {
            if (_aggregationContext != null)
            {
                _flushTask = null;
                return;
            }

            // Flags are reset before the flush so that only kinds touched by this flush raise
            // events; they are read after Flush returns because the Apply callbacks set them
            // during it.
            _diffChanges = DiffChanges.None;
            Flush();

            _flushTask = null;

            // Events fire in a fixed order: camera, sun, section planes, world, then view.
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
                GlobalSectionPlaneDiffUpdate?.Invoke(this, _sectionPlaneCache.CurrentSectionPlanes);
            }

            if (_diffChanges.HasFlag(DiffChanges.ExportedWorld))
            {
                ExportedWorldDiffUpdate?.Invoke(this, CurrentWorld);
            }

            if (_diffChanges.HasFlag(DiffChanges.View))
            {
                ViewDiffUpdate?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Hides the base Flush so the per-flush material memo is cleared after every flush.
        /// </summary>
        public new void Flush()
        {
            base.Flush();
            _materialFromIdCache.Clear();
        }

        /// <summary>
        /// Returns the cached material when the id is present; otherwise it asks the base queue
        /// once and stores the result, so repeated ids within one flush cost a single lookup.
        /// </summary>
        public new RenderMaterial MaterialFromId(uint crc)
        {
            if (_materialFromIdCache.TryGetValue(crc, out var renderMaterial))
            {
                return renderMaterial;
            }
            return _materialFromIdCache[crc] = base.MaterialFromId(crc);
        }

        /// <summary>
        /// Unsupported lights are ignored; if none remain, nothing is flagged.
        /// </summary>
        protected override void ApplyLightChanges(List<Light> lightChanges)
        {
            var supportedLightChanges = lightChanges.Where(x => _lightParser.IsSupportedLight(x.Data)).ToList();
            if (!supportedLightChanges.Any())
            {
                return;
            }

            _diffChanges |= DiffChanges.ExportedWorld;

            // Every supported change, modifications included, removes the old light by id; valid
            // lights that are not deleted are then parsed and appended, so a modified light is
            // replaced rather than duplicated.
            var removedLightIds = supportedLightChanges.Select(x => new ExportId(x.Id));
            var newLightGeometries = supportedLightChanges
                .Where(x => x.ChangeType != Light.Event.Deleted && _lightParser.IsValidLight(x.Data))
                .Select(x => x.Data);

            ApplyLightsChangesInWorld(removedLightIds, newLightGeometries);
        }

        /// <summary>
        /// Requests all baking functions except WCS-based mappings and no-repeat textures.
        /// </summary>
        protected override BakingFunctions BakeFor()
        {
            return BakingFunctions.All & ~(BakingFunctions.WcsBasedMappings | BakingFunctions.NoRepeatTextures);
        }

        /// <summary>
        /// Returning true asks the base queue to supply the original document objects with its
        /// changes.
        /// </summary>
        protected override bool ProvideOriginalObject()
        {
            return true;
        }

        /// <summary>
        /// Rebuilds the special lights container: it drops sub-instances whose id is in the removed
        /// set, appends the newly parsed lights, and replaces the old container definition with the
        /// copy. Example: the container holds A and B and B is modified, so the removed set is {B},
        /// the added list is [B'] and the result is [A, B'].
        /// </summary>
        private void ApplyLightsChangesInWorld(IEnumerable<ExportId> removedLightIds,
            IEnumerable<global::Rhino.Geometry.Light> addedLightGeometries)
        {
            var removedLights = new HashSet<ExportId>(removedLightIds);
            var addedLights = addedLightGeometries.Select(x => _lightParser.ParseLight(Document.Document, x)).ToList();

            var lightsContainerId = ExportId.SpecialLightsContainer;
            var lightsContainer = _world.GetDefinition(lightsContainerId);

            var newSubInstances = lightsContainer.SubInstances
                .Where(x => !removedLights.Contains(x.Id))
                .Concat(addedLights)
                .ToArray();

            var newLightsContainer = lightsContainer with {SubInstances = newSubInstances};
            _world.Replace(lightsContainer, newLightsContainer);
        }

        /// <summary>
        /// For each changed material whose mesh instance is already in the world, swaps that
        /// instance's entry in the material cache and points its front and back materials at the
        /// newly parsed material; instances not in the world are skipped.
        /// </summary>
        protected override void ApplyMaterialChanges(List<global::Rhino.Render.ChangeQueue.Material> changedMaterials)
        {
            _diffChanges |= DiffChanges.ExportedWorld;

            var fileFinderSession = _fileFinderSessionFactory.CreateSession(Document.Document);
            // A fresh parser cache per call, so materials sharing a render hash are parsed once
            // within this call.
            var eltadorRenderMaterialCache = new EltadorRenderMaterialCache();

            var updatedInstances = new Dictionary<ExportId, ExportedModelInstance>();
            foreach (var material in changedMaterials)
            {
                // The id is the pair of the geometry instance tag and the mesh instance id, the
                // same two-element shape that ApplyMeshInstanceChanges matches when filtering root
                // sub-instances.
                var instanceId = new ExportId((RhinoGeometryParser.GeometryInstance, new MeshInstanceId(material.MeshInstanceId)));
                if (!_world.TryGetInstance(instanceId, out var instance))
                {
                    continue;
                }
                
                _worldMaterialCache.MarkForRemoval(material.MeshInstanceId);

                var renderMaterial = MaterialFromId(material.Id);
                var parsedRenderMaterial = eltadorRenderMaterialCache.ParseMaterial(renderMaterial.RenderHash, renderMaterial);
                _worldMaterialCache.MarkForAdd(
                    material.MeshInstanceId,
                    parsedRenderMaterial, fileFinderSession,
                    Document.Document.ModelUnitSystem
                );

                var updatedInstance = instance with
                {
                    FrontMaterial = parsedRenderMaterial.GetFrontExportId(),
                    BackMaterial = parsedRenderMaterial.GetBackExportId()
                };
                updatedInstances[instance.Id] = updatedInstance;
            }
            // One material cache flush after the loop applies all removals and additions together.
            _worldMaterialCache.Flush();

            // Only the instances collected above are swapped; the other two mappings return their
            // input unchanged.
            _world.UpdateAll(
                d => d,
                instance => updatedInstances.TryGetValue(instance.Id, out var updated) ? updated : instance,
                f => f
            );
        }

        /// <summary>
        /// Updates the stored mesh definitions; those already in the world are replaced in place,
        /// while new ones are only stored for instances to use later.
        /// </summary>
        protected override void ApplyMeshChanges(Guid[] deleted, List<Mesh> added)
        {
            ReportProgress();

            // Deleting before adding means an id present in both lists ends up with its new
            // definitions.
            DeleteDefinitions(deleted);
            var updatedDefinitions = AddOrUpdateDefinitions(added);

            _world.UpdateAll(
                definition => updatedDefinitions.TryGetValue(definition.Id, out var updated) ? updated : definition,
                i => i,
                f => f);

            ReportProgress();
        }

        /// <summary>
        /// Rebuilds the root's mesh instances: deleted and changed instances are removed, and each
        /// added or changed one is parsed with its material, registered in the material cache and
        /// appended.
        /// </summary>
        protected override void ApplyMeshInstanceChanges(List<uint> deleted, List<MeshInstance> addedOrChanged)
        {
            ReportProgress();

            _diffChanges |= DiffChanges.ExportedWorld;

            // Materials of deleted instances are removed from the cache before the new ones are
            // added.
            deleted.ForEach(_worldMaterialCache.MarkForRemoval);

            var fileFinderSession = _fileFinderSessionFactory.CreateSession(Document.Document);
            var eltadorRenderMaterialCache = new EltadorRenderMaterialCache();

            var newInstances = new List<ExportedModelInstance>();

            foreach (var instance in addedOrChanged)
            {
                var materialId = instance.MaterialId;
                var material = MaterialFromId(materialId);

                var parsedMaterial = eltadorRenderMaterialCache.ParseMaterial(material.RenderHash, material);
                var extraInformation = ExtraMeshInstanceInformation.CreateExtraInformation(parsedMaterial.GetFrontExportId(), parsedMaterial.GetBackExportId());

                var newInstance = ParseMeshInstance(instance, extraInformation);
                newInstances.Add(newInstance);

                // Runs before the root is rebuilt, so the existence check inside sees the instance
                // as it was before this change.
                MarkForUpdate(newInstance.Id, instance.InstanceId, parsedMaterial, fileFinderSession, Document.Document.ModelUnitSystem);
            }
            _worldMaterialCache.Flush();

            // Changed instances are in the removal set too, so their old entries are dropped and
            // the reparsed ones appended. Example: deleted [7] and changed [3] give the set {7,
            // 3}; the old 7 and 3 go and the new 3 is added.
            var removedMeshInstanceIds = deleted.Concat(addedOrChanged.Select(x => x.InstanceId)).Select(x => new MeshInstanceId(x));
            var removedInstances = new HashSet<MeshInstanceId>(removedMeshInstanceIds);

            var rootDefinition = _world.RootInstance.Definition;
            var updatedSubInstances = rootDefinition.SubInstances
                .Where(instance =>
                {
                    // Only sub-instances whose id is a two-element tuple of a string and a mesh
                    // instance id can be removed; every other sub-instance is kept.
                    if (instance.Id.Id is ITuple {Length: 2} tuple &&
                        tuple[0] is string &&
                        tuple[1] is MeshInstanceId meshInstanceId)
                    {
                        return !removedInstances.Contains(meshInstanceId);
                    }
                    return true;
                })
                .Concat(newInstances)
                .ToArray();

            var updatedDefinition = rootDefinition with {SubInstances = updatedSubInstances};
            _world.Replace(rootDefinition, updatedDefinition);

            ReportProgress();
        }

        /// <summary>
        /// The passed light is not used; the sun is reparsed from the document.
        /// </summary>
        protected override void ApplySunChanges(global::Rhino.Geometry.Light sun)
        {
            _currentSunPosition = _sunParser.ParseSun(Document.Document);

            _diffChanges |= DiffChanges.Sun;
        }

        /// <summary>
        /// Ignores the queued view info and always follows the document's active viewport.
        /// </summary>
        protected override void ApplyViewChange(ViewInfo viewInfo)
        {
            var activeViewInfo = new ViewInfo(Document.Document.Views.ActiveView.ActiveViewport);
            ProcessViewChange(activeViewInfo);
        }

        /// <summary>
        /// Always refreshes the camera and flags it. When the viewport id or name differs from the
        /// section plane cache's current one, it switches ViewportContext to a named view's
        /// context, or back to the document's when leaving a named view, and flags a view change
        /// only when the context is replaced. Section planes are updated last.
        /// </summary>
        private void ProcessViewChange(ViewInfo activeViewportInfo)
        {
            _diffChanges |= DiffChanges.Camera;

            var rhinoDoc = Document.Document;
            var activeViewInfoName = activeViewportInfo.Name;
            var activeViewInfoViewportId = activeViewportInfo.Viewport.Id;
            _currentCamera = _cameraParser.GetCamera(activeViewportInfo.Viewport, rhinoDoc.ModelUnitSystem);

            if (!_sectionPlaneCache.IsSameAsCurrentViewport(activeViewInfoViewportId, activeViewInfoName))
            {
                var viewIndex = rhinoDoc.NamedViews.FindByName(activeViewInfoName);
                if (viewIndex >= 0)
                {
                    if (_rhinoViews.TryGetView(Document, activeViewInfoName, out var cadView))
                    {
                        // Entering the same named view again neither rebuilds the context nor
                        // flags a view change.
                        if (string.IsNullOrWhiteSpace(_currentViewName) || activeViewInfoName != _currentViewName)
                        {
                            _currentViewName = activeViewInfoName;
                            ViewportContext = ViewportContext.CreateFromView(cadView);
                            _diffChanges |= DiffChanges.View;
                        }
                    }
                }
                else
                {
                    // Leaving a named view restores the document context; moving between unnamed
                    // views changes nothing.
                    if (!string.IsNullOrWhiteSpace(_currentViewName))
                    {
                        ViewportContext = ViewportContext.CreateFromDocument(Document);
                        _diffChanges |= DiffChanges.View;
                    }

                    _currentViewName = string.Empty;
                }
            }

            // Runs on every view change, even when the viewport check above matched, and flags
            // only when the cache reports a change.
            if (_sectionPlaneCache.UpdateCurrentViewport(activeViewportInfo))
            {
                _diffChanges |= DiffChanges.SectionPlane;
            }
        }

        /// <summary>
        /// Section planes are flagged only when the cache reports that the deletions or additions
        /// changed them.
        /// </summary>
        protected override void ApplyClippingPlaneChanges(Guid[] deleted, List<ClippingPlane> addedOrModified)
        {
            var isUpdated = _sectionPlaneCache.DeleteAndUpdateSections(deleted, addedOrModified);
            if (isUpdated)
            {
                _diffChanges |= DiffChanges.SectionPlane;
            }
        }

        /// <summary>
        /// Replaces an instance's material entry when the instance already exists in the world, and
        /// otherwise only adds one; the caller flushes the material cache afterwards.
        /// </summary>
        private void MarkForUpdate(
            ExportId worldInstanceId,
            uint meshInstanceId,
            ParsedRhinoMaterial updatedMaterial,
            IFileFinderSession fileFinderSession,
            UnitSystem unit)
        {
            if (_world.TryGetInstance(worldInstanceId, out _))
            {
                _worldMaterialCache.MarkForRemoval(meshInstanceId);
            }

            _worldMaterialCache.MarkForAdd(
                meshInstanceId,
                updatedMaterial,
                fileFinderSession,
                unit);
        }

        /// <summary>
        /// A deleted mesh id is dropped from both dictionaries; Dictionary.Remove ignores ids that
        /// are not present.
        /// </summary>
        private void DeleteDefinitions(Guid[] toBeDeleted)
        {
            foreach (var definitionId in toBeDeleted)
            {
                _assetDefinitions.Remove(definitionId);
                _geometryDefinitions.Remove(definitionId);
            }
        }

        /// <summary>
        /// Stores each mesh's asset definition when it parses as one, and always its regular
        /// geometry definition. Returns replacements only for definitions whose id already exists
        /// in the world. Add throws if two meshes in one call map to the same world definition id.
        /// </summary>
        private Dictionary<ExportId, ExportedModelDefinition> AddOrUpdateDefinitions(List<Mesh> added)
        {
            var updatedDefinitions = new Dictionary<ExportId, ExportedModelDefinition>();

            foreach (var newMesh in added)
            {
                var definitionId = newMesh.Id();

                // Asset
                if (_geometryParser.TryParseAssetDefinition(newMesh, Document.Document.ModelUnitSystem, out var assetDefinition))
                {
                    _assetDefinitions[definitionId] = assetDefinition;
                    if (_world.TryGetDefinition(assetDefinition.Id, out var currentAssetDefinition))
                    {
                        updatedDefinitions.Add(currentAssetDefinition.Id, assetDefinition);
                    }
                }

                // Regular geometry
                var addedGeometryDefinition = _geometryParser.ParseGeometryDefinition(definitionId, newMesh.SingleMesh);
                _geometryDefinitions[definitionId] = addedGeometryDefinition;
                if (_world.TryGetDefinition(addedGeometryDefinition.Id, out var currentGeometryDefinition))
                {
                    updatedDefinitions.Add(currentGeometryDefinition.Id, addedGeometryDefinition);
                }
            }

            return updatedDefinitions;
        }

        /// <summary>
        /// Prefers an asset instance when the mesh instance resolves against the asset definitions,
        /// and otherwise builds a regular geometry instance carrying the material ids.
        /// </summary>
        private ExportedModelInstance ParseMeshInstance(MeshInstance meshInstance, ExtraMeshInstanceInformation meshInstanceExtraInfo)
        {
            if (_geometryParser.TryParseAssetInstance(Document.Document, meshInstance, _assetDefinitions,
                out var assetInstance))
            {
                return assetInstance;
            }

            return _geometryParser.ParseGeometryInstance(Document.Document, meshInstance, _geometryDefinitions, meshInstanceExtraInfo);
        }

        /// <summary>
        /// Returned by OpenDiffAggregationContext; its first dispose triggers the session's batched
        /// flush, and later disposes do nothing.
        /// </summary>
        private class AggregationContext : Disposable
        {
            private readonly ChangeQueueExportSession _exportSession;
            private bool _isDisposed;

            public AggregationContext(ChangeQueueExportSession exportSession)
            {
                _exportSession = exportSession;
            }

            protected override void Dispose(Boolean disposing)
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                _exportSession.ApplyBatchChanges();
            }
        }
    }
}
