// Stand-in for the product's view contract (Eltador.Cad.Views.ICadViews, ICadView and their data): the named views of a
// host document, which the renderer lists, reads, edits and creates.
using Eltador.Cad.Documents;
using Eltador.Cad.FlatWorld;

namespace Eltador.Cad.Views;

public interface ICadViews
{
    Task<ICadView[]> GetAllViewsAsync(ICadDocument document);

    Task<bool> CanCreateViewAsync(ICadDocument document, ProjectionState projectionState);

    Task CreateViewAsync(ViewportSnapshot viewportSnapshot, string viewName);

    Task<ViewNameValidationResult> ValidateViewNameAsync(string name);

    event EventHandler<ViewAddedEventArgs> ViewAdded;
    event EventHandler<ViewRemovedEventArgs> ViewRemoved;
    event EventHandler<ViewChangedEventArgs> ViewChanged;
    event EventHandler<OpenViewPanelRequestedEventArgs> OpenViewPanelRequested;
}

public interface ICadView
{
    ICadDocument Document { get; }

    string Name { get; }

    Task<ViewProperty[]> GetLockedPropertiesAsync();

    Task<(ViewProperty Property, ViewPropertySetResult)[]> SetAsync(ViewProperties viewProperties);

    Task<Camera> GetCameraAsync();

    Task<SunPosition> GetSunPositionAsync();

    Task<IFlatWorldHandle> ExportWorldAsync(IExportProgress exportProgress);

    Task<ViewSectionPlanes> GetViewSectionPlanesAsync();
}

/// <summary>Progress sink a renderer may hand to <see cref="ICadView.ExportWorldAsync"/>.</summary>
public interface IExportProgress
{
}

public enum ProjectionState
{
    Perspective,
    Orthogonal
}

public class ViewportSnapshot
{
    public ICadDocument Document { get; init; }

    public Camera Camera { get; init; }
}

public class ViewProperties
{
    /// <summary>Null leaves the name unchanged.</summary>
    public string Name { get; init; }

    /// <summary>Null leaves the camera unchanged.</summary>
    public Camera Camera { get; init; }

    public SunPosition SunPosition { get; init; }
}

public enum ViewProperty
{
    Name,
    Position,
    Orientation,
    Sun
}

public enum ViewPropertySetResult
{
    SetOk,
    Error,
    PropertyIgnored,
    Unlock
}

public class ViewNameValidationResult
{
    public bool IsNameValid { get; init; }

    public string ErrorMessage { get; init; }
}

public class ViewAddedEventArgs : EventArgs
{
    public ICadView View { get; init; }
}

public class ViewRemovedEventArgs : EventArgs
{
    public ICadView View { get; init; }
}

public class ViewChangedEventArgs : AsyncEventArgs
{
    public ICadView View { get; init; }

    public string OldName { get; init; }
}

public class OpenViewPanelRequestedEventArgs : AsyncEventArgs
{
}
