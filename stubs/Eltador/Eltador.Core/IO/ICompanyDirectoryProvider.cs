// Stand-in for the product's company-folder service (Eltador.IO.ICompanyDirectoryProvider); the plug-in only registers it.
namespace Eltador.IO;

public interface ICompanyDirectoryProvider
{
}
