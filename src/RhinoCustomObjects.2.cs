using System;
using System.Threading.Tasks;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;

namespace Eltador.Rhino.Plugin
{
    public class RhinoCustomObjects : ICadCustomObjects
    {
        public event EventHandler<AsyncEventArgs> OpenCustomObjectsDialogRequested;
        public event EventHandler<SelectedObjectChangedEventArgs> SelectedObjectChanged;
        public event EventHandler<SaveNativeObjectAsExternalDocumentRequestEventArgs> SaveNativeObjectAsExternalDocumentRequested;

        public Task PlaceNewObjectAsync(CustomObject data)
        {
            throw new NotSupportedException();
        }

        public Task SetPreviewOfSelectedObjectAsync(CustomObject data)
        {
            throw new NotSupportedException();
        }

        public Task WriteSelectedObjectAsync(CustomObject data)
        {
            throw new NotSupportedException();
        }

        public Task EnterEditToolAsync()
        {
            throw new NotSupportedException();
        }

        public Task SaveNativeObjectAsExternalDocumentAsync(ICadDocument document, string nativeObjectId, string filepath)
        {
            throw new NotSupportedException();
        }
    }
}
