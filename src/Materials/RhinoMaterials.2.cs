using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
using Eltador.ExtensionMethods;
using Eltador.Localization;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Rendering;
using Rhino;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Materials;

/// <summary>
/// Gets material data from RhinoCommon and creates new materials in the Rhino Document.
/// </summary>
public partial class RhinoMaterials : Disposable, ICadMaterials
{
    private readonly IRhinoMaterialFactory _rhinoMaterialFactory;
    private readonly CadMaterialParser _cadMaterialParser;
    private readonly ICadDispatcher _cadDispatcher;
    private readonly ILogger _logger;
    private bool _eventsAreBound;
    
    private RhinoTransactionPart<EltadorRenderMaterial>? _currentTransaction;
    private RhinoDocument? _currentDocument;
    private Dictionary<Guid, RhinoMaterial> _allMaterials = new();
    
    public RhinoMaterials(IRhinoMaterialFactory rhinoMaterialFactory, CadMaterialParser cadMaterialParser,
        ICadDispatcher cadDispatcher, IRhinoDocuments documents, ILogger logger)
    {
        _rhinoMaterialFactory = rhinoMaterialFactory;
        _cadMaterialParser = cadMaterialParser;
        _cadDispatcher = cadDispatcher;
        _logger = logger;
        AddEventBindings();
        RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
        documents.DocumentOpening += OnDocumentOpening;
    }

    protected override void Dispose(bool disposing) => RemoveEventBindings();

    private void OnBeginOpenDocument(object? sender, DocumentOpenEventArgs args)
    {
        if (!args.Merge)
        {
            RemoveEventBindings();
        }
    }

    private void AddEventBindings()
    {
        if (_eventsAreBound)
        {
            return;
        }

        _eventsAreBound = true;
        
        RenderContent.ContentAdded += OnContentAdded;
        RenderContent.ContentChanged += OnContentChanged;
        RenderContent.ContentDeleted += OnContentDeleted;
    }

    private void RemoveEventBindings()
    {
        if (!_eventsAreBound)
        {
            return;
        }

        _eventsAreBound = false;
        
        RenderContent.ContentAdded -= OnContentAdded;
        RenderContent.ContentChanged -= OnContentChanged; 
        RenderContent.ContentDeleted -= OnContentDeleted;
    }

    /// <inheritdoc/>
    public bool AreMaterialEventsSupported => true;

    /// <inheritdoc/>
    public TextureTransformationUnit TextureTransformationUnit => TextureTransformationUnit.NormalizedUv;

    /// <inheritdoc/>
    public Task<ICadMaterial[]> GetAllMaterialsAsync(ICadDocument document) =>
        _cadDispatcher.InvokeAsync(() =>
        {
            GetVerifiedDocument(document);
            return _allMaterials.Values.ToArray<ICadMaterial>();
        });

    /// <inheritdoc/>
    public Task<(ICadMaterial?, MaterialImportResult)> ImportMaterialAsync(ICadDocument document,
        string name, Material material) => _cadDispatcher.InvokeAsync<(ICadMaterial?, MaterialImportResult)>(() =>
    {
        RhinoDocument rhinoDocument = GetVerifiedDocument(document);
        RenderMaterial? materialToBeChanged = rhinoDocument.Document.RenderMaterials.FirstOrDefault(r =>
            name.Equals(r.Name, StringComparison.OrdinalIgnoreCase));
        if (materialToBeChanged is EltadorRenderMaterial eltadorRenderMaterial)
        {
            return (UpdateMaterial(rhinoDocument, material, eltadorRenderMaterial),
                MaterialImportResult.UpdatedExistingMaterial);
        }

        if (materialToBeChanged == null)
        {
            return (CreateMaterial(rhinoDocument, material, name), MaterialImportResult.CreatedNewMaterial);
        }

        throw new ArgumentException($"Material with name {name} already exists.");
    });

    private ICadMaterial UpdateMaterial(RhinoDocument rhinoDocument, Material material,
        EltadorRenderMaterial eltadorRenderMaterial)
    {
        string undoText = string.Format(Localization.Rhino.MaterialEditor_Import_UndoStep_Name, material.Name);
        RhinoUndo.ExecuteWithUndo(rhinoDocument.Document, eltadorRenderMaterial, undoText, () =>
        {
            _cadMaterialParser.UpdateRenderMaterial(eltadorRenderMaterial, material);
        });

        return _allMaterials[eltadorRenderMaterial.Id];
    }

