/*
 * Adds the Debug service to RhinoCad as a property that the Unity container fills in through its
 * Dependency attribute.
 */
using Eltador.Cad;
using Eltador.Cad.Assets;
using Eltador.Cad.CustomObjects;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Cad.Materials;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Sounds;
using Eltador.Cad.SiteLocations;
using Eltador.Cad.Views;
using Unity;

namespace Eltador.Rhino.Plugin
{
    public partial class RhinoCad : ICad
    {
        [Dependency]
        public ICadDebug Debug { get; set; }
    }
}
