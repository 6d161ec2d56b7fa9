using System;
using System.Collections.Generic;
using Eltador.Cad.ExportedWorld;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials;

public class ParsedRhinoMaterial
{
    // Material for single sided objects. ExportedWorld is given a pointer to this object.
    private uint MaterialId { get; init; }

    // Material for double sided objects front face. ExportedWorld is given a pointer to this object.
    private uint FrontMaterialId { get; init; }
    // Material for double sided objects back face. ExportedWorld is given a pointer to this object.
    private uint BackMaterialId { get; init; }
    
    /// <summary>
    /// Parent Material for both sided objects.
    /// Used to check if this object is accounted for. This is internal and not passed to ExportedWorld.
    /// </summary>
    internal RenderMaterial Material { get; init; }
    /// <summary>
    /// Front Material for double sided objects. This is internal and not passed to ExportedWorld.
    /// </summary>
    internal RenderMaterial FrontMaterial { get; init; }
    /// <summary>
    /// Back Material for double sided objects. This is internal and not passed to ExportedWorld.
    /// </summary>
    internal RenderMaterial BackMaterial { get; init; }

    private ParsedRhinoMaterial()
    {
        
    }

    public static ParsedRhinoMaterial CreateDoubleSidedMaterial(uint parentId, RenderMaterial parentMaterial,
        uint frontMaterialId, RenderMaterial frontMaterial, uint backMaterialId, RenderMaterial backMaterial)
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
        if (MaterialId == 0)
        {
            return ExportId.NoMaterial;
        }
        return new ExportId(MaterialId);
    }

    public ExportId GetFrontExportId()
    {
        if (FrontMaterial != null)
        {
            return new ExportId(FrontMaterialId);
        }

        if (BackMaterial != null)
        {
            return new ExportId(BackMaterialId);
        }

        return GetParentExportId();
    }

    public ExportId GetBackExportId()
    {
        if (BackMaterial != null)
        {
            return new ExportId(BackMaterialId);
        }

        if (FrontMaterial != null)
        {
            return new ExportId(FrontMaterialId);
        }

        return GetParentExportId();
    }

    /// <summary>
    /// Gets all front and back materials if this a double sided material.
    /// Gets the single material in all other circumstances. If no material is found, it returns empty.
    /// </summary>
    public RenderMaterial[] GetMaterials()
    {
        if (FrontMaterial == null && BackMaterial == null)
        {
            return Material == null ? Array.Empty<RenderMaterial>() : new[]{Material };
        }

        List<RenderMaterial> materials = new List<RenderMaterial>();
        if (FrontMaterial != null)
        {
            materials.Add(FrontMaterial);
        }
        if (BackMaterial != null)
        {
            materials.Add(BackMaterial);
        }

        return materials.ToArray();
    }

    /// <summary>
    /// Gets all front and back Export Ids if this a double sided material.
    /// Gets the single Export Id in all other circumstances. If no material is found, it returns empty.
    /// </summary>
    public ExportId[] GetExportIds()
    {
        if (FrontMaterial == null && BackMaterial == null)
        {
            return GetParentExportId() == ExportId.NoMaterial ? 
                Array.Empty<ExportId>() : new[]{GetParentExportId() };
        }

        List<ExportId> exportIds = new List<ExportId>();
        if (FrontMaterial != null)
        {
            exportIds.Add(GetFrontExportId());
        }
        if (BackMaterial != null)
        {
            exportIds.Add(GetBackExportId());
        }

        return exportIds.ToArray();
    }
}
