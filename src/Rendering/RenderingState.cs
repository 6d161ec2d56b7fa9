/*
 * An immutable snapshot of the rendering session. Its properties are init-only, so a change means
 * copying it with a with expression and assigning the copy to the provider.
 */
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Rhino.Plugin.RenderingSync;

namespace Eltador.Rhino.Plugin.Rendering;

public sealed record RenderingState
{
    #region Public Properties

    public bool IsRunning { get; init; }

    public bool IsCapturing { get; init; }

    public bool IsCameraSyncEnabled { get; init; }

    public bool AreLiveUpdatesRequested { get; init; }

    public bool AreLiveUpdatesPossible { get; init; }

    public bool AreLiveUpdatesEnforced { get; init; }

    /// <summary>
    /// Enforcement alone is enough; otherwise updates must be both possible and requested.
    /// </summary>
    public bool AreLiveUpdatesEnabled => AreLiveUpdatesEnforced || (AreLiveUpdatesPossible && AreLiveUpdatesRequested);

    public ICadDocument? RenderedDocument { get; init; }

    public ILiveViewport? LiveViewport { get; init; }

    public RhinoRenderingSession? Session { get; init; }

    #endregion Public Properties
}
