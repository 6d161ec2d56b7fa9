/*
 * Tracks which exported materials the scene's mesh instances use and collects the pending changes
 * for them. MarkForAdd records the export ids of a mesh instance's materials and raises a
 * reference count for each id. It then parses each material that is not already pending into
 * _addOrUpdate, and uses a fallback material when parsing throws. MarkForRemoval lowers the counts
 * for that instance's ids and queues in _remove every id whose count reaches zero. The counts stay
 * balanced only when each instance added is later removed through MarkForRemoval with the same
 * instance id.
 */
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Materials;
using Eltador.Materials;
using Eltador.Rhino.Plugin.FileSystem;
using Eltador.WorldExport;
using Rhino;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials
{
    public partial class WorldMaterialCache
    {
        private readonly IModifiableMaterialsCollection _materialsCollection;
        private readonly RhinoMaterialParser _materialParser;
        private readonly ILogger _logger;

        /// <summary>
        /// Maps a mesh instance id to every export id counted for it, in the order added. A
        /// repeated id is listed once for each time it was counted, so removal decrements it the
        /// same number of times.
        /// </summary>
        private readonly Dictionary<uint, List<ExportId>> _meshInstanceAssignments = new();
        /// <summary>
        /// Number of listed assignments per export id. An id is dropped from this map as soon as
        /// its count reaches zero.
        /// </summary>
        private readonly Dictionary<ExportId, int> _materialRefCount = new();

        /// <summary>
        /// Ids whose last assignment was removed. Because this is a list, an id released twice is
        /// added twice.
        /// </summary>
        private readonly List<ExportId> _remove = new();
        /// <summary>
        /// Pending materials keyed by export id. A later MarkForUpdate with the same id replaces
        /// the earlier material.
        /// </summary>
        private readonly Dictionary<ExportId, Material> _addOrUpdate = new();

        public WorldMaterialCache(IModifiableMaterialsCollection modifiableMaterialsCollection,
            RhinoMaterialParser materialParser, ILogger logger)
        {
            _materialsCollection = modifiableMaterialsCollection;
            _materialParser = materialParser;
            _logger = logger;
        }

        public void MarkForUpdate(ExportId id, Material material)
        {
            _addOrUpdate[id] = material;
        }

        /// <summary>
        /// Applies the pending removals, then the pending additions and updates, to the materials
        /// collection and clears both. An id that was released and added again stays present.
        /// </summary>
        public void Flush()
        {
            foreach (var id in _remove)
            {
                _materialsCollection.Remove(id);
            }

            foreach (var entry in _addOrUpdate)
            {
                _materialsCollection.AddOrUpdate(entry.Key, entry.Value);
            }

            _remove.Clear();
            _addOrUpdate.Clear();
        }

        public WorldGraphMaterials GetWorldGraphMaterials()
        {
            // Reads only from the materials collection, so entries still pending in _addOrUpdate
            // and _remove are not part of the snapshot.
            return _materialsCollection.CreateSnapshot();
        }

        public void MarkForAdd(uint meshInstanceId, ParsedRhinoMaterial parsedRhinoMaterial, IFileFinderSession session,
            UnitSystem unitSystem)
        {
            // A second MarkForAdd for the same instance appends to its existing list rather than
            // replacing it.
            if (!_meshInstanceAssignments.TryGetValue(meshInstanceId, out var materialExportIds))
            {
                materialExportIds = new List<ExportId>();
            }

            ExportId[] renderMaterialExportIds = parsedRhinoMaterial.GetExportIds();

            materialExportIds.AddRange(renderMaterialExportIds);
            _meshInstanceAssignments[meshInstanceId] = materialExportIds;

            // Example: instance 7 adds ids A and B, then instance 8 adds A. The counts become A=2
            // and B=1.
            IncreaseRefCount(renderMaterialExportIds);
            ParseAndMarkForAdd(parsedRhinoMaterial, session, unitSystem);
        }

        private void IncreaseRefCount(IEnumerable<ExportId> materialExportIds)
        {
            foreach (ExportId exportId in materialExportIds)
            {
                // An id not seen before starts at 1.
                int refCount = 1;
                if (_materialRefCount.TryGetValue(exportId, out int currentRefCount))
                {
                    refCount = currentRefCount + 1;
                }

                _materialRefCount[exportId] = refCount;
            }
        }

        private void ParseAndMarkForAdd(ParsedRhinoMaterial parsedRhinoMaterial, IFileFinderSession session,
            UnitSystem projectUnit)
        {
            RenderMaterial[] renderMaterials = parsedRhinoMaterial.GetMaterials();
            ExportId[] renderMaterialIds = parsedRhinoMaterial.GetExportIds();

            // Iterate through the two arrays in parallel
            for (int i = 0; i < renderMaterials.Length; i++)
            {
                // Relies on GetMaterials and GetExportIds returning arrays of equal length with
                // matching positions. A shorter id array would throw IndexOutOfRangeException.
                ParseAndMarkForAdd(renderMaterials[i], renderMaterialIds[i], session, projectUnit);
            }
        }

        private void ParseAndMarkForAdd(RenderMaterial renderMaterial, ExportId renderMaterialId,
            IFileFinderSession session, UnitSystem projectUnit)
        {
            // A material already pending is neither parsed again nor overwritten, so the first
            // parsed version of an id is kept.
            if (!IsMarkedForAddOrUpdate(renderMaterialId))
            {
                Material material;
                try
                {
                    material = _materialParser.ParseMaterial(renderMaterial, session, projectUnit);
                }
                catch (Exception e)
                {
                    _logger.LogException(e,
                        $"Failed to parse material \"{renderMaterial.Name}\". Using the fallback material instead.");
                    // The fallback keeps the material's name, and the id still receives an entry,
                    // so a parse failure never leaves an id without a material.
                    material = MaterialConstants.CreateFallbackMaterial(renderMaterial.Name);
                }

                MarkForUpdate(renderMaterialId, material);
            }
        }

        /// <summary>
        /// Check whether a given material has already been marked for add or has an assigned add or update action.
        /// </summary>
        /// <param name="renderMaterialId">Export id to check</param>
        /// <returns>True, when the given export id is already marked for add or has an assigned add or update action.</returns>
        private bool IsMarkedForAddOrUpdate(ExportId renderMaterialId)
        {
            return _addOrUpdate.ContainsKey(renderMaterialId);
        }

        public void MarkForRemoval(uint meshInstanceId)
        {
            if (!_meshInstanceAssignments.TryGetValue(meshInstanceId, out var materialExportIds))
            {
                return;
            }

            // Continuing the example, removing instance 7 takes A to 1 and B to 0, so only B is
            // queued for removal.
            DecreaseRefCountAndMarkForRemoval(materialExportIds);
            _meshInstanceAssignments.Remove(meshInstanceId);
        }

        private void DecreaseRefCountAndMarkForRemoval(List<ExportId> materialIds)
        {
            foreach (ExportId exportId in materialIds)
            {
                // Ids without a count are skipped, so a count never goes negative.
                if (_materialRefCount.TryGetValue(exportId, out int currentRefCount))
                {
                    var newRefCount = currentRefCount - 1;
                    _materialRefCount[exportId] = newRefCount;

                    if (newRefCount == 0)
                    {
                        // The count is still present and zero at this point, so the check in
                        // MarkForRemove passes. That check would also accept an id that is missing
                        // from the map.
                        MarkForRemove(exportId);
                        _materialRefCount.Remove(exportId);
                    }
                }
            }
        }

        private void MarkForRemove(ExportId materialId)
        {
            // Queues the id only when no positive count remains for it.
            if (!_materialRefCount.TryGetValue(materialId, out int refCount) || refCount == 0)
            {
                _remove.Add(materialId);
            }
        }
    }
}
