/*
 * Immutable snapshot of a rendering session: export target, camera sync, live-update flags, the
 * rendered document, its viewport and the session. Because the properties are init-only, a change
 * produces a new record, and RenderingStateChangedEventArgs passes the old and new snapshots
 * together.
 */
using System;
using Eltador.Cad.Documents;
using Eltador.Cad.RenderingSync;
using Eltador.Cad.Views;

namespace Eltador.Rhino.Plugin.RenderingSync;

public sealed record RenderingState
{
    #region State State Machine Properties

    public ExportTarget ExportTarget { get; init; } = ExportTarget.Unknown;

    /// <summary>
    /// Any target other than Unknown counts as running.
    /// </summary>
    public bool IsRunning => ExportTarget != ExportTarget.Unknown;

    public bool IsCameraSyncEnabled { get; init; }

    public bool AreLiveUpdatesRequested { get; init; }

    public bool AreLiveUpdatesPossible { get; init; }

    public bool AreLiveUpdatesEnforced { get; init; }

    /// <summary>
    /// Enforcement overrides the other flags; otherwise updates need to be both possible and
    /// requested, so requested but not possible gives false.
    /// </summary>
    public bool AreLiveUpdatesEnabled => AreLiveUpdatesEnforced || (AreLiveUpdatesPossible && AreLiveUpdatesRequested);

    #endregion State State Machine Properties

    #region Viewport Properties

    public ICadDocument? RenderedDocument { get; init; }

    public ISynchronizedLiveViewport? LiveViewport { get; init; }

    public ICadView? ReportedView { get; init; }

    public int CurrentDocumentIndex { get; init; }

    #endregion Viewport Properties

    #region Rendering Properties

    public IRhinoRenderingSession? Session { get; init; }

    #endregion Rendering Properties
}

public class RenderingStateChangedEventArgs : EventArgs
{
    public RenderingState OldState { get; }
    public RenderingState NewState { get; }

    public RenderingStateChangedEventArgs(RenderingState oldState, RenderingState newState)
    {
        OldState = oldState;
        NewState = newState;
    }
}
