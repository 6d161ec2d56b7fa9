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
    /// <inheritdoc/>
    public RhinoDocument? LoadingDocument { get; private set; }
}
