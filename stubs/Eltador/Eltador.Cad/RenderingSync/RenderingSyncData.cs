// Stand-in for the product's live-link data (Eltador.Cad.RenderingSync): what a viewport shows, where it comes from, the export
// target and the renderer's live-update and capture settings.
using Eltador.Cad.Documents;
using Eltador.Cad.FlatWorld;
using Eltador.Cad.Views;

namespace Eltador.Cad.RenderingSync;

/// <summary>Unknown (the default) means that no export is running.</summary>
public enum ExportTarget
{
    Unknown,
    Envision,
    LiveLink,
}

public enum LiveUpdatesRestriction
{
    None,
    Disabled,
    Enabled,
}

/// <summary>The renderer's capture state; the CAD host has none to follow.</summary>
public sealed class CaptureState
{
}

public class ViewContent
{
    public IFlatWorldHandle World { get; init; }
    public Camera Camera { get; init; }
    public GlobalSectionPlanes GlobalSectionPlanes { get; init; }
    public SunPosition SunPosition { get; init; }
}

/// <summary>
/// The source a viewport shows: a whole document, or one of its named views.
/// </summary>
public class ViewportContext
{
    private ViewportContext(ICadDocument document, ICadView? view)
    {
        Document = document;
        View = view;
    }

    public ICadDocument Document { get; }
    public ICadView? View { get; }

    public static ViewportContext CreateFromDocument(ICadDocument document) => new(document, null);

    public static ViewportContext CreateFromView(ICadView view) => new(view.Document, view);
}

public class ProgressInfo
{
    public ProgressInfo(int progressPercent, string description)
    {
        ProgressPercent = progressPercent;
        Description = description;
    }

    public int ProgressPercent { get; }
    public string Description { get; }
}

public class DocumentNotRenderedException : Exception
{
    public DocumentNotRenderedException(ICadDocument document)
        : base($"The document \"{document?.Name}\" is not the one being rendered.")
    {
    }
}
