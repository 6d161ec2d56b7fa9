using System.IO;
using Eltador.Base.Contracts;
using Eltador.Cad.Documents;
using Eltador.Rhino.Plugin.EmbeddedData;
using JetBrains.Annotations;
using Rhino;

namespace Eltador.Rhino.Plugin.Documents;

/// <summary>
/// A Rhino document that can be used by features in the main Eltador Cad Integration.
/// </summary>
public class RhinoDocument : ICadDocument
{
    public RhinoDocument([NotNull] RhinoDoc document) => Document = document;

    /// <summary>
    /// The underlying <see cref="RhinoDoc"/>.
    /// </summary>
    [NotNull]
    public RhinoDoc Document { get; }

    /// <inheritdoc/>
    public string Name { get; private set; } = null!;

    /// <inheritdoc/>
    public string Filepath { get; private set; } = null!;

    /// <inheritdoc/>
    public bool SupportsEmbeddedData => true;

    /// <inheritdoc/>
    public bool IsAccessible => true;

    public RhinoEmbeddedDataForDocument EmbeddedData { get; } = new RhinoEmbeddedDataForDocument();

    /// <inheritdoc/>
    public bool IsClosed { get; private set; }

    public void Close()
    {
        IsClosed = true;
        EmbeddedData.Dispose();
    }

    public void UpdateFilepath()
    {
        if (Document.Path == null)
        {
            Name = Localization.Miscellaneous.Untitled_Name;
            Filepath = null!;
        }
        else
        {
            Name = Path.GetFileNameWithoutExtension(Document.Path);
            Filepath = Document.Path;
        }
    }

    public void VerifyAccess()
    {
        // Rhino doesn't support document access 
        if (IsClosed)
        {
            throw new DocumentClosedException(this);
        }
    }
}