    private ICadMaterial CreateMaterial(RhinoDocument rhinoDocument, Material material, string name)
    {
        string undoText = string.Format(Localization.Rhino.MaterialEditor_Import_UndoStep_Name, name);
        var newMaterial = RhinoUndo.CreateMaterialWithUndo(rhinoDocument.Document, undoText, newMaterial =>
        {
            newMaterial.Name = name;
            _cadMaterialParser.UpdateRenderMaterial(newMaterial, material);
        });
        
        var rhinoMaterial = _rhinoMaterialFactory.CreateCadMaterial(rhinoDocument, newMaterial);
        _allMaterials[newMaterial.Id] = rhinoMaterial;
        return rhinoMaterial;
    }

    /// <inheritdoc/>
    public Task<string> SanitizeMaterialNameAsync(string materialName) => Task.FromResult(SanitizeMaterialName(materialName));
    private string SanitizeMaterialName(string materialName)
    {
        int maximumNameLength = Math.Min(materialName.Length, 288);
        return materialName.Substring(0, maximumNameLength);
    }

    /// <inheritdoc/>
    public Task<MaterialNameValidationResult> ValidateMaterialNameAsync(
        ICadDocument document,
        string materialName) =>
        _cadDispatcher.InvokeAsync(() =>
        {
            RhinoDocument rhinoDocument = GetVerifiedDocument(document);
            return ValidateMaterialName(rhinoDocument.Document, materialName);
        });

    private MaterialNameValidationResult ValidateMaterialName(RhinoDoc rhinoDoc, string materialName)
    {
        // We need to access the RenderMaterial of each material so that the expensive parsing happens before we query properties.
        InitializeRendererMaterials(rhinoDoc);

        var numberOfDuplicates =  rhinoDoc.RenderMaterials.Count(m => materialName.Equals(m.Name, StringComparison.OrdinalIgnoreCase));
        
        var result = new MaterialNameValidationResult
        {
            IsNameValid = true,
            NumberOfNameDuplicates = numberOfDuplicates
        };
        
        return result;
    }

    private static void InitializeRendererMaterials(RhinoDoc rhinoDoc)
    {
        rhinoDoc.Materials.ForEach(m =>
        {
            var renderMaterialToBeEvaluated = m.RenderMaterial;
        });
    }

    /// <inheritdoc/>
    public Task<ICadMaterial[]> GetAppearanceGroupAsync(ICadMaterial material) =>
        Task.FromResult(new[]
        {
            material
        });

    /// <inheritdoc/>
    public Task SelectMaterialAsync(ICadMaterial material) => Task.FromResult(0);

    /// <inheritdoc/>
    public event EventHandler<MaterialAddedEventArgs>? MaterialAdded;

    /// <inheritdoc/>
    public event EventHandler<MaterialRemovedEventArgs>? MaterialRemoved;

    /// <inheritdoc/>
    public event EventHandler<MaterialChangedEventArgs>? MaterialChanged;
    
    /// <inheritdoc/>
    public event EventHandler<SelectedMaterialChangedEventArgs>? SelectedMaterialChanged;

    /// <inheritdoc/>
    public event EventHandler<MaterialEditorOpenEventArgs>? OpenMaterialEditorRequested;

    /// <inheritdoc/>
    public event EventHandler<AsyncEventArgs>? OpenMaterialLibraryRequested;
    
    /// <inheritdoc/>
    public async Task RequestOpenMaterialLibraryAsync() =>
        await OpenMaterialLibraryRequested.InvokeAsync(this, new AsyncEventArgs());
    
    /// <inheritdoc/>
    public async Task RequestOpenMaterialEditorAsync() =>
        await OpenMaterialEditorRequested.InvokeAsync(this, new MaterialEditorOpenEventArgs());

    private RhinoDocument GetVerifiedDocument(ICadDocument document)
    {
        var rhinoDocument = (RhinoDocument)document;
        rhinoDocument.VerifyAccess();
        if (document != _currentDocument)
        {
            throw new DocumentInaccessibleException(document);
        }
        
        return rhinoDocument;
    }
    
