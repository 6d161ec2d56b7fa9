// Stand-in for the product's icon names (Eltador.IO.IconFilename): the toolbar icons' file names in the resources folder.
namespace Eltador.IO;

public sealed class IconFilename
{
    private IconFilename(string baseName)
    {
        LightModeFilename = baseName + ".png";
    }

    /// <summary>The PNG for light themes; an SVG of the same base name lies beside it.</summary>
    public string LightModeFilename { get; }

    public static IconFilename Eltador { get; } = new("eltador_icon");
    public static IconFilename EltadorStart { get; } = new("start");
    public static IconFilename EnvisionLiveLinkStart { get; } = new("envision_live_link_start");
    public static IconFilename LiveUpdates { get; } = new("live_updates");
    public static IconFilename CameraSync { get; } = new("synch_camera");
    public static IconFilename ActiveDocument { get; } = new("active_document");
    public static IconFilename AssetLibrary { get; } = new("asset_library");
    public static IconFilename MaterialLibrary { get; } = new("material_library");
    public static IconFilename MaterialEditor { get; } = new("material_editor");
    public static IconFilename UploadManagement { get; } = new("upload_management");
    public static IconFilename Settings { get; } = new("settings");
    public static IconFilename Feedback { get; } = new("feedback");
    public static IconFilename About { get; } = new("about");
    public static IconFilename UserArea { get; } = new("user_area");
}
