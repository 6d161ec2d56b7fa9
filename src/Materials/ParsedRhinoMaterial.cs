/*
 * Bundles a render material with optional front and back materials and their numeric ids, and
 * turns them into export ids and material lists for export. Instances come only from the three
 * factory methods, since the constructor is private and the properties are init-only. The
 * export-id getters fall back from one side to the other and then to the parent. GetMaterials and
 * GetExportIds list front then back when either side is set, and otherwise only the parent. A
 * parent id of 0 stands for no material, so an empty instance yields no export ids.
 */
using System.Collections.Generic;
using Eltador.Cad.ExportedWorld;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials; 

/// <summary>
/// Since Rhino materials can be either single- or double-sided, it makes sense to bundle together the associated classes, including their
/// generated unique IDs, so that they are more easily parsed for export. In addition, this is the point where an empty parsed Rhino
/// material may be created, since this class is designed to sit on the boundary between Rhino-specific (i.e. Rhino-specific) classes and
/// the more abstract Eltador CAD formats.
/// </summary>
public class ParsedRhinoMaterial
{
    private uint MaterialId { get; init; }
    private uint FrontMaterialId { get; init; }
    private uint BackMaterialId { get; init; }
    
    internal RenderMaterial? Material { get; init; }
    internal RenderMaterial? FrontMaterial { get; init; }
    internal RenderMaterial? BackMaterial { get; init; }
    
    private ParsedRhinoMaterial()
    {}
    
    public static ParsedRhinoMaterial CreateDoubleSidedMaterial(uint parentId, RenderMaterial? parentMaterial, uint frontMaterialId,
        RenderMaterial? frontMaterial, uint backMaterialId, RenderMaterial? backMaterial)
    {
        return new ParsedRhinoMaterial
        {
            MaterialId = parentId,
            FrontMaterialId = frontMaterialId,
            BackMaterialId = backMaterialId,
            Material = parentMaterial,
            FrontMaterial = frontMaterial,
            BackMaterial = backMaterial
        };
    }

    public static ParsedRhinoMaterial CreateSimpleMaterial(uint actualId, RenderMaterial newMaterial)
    {
        return new ParsedRhinoMaterial
        {
            MaterialId = actualId,
            Material = newMaterial
        };
    }
    
    public static ParsedRhinoMaterial CreateEmpty()
    {
        return new ParsedRhinoMaterial();
    }

    public ExportId GetParentExportId()
    {
        // For example CreateEmpty leaves MaterialId at 0, so this returns NoMaterial and
        // GetExportIds returns an empty array.
        if (this.MaterialId == 0)
            return ExportId.NoMaterial;

        return new(this.MaterialId);
    }
    
    public ExportId GetFrontExportId()
    {
        // A missing front side borrows the back's id, so both faces resolve to one export id; with
        // neither side set, both getters return the parent id.
        if (this.FrontMaterial != null)
        {
            return new ExportId(FrontMaterialId);
        }
        if (this.BackMaterial != null)
        {
            return new ExportId(BackMaterialId);
        }
        return GetParentExportId();
    }

    public ExportId GetBackExportId()
    {
        if (this.BackMaterial != null)
        {
            return new ExportId(BackMaterialId);
        }
        if (this.FrontMaterial != null)
        {
            return new ExportId(FrontMaterialId);
        }
        return GetParentExportId();
    }

    public RenderMaterial[] GetMaterials()
    {
        // Sided materials replace the parent in the list: when either side is set, Material is
        // left out even if it is not null.
        if (FrontMaterial == null && BackMaterial == null)
        {
            if (Material != null)
            {
                return [Material];
            }

            return [];
        }

        // When a side is set, the order is front then back, matching GetExportIds, so index i of
        // both arrays refers to the same material.
        var generatedMaterials = new List<RenderMaterial>();
        if (FrontMaterial != null)
        {
            generatedMaterials.Add(FrontMaterial);
        }

        if (BackMaterial != null)
        {
            generatedMaterials.Add(BackMaterial);
        }

        return generatedMaterials.ToArray();
    }

    public ExportId[] GetExportIds()
    {
        if (FrontMaterial == null && BackMaterial == null)
        {
            // This checks the id rather than Material, so a parent with id 0 gives no export id
            // even when Material is set.
            if (GetParentExportId() != ExportId.NoMaterial)
            {
                return [GetParentExportId()];
            }

            return [];
        }

        var mappings = new List<ExportId>();
        if (FrontMaterial != null)
        {
            mappings.Add(GetFrontExportId());
        }

        if (BackMaterial != null)
        {
            mappings.Add(GetBackExportId());
        }

        return mappings.ToArray();
    }
}
