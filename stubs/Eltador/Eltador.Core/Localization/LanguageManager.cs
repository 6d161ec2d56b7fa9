// Stand-in for the product's language switch (Eltador.Localization.LanguageManager): the language of the string classes.
using System.Globalization;

namespace Eltador.Localization;

public static class LanguageManager
{
    // The string classes carry English texts only; the last entry is the assemblies' default language.
    private static readonly CultureInfo[] SupportedLanguages = { new CultureInfo("en-US") };

    public static CultureInfo CurrentLanguage { get; private set; } = SupportedLanguages[SupportedLanguages.Length - 1];

    public static CultureInfo[] GetSupportedLanguages() => (CultureInfo[])SupportedLanguages.Clone();

    /// <summary>
    /// Switches to <paramref name="language"/> if it is supported, else to a supported language of the same
    /// neutral language (de-AT → de-DE), else to the default language.
    /// </summary>
    public static void SetLanguage(CultureInfo language)
    {
        CurrentLanguage =
            SupportedLanguages.FirstOrDefault(l => l.Equals(language))
            ?? SupportedLanguages.FirstOrDefault(l => l.TwoLetterISOLanguageName == language?.TwoLetterISOLanguageName)
            ?? SupportedLanguages[SupportedLanguages.Length - 1];
    }
}
