// Stand-in for the product's language setting (Eltador.Settings.LanguageSettingProvider): follows the user's UI language.
using System.Globalization;

namespace Eltador.Settings;

public class LanguageSettingProvider : ILanguageSettingProvider
{
    /// <summary>The user's UI language; LanguageManager.SetLanguage maps it to a supported one.</summary>
    public CultureInfo GetPluginLanguage() => CultureInfo.CurrentUICulture;
}
