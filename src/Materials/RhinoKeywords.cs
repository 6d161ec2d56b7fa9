/*
 * Picks a material family for a name from a fixed list of supported families, and picks preset
 * water, grass or carpet settings from keywords in the name. Each default method checks keywords
 * in a fixed order and returns the first match. When no keyword matches, it falls back to a
 * general preset.
 */
using Eltador.Cad.Materials;
using Eltador.Materials;
using Eltador.Materials.Keywords;

namespace Eltador.Rhino.Plugin.Materials
{
    public static class RhinoKeywords
    {
        /// <summary>
        /// Passed as the candidate set to GetMaterialFamily, so only these families are offered for
        /// Rhino names.
        /// </summary>
        private static readonly MaterialKeywordFamily[] SupportedMaterialFamilies =
        [
            MaterialKeywordFamily.Water,
            MaterialKeywordFamily.Grass,
            MaterialKeywordFamily.Carpet,
            MaterialKeywordFamily.Aluminium,
            MaterialKeywordFamily.Asphalt,
            MaterialKeywordFamily.Brick,
            MaterialKeywordFamily.Brass,
            MaterialKeywordFamily.Bronze,
            MaterialKeywordFamily.Concrete,
            MaterialKeywordFamily.Copper,
            MaterialKeywordFamily.Glass,
            MaterialKeywordFamily.Gold,
            MaterialKeywordFamily.Ice,
            MaterialKeywordFamily.Metal,
            MaterialKeywordFamily.Plastic,
            MaterialKeywordFamily.Silver,
            MaterialKeywordFamily.Steel,
            MaterialKeywordFamily.Titanium,
        ];
        
        public static MaterialKeywordFamily GetFamily(string name)
        {
            return MaterialKeywords.GetMaterialFamily(name, SupportedMaterialFamilies);
        }
        
        public static WaterMaterial GetWaterDefault(string name)
        {
            // Ocean is tested before River, so a name matching both gets the ocean preset.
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
        
        public static GrassSettings GetGrassDefault(string name)
        {
            // Short wins over Tall and Wild because it is tested first; a name matching only Tall
            // and Wild gets the tall settings.
            if (MaterialKeywords.Matches(name, MaterialKeyword.Short))
            {
                return GrassSettingsKeywordsDefaults.ShortGrassSettings;
            }

            if (MaterialKeywords.Matches(name, MaterialKeyword.Tall))
            {
                return GrassSettingsKeywordsDefaults.TallGrassSettings;
            }

            if (MaterialKeywords.Matches(name, MaterialKeyword.Wild))
            {
                return GrassSettingsKeywordsDefaults.WildGrassSettings;
            }
            
            return GrassSettingsKeywordsDefaults.DefaultSettings;
        }

        public static CarpetSettings GetCarpetDefault(string name)
        {
            // Only the Long keyword selects a non-default carpet preset.
            if (MaterialKeywords.Matches(name, MaterialKeyword.Long))
            {
                return CarpetSettingsKeywordsDefaults.LongCarpetSettings;
            }

            return CarpetSettingsKeywordsDefaults.DefaultCarpetSettings;
        }
    }
}
