using Eltador.Cad.Materials;
using Eltador.Materials;

namespace Eltador.Rhino.Plugin.Materials
{
    public static class RhinoKeywords
    {
        private static readonly MaterialKeywordFamily[] SupportedMaterialFamilies =
        {
            MaterialKeywordFamilies.Standard,
            MaterialKeywordFamilies.Daylight,
            MaterialKeywordFamilies.Lights
        };

        public static MaterialKeywordFamily GetFamily(string name)
        {
            return MaterialKeywords.GetMaterialFamily(name, SupportedMaterialFamilies);
        }
        
        public static WaterMaterial GetWaterDefault(string name)
        {
            if (MaterialKeywords.Matches(name, MaterialKeyword.Ocean))
            {
                return MaterialKeywordConstants.OceanMaterial;
            }

            if (MaterialKeywords.Matches(name, MaterialKeyword.River))
            {
                return MaterialKeywordConstants.RiverMaterial;
            }

            return MaterialKeywordConstants.WaterMaterial;
        }

        public static StrawSettings GetGrassDefault(string name)
        {
            if (MaterialKeywords.Matches(name, MaterialKeyword.ShortGrass)) 
                return MaterialKeywordConstants.ShortGrassStrawSettings;

            if (MaterialKeywords.Matches(name, MaterialKeyword.TallGrass)) 
                return MaterialKeywordConstants.TallGrassStrawSettings;

            if (MaterialKeywords.Matches(name, MaterialKeyword.WildGrass))
                return MaterialKeywordConstants.WildGrassStrawSettings;

            return MaterialKeywordConstants.GrassStrawSettings;
        }

        public static StrawSettings GetCarpetDefault(string name)
        {
            if (MaterialKeywords.Matches(name, MaterialKeyword.LongCarpet)) 
                return MaterialKeywordConstants.LongCarpetStrawSettings;

            return MaterialKeywordConstants.CarpetStrawSettings;
        }
    }
}
