using Eltador.Cad;
using Eltador.Localization;

namespace Eltador.Rhino.Plugin
{
    public class RhinoConfiguration : ICadConfiguration
    {
        public bool HasRpcSupport => false;

        public bool IsBimSupported => false;

        public string NameForViews => Localization.Rhino.View_Name;

        public bool AllowCadInputDuringExport => false;
    }
}
