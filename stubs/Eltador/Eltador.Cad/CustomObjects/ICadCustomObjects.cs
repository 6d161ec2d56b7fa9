// Stand-in for the product's custom-object contract (Eltador.Cad.CustomObjects.ICadCustomObjects and its data).
using Eltador.Cad.Documents;

namespace Eltador.Cad.CustomObjects;

public interface ICadCustomObjects
{
    event EventHandler<AsyncEventArgs> OpenCustomObjectsDialogRequested;
    event EventHandler<SelectedObjectChangedEventArgs> SelectedObjectChanged;
    event EventHandler<SaveNativeObjectAsExternalDocumentRequestEventArgs> SaveNativeObjectAsExternalDocumentRequested;

    Task PlaceNewObjectAsync(CustomObject data);

    Task SetPreviewOfSelectedObjectAsync(CustomObject data);

    Task WriteSelectedObjectAsync(CustomObject data);

    Task EnterEditToolAsync();

    Task SaveNativeObjectAsExternalDocumentAsync(ICadDocument document, string nativeObjectId, string filepath);
}

public class CustomObject
{
}

public class SelectedObjectChangedEventArgs : EventArgs
{
}

public class SaveNativeObjectAsExternalDocumentRequestEventArgs : EventArgs
{
}
