/*
 * The open Rhino documents as the plug-in tracks them: the active one, lookups by Rhino document,
 * activation and the opening and closing events that handlers receive synchronously.
 */
using System;
using Rhino;

namespace Eltador.Rhino.Plugin.Documents
{
    public interface IRhinoDocuments
    {
        RhinoDocument ActiveDocument { get; }

        event EventHandler<DocumentOpeningEventArgs> DocumentOpening;

        event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        RhinoDocument[] GetAllDocuments();

        bool TryGetLoadingDocument(RhinoDoc doc, out RhinoDocument rhinoDocument);

        bool TryGetDocument(RhinoDoc doc, out RhinoDocument rhinoDocument);

        void ActivateDocument(RhinoDocument rhinoDocument);

        void InitializeActiveDocument(RhinoDoc rhinoDoc);

        int GetDocumentIndex(RhinoDocument rhinoDocument);
    }
}
