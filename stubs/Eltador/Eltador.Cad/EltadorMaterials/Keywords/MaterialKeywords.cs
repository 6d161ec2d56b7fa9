// Stand-in for the product's keyword matching (Eltador.Materials.Keywords.MaterialKeywords): finds keywords among the words of a
// material name ("Grass_Tall", "OceanWater", "brushed steel") and the family a name belongs to.
namespace Eltador.Materials.Keywords;

public static class MaterialKeywords
{
    private const string FamilySuffix = "Family";

    /// <summary>
    /// Returns the group of the first supported family whose keyword is in the name: water, grass and
    /// carpet keywords give their family, metals give MetalFamily, glass and ice give FrostedGlassFamily,
    /// other keywords give themselves. A name without any supported keyword gives None.
    /// </summary>
    public static MaterialKeywordFamily GetMaterialFamily(string name, MaterialKeywordFamily[] supported)
    {
        var words = SplitWords(name);
        foreach (var family in supported)
        {
            if (ContainsKeyword(words, KeywordOf(family)))
            {
                return GroupOf(family);
            }
        }

        return MaterialKeywordFamily.None;
    }

    public static bool Matches(string name, MaterialKeyword keyword)
    {
        return ContainsKeyword(SplitWords(name), keyword.ToString());
    }

    private static string KeywordOf(MaterialKeywordFamily family)
    {
        var text = family.ToString();
        return text.EndsWith(FamilySuffix, StringComparison.Ordinal) ? text.Substring(0, text.Length - FamilySuffix.Length) : text;
    }

    private static MaterialKeywordFamily GroupOf(MaterialKeywordFamily family)
    {
        switch (family)
        {
            case MaterialKeywordFamily.Water:
                return MaterialKeywordFamily.WaterFamily;
            case MaterialKeywordFamily.Grass:
                return MaterialKeywordFamily.GrassFamily;
            case MaterialKeywordFamily.Carpet:
                return MaterialKeywordFamily.CarpetFamily;
            case MaterialKeywordFamily.Aluminium:
            case MaterialKeywordFamily.Brass:
            case MaterialKeywordFamily.Bronze:
            case MaterialKeywordFamily.Copper:
            case MaterialKeywordFamily.Gold:
            case MaterialKeywordFamily.Metal:
            case MaterialKeywordFamily.Silver:
            case MaterialKeywordFamily.Steel:
            case MaterialKeywordFamily.Titanium:
                return MaterialKeywordFamily.MetalFamily;
            case MaterialKeywordFamily.Glass:
            case MaterialKeywordFamily.Ice:
                return MaterialKeywordFamily.FrostedGlassFamily;
            default:
                return family;
        }
    }

    /// <summary>
    /// True when the keyword's own words ("FrostedGlass" is "frosted", "glass") follow each other in
    /// the name; a plural "s" on the last word still matches.
    /// </summary>
    private static bool ContainsKeyword(List<string> words, string keyword)
    {
        var keywordWords = SplitWords(keyword);
        if (keywordWords.Count == 0)
        {
            return false;
        }

        for (var start = 0; start + keywordWords.Count <= words.Count; start++)
        {
            var isMatch = true;
            for (var i = 0; i < keywordWords.Count && isMatch; i++)
            {
                var word = words[start + i];
                var expected = keywordWords[i];
                var isLast = i == keywordWords.Count - 1;
                isMatch = word == expected || (isLast && word == expected + "s");
            }

            if (isMatch)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Lower-case words, split at every character that is no letter or digit and where a lower-case
    /// letter is followed by an upper-case one.
    /// </summary>
    private static List<string> SplitWords(string name)
    {
        var words = new List<string>();
        if (string.IsNullOrEmpty(name))
        {
            return words;
        }

        var current = new System.Text.StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            var startsNewWord = !char.IsLetterOrDigit(c) || (i > 0 && char.IsLower(name[i - 1]) && char.IsUpper(c));
            if (startsNewWord && current.Length > 0)
            {
                words.Add(current.ToString());
                current.Clear();
            }

            if (char.IsLetterOrDigit(c))
            {
                current.Append(char.ToLowerInvariant(c));
            }
        }

        if (current.Length > 0)
        {
            words.Add(current.ToString());
        }

        return words;
    }
}

public enum MaterialKeyword
{
    Ocean,
    River,
    Short,
    Tall,
    Wild,
    Long,
}
