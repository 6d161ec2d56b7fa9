// Stand-in for the product's embedded data items (Eltador.Cad.EmbeddedData.DataObject, DataObjectIdentifier): a text stored
// under an id and a scope ("" for unscoped data).
namespace Eltador.Cad.EmbeddedData;

public class DataObject
{
    public DataObject(DataObjectIdentifier identifier, string data)
    {
        Identifier = identifier;
        Data = data;
    }

    public DataObjectIdentifier Identifier { get; }

    public string Data { get; }
}

public sealed record DataObjectIdentifier
{
    public DataObjectIdentifier(Guid id, string scope)
    {
        Id = id;
        Scope = scope ?? string.Empty;
    }

    public Guid Id { get; }

    public string Scope { get; }

    /// <summary>The document the data lies in, where a caller names it with the identifier.</summary>
    public Documents.ICadDocument? Document { get; init; }

    public static implicit operator DataObjectIdentifier((Guid id, string scope) key) => new(key.id, key.scope);
}
