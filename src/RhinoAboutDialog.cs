/*
 * Raises OpenAboutDialogRequested when the about dialog is requested, and the task completes when
 * the event's InvokeAsync call completes.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin
{
    public class RhinoAboutDialog : ICadAboutDialog
    {
        public event EventHandler<AsyncEventArgs> OpenAboutDialogRequested;

        public async Task RequestOpenAboutDialogAsync()
        {
            await OpenAboutDialogRequested.InvokeAsync(this, new AsyncEventArgs());
        }
    }
}
