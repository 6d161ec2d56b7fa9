// Stand-in for the product's old version service contract (Eltador.IProductVersionReader): tells the running product version, which the old root ToolbarDeployment compares with the one it stored.
namespace Eltador;

public interface IProductVersionReader
{
    string ReadVersion();
}
