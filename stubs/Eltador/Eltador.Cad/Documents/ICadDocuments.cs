// Stand-in for the product's document contract (Eltador.Cad.Documents.ICadDocument, ICadDocuments and their events).
namespace Eltador.Cad.Documents;

public interface ICadDocument
{
    string Name { get; }

    string Filepath { get; }

    bool SupportsEmbeddedData { get; }

    bool IsAccessible { get; }

    bool IsClosed { get; }
}

public interface ICadDocuments
{
    ICadDocument ActiveDocument { get; }

    ICadDocument[] GetAllDocuments();

    event EventHandler<ActiveDocumentChangedEventArgs> ActiveDocumentChanged;
    event EventHandler<DocumentOpenedEventArgs> DocumentOpened;
    event EventHandler<DocumentClosedEventArgs> DocumentClosed;
    event EventHandler<DocumentRenamedEventArgs> DocumentRenamed;
    event EventHandler<DocumentAccessChangedEventArgs> DocumentAccessChanged;
}

public class ActiveDocumentChangedEventArgs : EventArgs
{
    public ICadDocument ActiveDocument { get; init; }
}

public class DocumentOpenedEventArgs : EventArgs
{
    public ICadDocument Document { get; init; }
}

public class DocumentClosedEventArgs : EventArgs
{
    public ICadDocument Document { get; init; }
}

public class DocumentRenamedEventArgs : EventArgs
{
    public ICadDocument Document { get; init; }
}

public class DocumentAccessChangedEventArgs : EventArgs
{
    public ICadDocument Document { get; init; }
}

public class DocumentClosedException : Exception
{
    public DocumentClosedException(ICadDocument document)
        : base($"The document {document.Name} is closed.")
    {
    }
}
