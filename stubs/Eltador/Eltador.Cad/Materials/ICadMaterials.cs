// Stand-in for the product's material contract with the CAD host (Eltador.Cad.Materials.ICadMaterials, ICadMaterial and their event data).
using Eltador.Cad.Documents;

namespace Eltador.Cad.Materials;

public interface ICadMaterials
{
    bool AreMaterialEventsSupported { get; }
    TextureTransformationUnit TextureTransformationUnit { get; }

    event EventHandler<MaterialAddedEventArgs> MaterialAdded;
    event EventHandler<MaterialRemovedEventArgs> MaterialRemoved;
    event EventHandler<MaterialChangedEventArgs> MaterialChanged;
    event EventHandler<SelectedMaterialChangedEventArgs> SelectedMaterialChanged;
    event EventHandler<MaterialEditorOpenEventArgs> OpenMaterialEditorRequested;
    event EventHandler<AsyncEventArgs> OpenMaterialLibraryRequested;

    Task<ICadMaterial[]> GetAllMaterialsAsync(ICadDocument document);
    Task<(ICadMaterial, MaterialImportResult result)> ImportMaterialAsync(ICadDocument document, string name, Material material);
    Task<string> SanitizeMaterialNameAsync(string materialName);
    Task<MaterialNameValidationResult> ValidateMaterialNameAsync(ICadDocument document, string materialName);
    Task<ICadMaterial[]> GetAppearanceGroupAsync(ICadMaterial material);
    Task SelectMaterialAsync(ICadMaterial material);
    Task RequestOpenMaterialLibraryAsync();
    Task RequestOpenMaterialEditorAsync();
}

public interface ICadMaterial
{
    ICadDocument Document { get; }
    string Name { get; }
    MaterialPreview Preview { get; }

    Task<Material> ReadAsync(TextureSourceOption textureSourceOptions = TextureSourceOption.Normal);
    Task WriteAsync(Material data);
}

public class MaterialNameValidationResult
{
    public bool IsNameValid { get; init; }
    public int NumberOfNameDuplicates { get; init; }
}

public class MaterialAddedEventArgs : EventArgs
{
    public ICadMaterial Material { get; init; }
}

public class MaterialRemovedEventArgs : EventArgs
{
    public ICadMaterial Material { get; init; }
}

public class MaterialChangedEventArgs : EventArgs
{
    public ICadMaterial Material { get; init; }
}

public class SelectedMaterialChangedEventArgs : EventArgs
{
}

public class MaterialEditorOpenEventArgs : AsyncEventArgs
{
}
