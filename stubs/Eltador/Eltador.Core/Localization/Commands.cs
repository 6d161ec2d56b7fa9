// Stand-in for the product's command strings (Eltador.Localization.Commands): English texts of the plug-in's commands and toolbar.
using System.Globalization;

namespace Eltador.Localization;

public static class Commands
{
    /// <summary>The language the texts are given in.</summary>
    public static CultureInfo Culture => LanguageManager.CurrentLanguage;

    public static string Start_Title => "Start Eltador";
    public static string Start_HelpText => "Starts Eltador and shows the active Rhino view in it.";
    public static string Start_Progress_GeometryMaterials_Name => "Exporting geometry and materials...";
    public static string Start_Progress_Complete_Name => "Export complete";

    public static string EnvisionLiveLink_Start_Title => "Start Envision Live Link";
    public static string EnvisionLiveLink_Start_HelpText => "Starts the live link to Envision and shows the active Rhino view in it.";
    public static string EnvisionLiveLink_Start_Error_Title => "Envision Live Link not started";
    public static string EnvisionLiveLink_EltadorRunning_Disabled_HelpText => "Envision Live Link cannot start while Eltador is running. Close Eltador first.";
    public static string Eltador_EnvisionLiveLinkRunning_Disabled_HelpText => "Eltador cannot start while Envision Live Link is running. Stop the live link first.";
    public static string Shared_EltadorNotStarted_Title => "Eltador not started";
    public static string Shared_GenericError_Title => "Error";

    /// <summary>Fills {0} of the live-update and camera-sync help texts when either renderer may be running.</summary>
    public static string ExportTarget_OrStringPlaceholder => "Eltador or Envision";

    public static string LiveUpdates_Title => "Live Updates";
    /// <summary>{0}: the renderer's name.</summary>
    public static string LiveUpdates_HelpText => "Switches live updates on or off: while on, changes in Rhino are sent to {0} as you make them.";
    public static string LiveUpdates_SwitchedOn => "Live updates switched on.";
    public static string LiveUpdates_SwitchedOff => "Live updates switched off.";

    public static string CameraSync_Title => "Camera Sync";
    /// <summary>{0}: the renderer's name; {1}: the host's brand name.</summary>
    public static string CameraSync_HelpText => "Switches camera sync on or off: while on, the camera in {0} follows the active {1} viewport.";

    public static string ActiveDocument_Title => "Render Active Document";
    public static string ActiveDocument_HelpText => "Shows the active Rhino document in Eltador.";
    public static string ActiveDocument_RequireOpenDocumentAndRenderer => "An open document and a running Eltador are needed for this command.";

    public static string AssetLibrary_Title => "Asset Library";
    /// <summary>{0}: the host's brand name.</summary>
    public static string AssetLibrary_HelpText => "Opens the Eltador asset library to place assets in {0}.";

    public static string MaterialLibrary_Title => "Material Library";
    public static string MaterialLibrary_HelpText => "Opens the Eltador material library.";

    public static string MaterialEditor_Title => "Material Editor";
    public static string MaterialEditor_HelpText => "Opens the Eltador material editor for the selected material.";

    public static string UploadManagement_Title => "Upload Management";
    public static string UploadManagement_HelpText => "Opens the management of your uploaded panoramas and videos.";

    public static string GeneralSettings_Title => "Settings";
    public static string GeneralSettings_HelpText => "Opens the Eltador settings.";

    public static string Feedback_HelpText => "Sends feedback or a problem report to the Eltador team.";

    public static string About_Title => "About";
    public static string About_HelpText => "Shows the version and licence information of Eltador.";

    public static string UserArea_Title => "User Area";
    public static string UserArea_HelpText => "Opens your Eltador user area.";
}
