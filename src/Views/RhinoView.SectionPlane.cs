/*
 * Reports a view's section plane through the dispatcher, and the result is always null.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Display;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.ExportedWorld;
using Eltador.Cad.Views;
using Rhino.DocObjects;
using Eltador.Rhino.Plugin.Documents;
using Eltador.Rhino.Plugin.Rendering;

namespace Eltador.Rhino.Plugin.Views
{
    public partial class RhinoView : ICadView
    {
        public async Task<SectionPlane> GetSectionPlaneAsync()
        {
            return await _dispatcher.InvokeAsync<SectionPlane>(() =>
            {
                // VerifyAccess runs inside the dispatched lambda, so it checks the context the
                // dispatcher runs in, not the caller's.
                VerifyAccess();
                return null;
            });
        }
    }
}
