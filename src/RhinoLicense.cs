/*
 * Declares the store and user-area request events, but only the user-area request raises one here,
 * awaited through InvokeAsync. ConfigureLicenseState ignores its argument.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Localization;

namespace Eltador.Rhino.Plugin
{
    public class RhinoLicense : ICadLicense
    {
        public event EventHandler<AsyncEventArgs> OpenEltadorStoreRequested;
        public event EventHandler<AsyncEventArgs> OpenUserAreaRequested;

        public void ConfigureLicenseState(LicenseState licenseState)
        {
        }

        public async Task RequestOpenUserAreaDialogAsync()
        {
            await OpenUserAreaRequested.InvokeAsync(this, new AsyncEventArgs());
        }
    }
}
