/*
 * Records which materials each mesh instance uses and queues those materials for export.
 * MarkForAdd appends a parsed Rhino material's export ids to the mesh instance's list and raises
 * their reference counts. It then parses each render material that is not yet marked and marks it
 * with the result, pairing materials and ids by index.
 */
using System.Collections.Generic;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Materials;
using Eltador.WorldExport;
using Rhino.Render;
using Eltador.Rhino.Plugin.FileSystem;

namespace Eltador.Rhino.Plugin.Materials
{
    public partial class WorldMaterialCache
    {
        public void MarkForAdd(uint meshInstanceId, ParsedRhinoMaterial parsedRhinoMaterial, IFileFinderSession session)
        {
            // A mesh instance seen for the first time starts a new list, while a known one keeps
            // its earlier ids. Ids added again for the same instance therefore appear twice.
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
            // An id already marked for add or update is not parsed again, so a material shared by
            // several mesh instances is parsed once while it stays marked.
            if (!IsMarkedForAddOrUpdate(renderMaterialId))
            {
                Material material = _materialParser.ParseMaterial(renderMaterial, session);
                MarkForUpdate(renderMaterialId, material);
            }
        }
    }
}