    private void OnDocumentOpening(object? sender, DocumentOpenedEventArgs e)
    {
        AddEventBindings();
        _currentDocument = (RhinoDocument)e.Document;
        _allMaterials = new Dictionary<Guid, RhinoMaterial>();
        _currentDocument.Document.RenderMaterials.ForEach(AddMaterialToDictionary); 
    }
    
    private void AddMaterialToDictionary(RenderMaterial documentRenderMaterial)
    {
        if (documentRenderMaterial is EltadorRenderMaterial eltadorRenderMaterial && documentRenderMaterial.TopLevel)
        {
            AddEltadorMaterialToDictionary(eltadorRenderMaterial);
        }

        foreach (EltadorRenderMaterial childEltadorRenderMaterial in documentRenderMaterial.GetChildren<EltadorRenderMaterial>())
        {
            AddEltadorMaterialToDictionary(childEltadorRenderMaterial);
        }
    }

    private void AddEltadorMaterialToDictionary(EltadorRenderMaterial eltadorRenderMaterial)
    {
        _allMaterials.Add(eltadorRenderMaterial.Id, 
            _rhinoMaterialFactory.CreateCadMaterial(_currentDocument!, eltadorRenderMaterial));
    }

    private void OnContentAdded(object? sender, RenderContentEventArgs e)
    {
        if (!IsMaterialConsidered(e.Content, out RenderMaterial? renderMaterial))
        {
            return;
        }
        
        if (renderMaterial is EltadorRenderMaterial eltadorRenderMaterial)
        {
            AddEltadorRenderMaterial(eltadorRenderMaterial);
        }

        foreach (EltadorRenderMaterial childEltadorRenderMaterial in renderMaterial!.GetChildren<EltadorRenderMaterial>())
        {
            AddEltadorRenderMaterial(childEltadorRenderMaterial);
        }
    }

    private void AddEltadorRenderMaterial(EltadorRenderMaterial renderMaterial)
    {
        GetTransaction().Add(renderMaterial.Id, renderMaterial, _logger, nameof(AddEltadorRenderMaterial));
    }

    private void OnContentChanged(object? sender, RenderContentChangedEventArgs e)
    {
        if (!IsMaterialConsidered(e.Content, out RenderMaterial? renderMaterial))
        {
            return;
        }
        
        if (renderMaterial is EltadorRenderMaterial eltadorRenderMaterial)
        {
            ChangeEltadorRenderMaterial(eltadorRenderMaterial);
        }

        foreach (EltadorRenderMaterial childEltadorRenderMaterial in renderMaterial!.GetChildren<EltadorRenderMaterial>())
        {
            ChangeEltadorRenderMaterial(childEltadorRenderMaterial);
        }
    }

    private void ChangeEltadorRenderMaterial(EltadorRenderMaterial renderMaterial)
    {
        GetTransaction().Modify(renderMaterial.Id, renderMaterial, _logger, nameof(ChangeEltadorRenderMaterial));
    }

    private void OnContentDeleted(object? sender, RenderContentEventArgs e)
    {
        if (!IsMaterialConsidered(e.Content, out RenderMaterial? renderMaterial))
        {
            return;
        }
        
        if (renderMaterial is EltadorRenderMaterial eltadorRenderMaterial)
        {
            DeleteEltadorRenderMaterial(eltadorRenderMaterial);
        }

        foreach (EltadorRenderMaterial childEltadorRenderMaterial in renderMaterial!.GetChildren<EltadorRenderMaterial>())
        {
            DeleteEltadorRenderMaterial(childEltadorRenderMaterial);
        }
    }

    private void DeleteEltadorRenderMaterial(EltadorRenderMaterial renderMaterial)
    {
        GetTransaction().Delete(renderMaterial.Id, _logger, nameof(DeleteEltadorRenderMaterial));
    }

    private bool IsMaterialConsidered(RenderContent renderContent, out RenderMaterial? renderMaterial)
    {
        // Material is top-level.
        if (renderContent is RenderMaterial && renderContent.TopLevel)
        {
            renderMaterial = (RenderMaterial)renderContent;
            return true;
        }

        // Parent is top level and it is a material.
        if (renderContent.Parent is { TopLevel: true } && renderContent is RenderMaterial { } isolatedContentParent)
        {
            {
                renderMaterial = isolatedContentParent;
                return true;
            }
        }

        renderMaterial = null;
        return false;
    }
}
