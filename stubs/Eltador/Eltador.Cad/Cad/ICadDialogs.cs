// Stand-in for the product's dialog contracts (Eltador.Cad.ICadLicense, ICadSettings, ICadFeedbackDialog, ICadAboutDialog,
// ICadUploadManagement): each request raises an event that the renderer answers by opening its dialog.
namespace Eltador.Cad;

public interface ICadLicense
{
    event EventHandler<AsyncEventArgs> OpenEltadorStoreRequested;
    event EventHandler<AsyncEventArgs> OpenUserAreaRequested;

    Task RequestOpenUserAreaDialogAsync();
}

public interface ICadSettings
{
    event EventHandler<AsyncEventArgs> OpenGeneralSettingsDialogRequested;

    Task RequestOpenSettingsDialogAsync();
}

public interface ICadFeedbackDialog
{
    event EventHandler<AsyncEventArgs> OpenFeedbackDialogRequested;

    Task RequestOpenFeedbackDialogAsync();
}

public interface ICadAboutDialog
{
    event EventHandler<AsyncEventArgs> OpenAboutDialogRequested;

    Task RequestOpenAboutDialogAsync();
}

public interface ICadUploadManagement
{
    event EventHandler<AsyncEventArgs> OpenUploadManagementDialogRequested;

    Task RequestOpenUploadManagementDialogAsync();
}
