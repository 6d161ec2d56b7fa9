// Stand-in for the product's host version record (Eltador.CadVersion): major and minor, shown as "8.12".
namespace Eltador;

public record CadVersion(int Major, int Minor)
{
    public virtual string ToSemanticString() => GetTwoDigitString();

    public virtual string ToInformationalString() => ToSemanticString();

    protected string GetTwoDigitString() => $"{Major}.{Minor}";
}
