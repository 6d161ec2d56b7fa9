// Stand-in for the product's old licence-state data (Eltador.Cad.LicenseState): only named as the parameter type of the old root RhinoLicense's empty ConfigureLicenseState.
namespace Eltador.Cad;

public sealed class LicenseState
{
}
