// Stand-in for the product's language setting (Eltador.Settings.ILanguageSettingProvider): the language the plug-in shows.
using System.Globalization;

namespace Eltador.Settings;

public interface ILanguageSettingProvider
{
    CultureInfo GetPluginLanguage();
}
