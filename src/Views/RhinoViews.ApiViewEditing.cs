/*
 * Declares that views can be edited through the API. Raises ViewChanged for a renamed view with
 * the view and its old name, awaiting the event's InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eltador.Cad;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;
using Eltador.Rhino.Plugin.Documents;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Views
{
    public partial class RhinoViews : IRhinoViews, ICadViews
    {
        public bool SupportsApiViewEditing => true;

        public async Task FireRenameAsync(RhinoView view, string oldName)
        {
            await ViewChanged.InvokeAsync(this, new ViewChangedEventArgs{View = view, OldName = oldName});
        }
    }
}
