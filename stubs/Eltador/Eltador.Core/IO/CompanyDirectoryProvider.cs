// Stand-in for the product's company-folder service (Eltador.IO.CompanyDirectoryProvider); the plug-in only registers it.
namespace Eltador.IO;

public class CompanyDirectoryProvider : ICompanyDirectoryProvider
{
}
