/*
 * Reacts to document and material events. Opening a document without merging removes the event
 * bindings. Each add, change or delete of an EltadorRenderMaterial is recorded in the transaction
 * that GetTransaction returns, keyed by the material's Id, along with the logger and the calling
 * method's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad.Documents;
using Eltador.Cad.Materials;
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
    private void OnBeginOpenDocument(object? sender, DocumentOpenEventArgs args)
    {
        if (!args.Merge)
        {
            RemoveEventBindings();
        }
    }

    private void AddEltadorRenderMaterial(EltadorRenderMaterial renderMaterial)
    {
        GetTransaction().Add(renderMaterial.Id, renderMaterial, _logger, nameof(AddEltadorRenderMaterial));
    }

    private void ChangeEltadorRenderMaterial(EltadorRenderMaterial renderMaterial)
    {
        GetTransaction().Modify(renderMaterial.Id, renderMaterial, _logger, nameof(ChangeEltadorRenderMaterial));
    }

    private void DeleteEltadorRenderMaterial(EltadorRenderMaterial renderMaterial)
    {
        // Unlike add and modify, a deletion passes only the Id and not the material itself.
        GetTransaction().Delete(renderMaterial.Id, _logger, nameof(DeleteEltadorRenderMaterial));
    }
}
