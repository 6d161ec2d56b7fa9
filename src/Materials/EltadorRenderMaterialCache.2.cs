using System.Collections.Generic;
using Eltador.Cad.ExportedWorld;
using Rhino.Render;
namespace Eltador.Rhino.Plugin.Materials;

public class EltadorRenderMaterialCache
{
    private readonly Dictionary<uint, EltadorRenderMaterial> _materials;

    public EltadorRenderMaterialCache()
    {
        _materials = new Dictionary<uint, EltadorRenderMaterial>();
    }

    internal EltadorRenderMaterialCache(Dictionary<uint, EltadorRenderMaterial> initialMaterials)
    {
        _materials = initialMaterials;
    }

    public ParsedRhinoMaterial ParseMaterial(uint idToBeAdded, RenderMaterial renderMaterial)
    {
        // If the metadata or the id are invalid, the object does not have any material.
        if (idToBeAdded == 0 || renderMaterial == null)
        {
            return ParsedRhinoMaterial.CreateEmpty();
        }

        if (TryGetEltadorMaterial(idToBeAdded, renderMaterial, out EltadorRenderMaterial? eltadorRenderMaterial))
        {
            return ParsedRhinoMaterial.CreateSimpleMaterial(idToBeAdded, eltadorRenderMaterial);
        }

        if (TryGetDoubleSidedMaterial(idToBeAdded, renderMaterial, out ParsedRhinoMaterial? parsedRhinoMaterial))
        {
            return parsedRhinoMaterial;
        }
        
        return ParsedRhinoMaterial.CreateSimpleMaterial(idToBeAdded, renderMaterial);
    }

    private bool TryGetEltadorMaterial(uint idToBeAdded, RenderMaterial renderMaterial, out EltadorRenderMaterial? eltadorRenderMaterial)
    {
        if (_materials.TryGetValue(idToBeAdded, out eltadorRenderMaterial))
        {
            return true;
        }

        if (IsEltadorMaterial(renderMaterial))
        {
            eltadorRenderMaterial = new EltadorRenderMaterial(renderMaterial);
            _materials.Add(idToBeAdded, eltadorRenderMaterial);
            return true;
        }

        return false;
    }

    private bool IsEltadorMaterial(RenderMaterial renderMaterial) => 
        renderMaterial?.TypeId == typeof(EltadorRenderMaterial).GUID;
    
    private bool TryGetDoubleSidedMaterial(uint idToBeAdded, RenderMaterial renderMaterial, out ParsedRhinoMaterial? parsedRhinoMaterial)
    {
        if (IsDoubleSidedMaterial(renderMaterial))
        {
            RenderMaterial frontMaterial = GetFrontMaterial(renderMaterial, out uint frontMaterialId);
            RenderMaterial backMaterial = GetBackMaterial(renderMaterial, out uint backMaterialId);

            parsedRhinoMaterial =
                ParsedRhinoMaterial.CreateDoubleSidedMaterial(idToBeAdded, renderMaterial, frontMaterialId, frontMaterial, backMaterialId, backMaterial);
            return true;
        }

        parsedRhinoMaterial = null;
        return false;
    }

    private bool IsDoubleSidedMaterial(RenderMaterial renderMaterial) => 
        renderMaterial.TypeId == ContentUuids.DoubleSidedMaterialType;

    private RenderMaterial GetBackMaterial(RenderMaterial newMaterial, out uint backMaterialId)
    {
        return GetChildMaterial(newMaterial, "back", out backMaterialId);
    }

    private RenderMaterial GetFrontMaterial(RenderMaterial newMaterial, out uint frontMaterialId)
    {
        return GetChildMaterial(newMaterial, "front", out frontMaterialId);
    }

    private RenderMaterial GetChildMaterial(RenderMaterial newMaterial, string slotName, out uint childMaterialId)
    {
        RenderMaterial childMaterial = (RenderMaterial)newMaterial.FindChild(slotName);
        childMaterialId = childMaterial?.RenderHash ?? 0;
        if (TryGetEltadorMaterial(childMaterialId, childMaterial, out EltadorRenderMaterial? eltadorRenderMaterial))
        {
            return eltadorRenderMaterial;
        }

        return childMaterial;
    }
}
