using System.Collections.Generic;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Materials;
using Eltador.WorldExport;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials
{
    public class WorldMaterialCache
    {
        private readonly IModifiableMaterialsCollection _materialsCollection;
        private readonly RhinoMaterialParser _materialParser;
        private readonly Dictionary<uint, List<ExportId>> _meshInstanceAssignments = new Dictionary<uint, List<ExportId>>();
        private readonly Dictionary<ExportId, int> _materialRefCount = new Dictionary<ExportId, int>();
        private readonly List<ExportId> _remove = new List<ExportId>();
        private readonly Dictionary<ExportId, Material> _addOrUpdate = new Dictionary<ExportId, Material>();

        public WorldMaterialCache(IModifiableMaterialsCollection modifiableMaterialsCollection, RhinoMaterialParser materialParser)
        {
            _materialsCollection = modifiableMaterialsCollection;
            _materialParser = materialParser;
        }

        public void MarkForUpdate(ExportId id, Material material)
        {
            _addOrUpdate[id] = material;
        }

        public WorldGraphMaterials GetWorldGraphMaterials()
        {
            return _materialsCollection.CreateSnapshot();
        }

        public void MarkForAdd(uint meshInstanceId, ParsedRhinoMaterial parsedRhinoMaterial, IFileFinderSession session)
        {
            if (!_meshInstanceAssignments.TryGetValue(meshInstanceId, out List<ExportId> materialExportIds))
            {
                materialExportIds = new List<ExportId>();
            }

            ExportId[] parsedMatIds = parsedRhinoMaterial.GetExportIds();
            materialExportIds.AddRange(parsedMatIds);
            _meshInstanceAssignments[meshInstanceId] = materialExportIds;
            IncreaseRefCount(parsedMatIds);
            ParseAndMarkForAdd(parsedRhinoMaterial, session);
        }

        private void IncreaseRefCount(IEnumerable<ExportId> materialExportIds)
        {
            foreach (ExportId materialExportId in materialExportIds)
            {
                int refCount = 1;
                if (_materialRefCount.TryGetValue(materialExportId, out int count))
                {
                    refCount = count + 1;
                }

                _materialRefCount[materialExportId] = refCount;
            }
        }

        private void ParseAndMarkForAdd(ParsedRhinoMaterial parsedRhinoMaterial, IFileFinderSession session)
        {
            RenderMaterial[] renderMaterials = parsedRhinoMaterial.GetMaterials();
            ExportId[] materialIds = parsedRhinoMaterial.GetExportIds();
            for (var i = 0; i < renderMaterials.Length; i++)
            {
                ParseAndMarkForAdd(renderMaterials[i], materialIds[i], session);
            }
        }

        private void ParseAndMarkForAdd(RenderMaterial renderMaterial, ExportId renderMaterialId, IFileFinderSession session)
        {
            if (!IsMarkedForAddOrUpdate(renderMaterialId))
            {
                Material material = _materialParser.ParseMaterial(renderMaterial, session);
                MarkForUpdate(renderMaterialId, material);
            }
        }

        private bool IsMarkedForAddOrUpdate(ExportId renderMaterialId)
        {
            return _addOrUpdate.ContainsKey(renderMaterialId);
        }

        public void MarkForRemoval(uint meshInstanceId)
        {
            if (!_meshInstanceAssignments.TryGetValue(meshInstanceId, out List<ExportId> materialIds))
            {
                return;
            }

            DecreaseRefCountAndMarkForRemoval(materialIds);
            _meshInstanceAssignments.Remove(meshInstanceId);
        }

        private void DecreaseRefCountAndMarkForRemoval(List<ExportId> materialIds)
        {
            foreach (ExportId materialId in materialIds)
            {
                if (_materialRefCount.TryGetValue(materialId, out int refCount))
                {
                    int newRefCount = refCount - 1;
                    _materialRefCount[materialId] = newRefCount;

                    if (newRefCount == 0)
                    {
                        MarkForRemove(materialId);
                        _materialRefCount.Remove(materialId);
                    }
                }
            }
        }

        private void MarkForRemove(ExportId materialId)
        {
            if (!_materialRefCount.TryGetValue(materialId, out int refCount) || refCount == 0)
            {
                _remove.Add(materialId);
            }
        }
    }
}
