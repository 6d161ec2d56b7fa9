using System;
using Eltador.Cad.Documents;
using JetBrains.Annotations;
using Rhino;
using ActiveDocumentChangedEventArgs = Eltador.Cad.Documents.ActiveDocumentChangedEventArgs;
using DocumentClosedEventArgs = Eltador.Cad.Documents.DocumentClosedEventArgs;
using DocumentOpenedEventArgs = Eltador.Cad.Documents.DocumentOpenedEventArgs;

namespace Eltador.Rhino.Plugin.Documents;

public partial class RhinoDocuments : IRhinoDocuments
{
    private readonly ILogger _logger;
    private readonly ICadDispatcher _cadDispatcher;

    /// <inheritdoc/>
    public RhinoDocument? ActiveDocument { get; private set; }

    /// <inheritdoc/>
    public RhinoDocument? LoadingDocument { get; private set; }

    public RhinoDocuments(ILogger logger, ICadDispatcher cadDispatcher)
    {
        _logger = logger;
        _cadDispatcher = cadDispatcher;

        RhinoDoc.CloseDocument += RhinoDocOnCloseDocument;
        RhinoDoc.NewDocument += RhinoDocOnNewDocument;
        RhinoDoc.BeginOpenDocument += RhinoDocOnBeginOpenDocument;
        RhinoDoc.EndOpenDocument += RhinoDocOnEndOpenDocument;
        RhinoDoc.EndSaveDocument += RhinoDocOnEndSaveDocument;
    }

    /// <inheritdoc/>
    ICadDocument? ICadDocuments.ActiveDocument => this.ActiveDocument;

    /// <inheritdoc/>
    public event EventHandler<ActiveDocumentChangedEventArgs>? ActiveDocumentChanged;

    /// <inheritdoc/>
    public ICadDocument?[] GetAllDocuments()
    {
        return this.ActiveDocument is not null
            ? new ICadDocument[] { this.ActiveDocument }
            : Array.Empty<ICadDocument>();
    }

    /// <inheritdoc />
    public event EventHandler<DocumentOpenedEventArgs>? DocumentOpening;

    /// <inheritdoc />
    public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;

    /// <inheritdoc />
    public event EventHandler<DocumentClosedEventArgs>? DocumentClosed;

    /// <inheritdoc />
    public event EventHandler<DocumentRenamedEventArgs>? DocumentRenamed;

    /// <inheritdoc />
    public event EventHandler<DocumentAccessChangedEventArgs>? DocumentAccessChanged;

    private void RhinoDocOnBeginOpenDocument(object? sender, DocumentOpenEventArgs e)
    {
        if (e.Merge)
        {
            // Merging into the current document is ignored
            return;
        }

        LoadingDocument = new RhinoDocument(e.Document);
    }
}
