/*
 * Raises OpenFeedbackDialogRequested when the feedback dialog is requested, and the returned task
 * completes when the event's InvokeAsync call completes.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin
{
    public class RhinoFeedbackDialog : ICadFeedbackDialog
    {
        public event EventHandler<AsyncEventArgs> OpenFeedbackDialogRequested;

        public async Task RequestOpenFeedbackDialogAsync()
        {
            await OpenFeedbackDialogRequested.InvokeAsync(this, new AsyncEventArgs());
        }
    }
}
