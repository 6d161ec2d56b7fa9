/*
 * Raises OpenUploadManagementDialogRequested when the upload management dialog is requested, and
 * the task completes when the event's InvokeAsync call completes.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin
{
    public class RhinoUploadManagement : ICadUploadManagement
    {
        public event EventHandler<AsyncEventArgs> OpenUploadManagementDialogRequested;

        public async Task RequestOpenUploadManagementDialogAsync()
        {
            await OpenUploadManagementDialogRequested.InvokeAsync(this, new AsyncEventArgs());
        }
    }
}
