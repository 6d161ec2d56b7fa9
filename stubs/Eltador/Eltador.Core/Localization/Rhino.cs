// Stand-in for the product's Rhino strings (Eltador.Localization.Rhino): English texts shown inside Rhino.
namespace Eltador.Localization;

public static class Rhino
{
    /// <summary>What the host calls the views the plug-in offers: Rhino's named views.</summary>
    public static string View_Name => "Named Views";

    public static string RenderMaterial_HelpText => "An Eltador material, rendered the same way in Rhino and in Eltador.";
    public static string RenderMaterial_Unnamed_Name => "Unnamed material";

    /// <summary>{0}: the material's name.</summary>
    public static string MaterialEditor_UndoStep_Name => "Edit material {0}";
    /// <summary>{0}: the material's name.</summary>
    public static string MaterialEditor_Import_UndoStep_Name => "Import material {0}";

    public static string Assets_Placement_Baseplane => "Place on construction plane";
    public static string Assets_Placement_Surface => "Place on surface";
    /// <summary>{0}: the asset's name.</summary>
    public static string AssetPlacement_Creating_HelpText => "Placing asset {0}";
    public static string AssetPlacement_TargetPoint_HelpText => "Pick the point to place the asset at";
}
