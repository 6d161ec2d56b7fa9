// Stand-in for the product's editable material table of an export (Eltador.WorldExport.ModifiableMaterialsCollection):
// materials by export id, changed in place and read as immutable snapshots.
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Materials;

namespace Eltador.WorldExport;

public interface IModifiableMaterialsCollection
{
    void AddOrUpdate(ExportId id, Material material);
    bool Remove(ExportId id);
    WorldGraphMaterials CreateSnapshot();
}

public class ModifiableMaterialsCollection : IModifiableMaterialsCollection
{
    private readonly Dictionary<ExportId, Material> _materials = new();

    public void AddOrUpdate(ExportId id, Material material)
    {
        _materials[id] = material;
    }

    /// <summary>Returns false when no material had this id.</summary>
    public bool Remove(ExportId id)
    {
        return _materials.Remove(id);
    }

    /// <summary>Later changes to the collection do not show in the snapshot.</summary>
    public WorldGraphMaterials CreateSnapshot()
    {
        return new WorldGraphMaterials(_materials);
    }
}
