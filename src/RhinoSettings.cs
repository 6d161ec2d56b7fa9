/*
 * Raises OpenGeneralSettingsDialogRequested when the settings dialog is requested, and the task
 * completes when the event's InvokeAsync call completes.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin
{
    public class RhinoSettings : ICadSettings
    {
        public event EventHandler<AsyncEventArgs> OpenGeneralSettingsDialogRequested;

        public async Task RequestOpenSettingsDialogAsync()
        {
            await OpenGeneralSettingsDialogRequested.InvokeAsync(this, new AsyncEventArgs());
        }
    }
}
