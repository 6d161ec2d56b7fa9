/*
 * Builds the Rhino UI XML for the add-in's toolbar. For each supported language it switches the
 * global language, builds the button macros from localized resources, and writes one tool_bar
 * element for that language. Each macro is collected along the way and written later into a single
 * macros section. Only the default language's image macros, plus the toolbar icon, go into the
 * icon section. That section holds inline SVGs for Rhino 8 and later, or PNG sprite sheets at 16,
 * 24 and 32 pixels for older versions. All ids are MD5-derived guids of fixed strings, so
 * regenerating the file gives the same ids. The language that was active before the build is
 * restored at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Localization = Eltador.Localization;
using Eltador.ExtensionMethods;
using Eltador.Localization;
using SkiaSharp;
using Eltador.IO;
using Path = System.IO.Path;

namespace Eltador.Rhino.Plugin.UserInterface
{
    public class ToolbarGenerator
    {
        /// <summary>
        /// Fixed guid written on the RhinoUI root element.
        /// </summary>
        private static readonly Guid RhinoUiGuid = System.Guid.Parse("e32deab7-08fc-43b2-8a5b-e9178af2b40b");
        /// <summary>
        /// The default-language toolbar uses this fixed guid. Toolbars for other languages get
        /// guids derived from their culture names.
        /// </summary>
        private const string ToolBarAssemblyLanguageGuid = "4d56ab9e-4287-48f5-ba0e-e3d544e7564b";
        /// <summary>
        /// Its CommandName is null, so GenerateMacros skips it. It only supplies the toolbar's
        /// bitmap_id and one image.
        /// </summary>
        private static readonly Macro ToolbarIconMacro = new(null, "Icon", "Icon", IconFilename.Eltador.LightModeFilename);

        private readonly bool _isMacOs;
        private readonly bool _isWindows;
        private readonly int _rhinoMajorVersion;

        public ToolbarGenerator(int rhinoMajorVersion, bool isMacOs)
        {
            _rhinoMajorVersion = rhinoMajorVersion;
            _isMacOs = isMacOs;
            _isWindows = !_isMacOs;
        }

        public XmlDocument GenerateXmlToolbar()
        {
            var xmlDocument = new XmlDocument();
            var declaration = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDocument.InsertBefore(declaration, xmlDocument.DocumentElement);

            var rhinoElement = GenerateBaseRhinoElement(xmlDocument);

            // Captured because GenerateToolbars calls SetLanguage for every language, which leaves
            // the last language in the loop active.
            var currentLanguage = LanguageManager.CurrentLanguage;
            var allMacros = new List<Macro>();
            var languages = LanguageManager.GetSupportedLanguages();
            // The last element of the unsorted array is taken as the default. This must happen
            // before the sort on the next line reorders the array.
            var assemblyDefaultLanguage = languages[languages.Length - 1];
            // Sorting by culture name sets the order of the toolbars, for example "de-DE" before
            // "en-US".
            languages = languages.OrderBy(x => x.Name).ToArray();

            var toolbarsElement = GenerateToolbars(xmlDocument, languages, allMacros, assemblyDefaultLanguage, out var imageMacros);
            rhinoElement.AppendChild(toolbarsElement);

            // Adding the toolbar icon after the button images makes it the last index in each
            // sprite sheet. It must be added before GenerateBitmaps runs.
            imageMacros.Add(ToolbarIconMacro);
            var macrosElement = GenerateMacros(xmlDocument, allMacros);
            rhinoElement.AppendChild(macrosElement);

            var bitmapsElement = GenerateBitmaps(xmlDocument, imageMacros);
            rhinoElement.AppendChild(bitmapsElement);

            xmlDocument.AppendChild(rhinoElement);

            Localization.LanguageManager.SetLanguage(currentLanguage);
            return xmlDocument;
        }

        /// <summary>
        /// Generate the top level RhinoUI element.
        /// </summary>
        private XmlElement GenerateBaseRhinoElement(XmlDocument xmlDocument)
        {
            var element = xmlDocument.CreateElement(string.Empty, "RhinoUI", string.Empty);
            // The default_language_id matches the locale_1033 element that
            // GenerateElementWithLocale uses for every text.
            return element.SetAttributes(
                ("major_ver", "3"),
                ("minor_ver", "0"),
                ("guid", RhinoUiGuid.ToString()),
                ("localize", "false"),
                ("default_language_id", "1033"),
                ("dpi_scale", "100"));
        }

        /// <summary>
        /// Generates the toolbar and its buttons with localized texts for all provided languages
        /// </summary>
        /// <param name="xmlDocument">XmlDocument instance</param>
        /// <param name="languages">languages for localization in the toolbar</param>
        /// <param name="allMacros">Container for all macros (excluding localized icons)</param>
        /// <param name="assemblyDefaultLanguage">assembly's default language</param>
        /// <param name="imageMacros">Container for all localized macros (containing localized icons)</param>
        private XmlElement GenerateToolbars(XmlDocument xmlDocument, CultureInfo[] languages, List<Macro> allMacros, CultureInfo assemblyDefaultLanguage, out List<Macro> imageMacros)
        {
            // Assigned up front so the out parameter is set even when the language array is empty.
            imageMacros = [];
            var rhinoToolBarElement = xmlDocument.CreateElement("tool_bars");
            foreach (var language in languages)
            {
                // Sets the global language first, so the resource strings and culture that
                // ToolbarButtonMacros reads during enumeration belong to this language.
                LanguageManager.SetLanguage(language);
                var eltadorMacros = ToolbarButtonMacros().ToArray();
                if (assemblyDefaultLanguage.Equals(language))
                {
                    // ImageId depends only on the file name, so one language's images serve every
                    // toolbar. The filter drops spacers, whose ImageName is null.
                    imageMacros = eltadorMacros.Where(m => m.ImageName != null).ToList();
                }
                // Spacers are added as well, and GenerateMacros filters them out later.
                allMacros.AddRange(eltadorMacros);

                var toolbarElement = GenerateToolBarItem(xmlDocument, language, assemblyDefaultLanguage, eltadorMacros);
                rhinoToolBarElement.AppendChild(toolbarElement);
            }
            return rhinoToolBarElement;
        }

        /// <summary>
        /// Generate toolbar for a specific language
        /// </summary>
        /// <param name="xmlDocument">Rhino UI Configuration</param>
        /// <param name="language">Culture Info Language Instance</param>
        /// <param name="assemblyDefaultLanguage">Default language of current assembly</param>
        /// <param name="eltadorMacros">List of Macros (commands)</param>
        private XmlElement GenerateToolBarItem(XmlDocument xmlDocument, CultureInfo language, CultureInfo assemblyDefaultLanguage, Macro[] eltadorMacros)
        {
            var langIsAssemblyDefaultLanguage = language.Equals(assemblyDefaultLanguage);
            var spacerCounter = 0;

            // For a non-default language the guid comes from a string such as
            // "ToolbarEltadorde-DE", which stays stable across builds.
            var toolBarElement = xmlDocument.CreateElement("tool_bar").SetAttributes(
                ("guid", langIsAssemblyDefaultLanguage ? ToolBarAssemblyLanguageGuid : Utilities.GuidStringFromString("ToolbarEltador" + language.Name)),
                ("bitmap_id", ToolbarIconMacro.ImageId));

            var toolBarTextElement = GenerateElementWithLocale(xmlDocument, "text", langIsAssemblyDefaultLanguage ? "Eltador" : $"Eltador ({language.Name})");
            toolBarElement.AppendChild(toolBarTextElement);

            foreach (var macro in eltadorMacros)
            {
                var toolbarItemElement = xmlDocument.CreateElement("tool_bar_item");
                // A default Macro marks a spacer.
                if (macro.CommandName == null)
                {
                    // The counter restarts for each toolbar, so the n-th spacer gets the same guid
                    // in every language's toolbar.
                    toolbarItemElement.SetAttributes(
                        ("guid", Utilities.GuidStringFromString($"ToolbarSpacer{spacerCounter++}")),
                        ("button_style", "spacer"));
                }
                else
                {
                    // Macro.Id already includes the culture name, so item guids differ between
                    // language toolbars. left_macro_id points at the macro_item with the matching
                    // guid.
                    toolbarItemElement.SetAttribute("guid", Utilities.GuidStringFromString("ToolbarItem" + macro.Id));
                    var element = xmlDocument.CreateElement("left_macro_id");
                    element.InnerText = macro.Id;
                    toolbarItemElement.AppendChild(element);
                }
                toolBarElement.AppendChild(toolbarItemElement);
            }
            return toolBarElement;
        }

        /// <summary>
        /// Generates the macros
        /// </summary>
        /// <param name="xmlDocument">XmlDocument instance</param>
        /// <param name="allMacros">Container for all macros</param>
        private XmlElement GenerateMacros(XmlDocument xmlDocument, List<Macro> allMacros)
        {
            var macrosElement = xmlDocument.CreateElement("macros");
            foreach (var macro in allMacros)
            {
                // Skips spacers, which have no command to run.
                if (macro.CommandName != null)
                {
                    var macroItemElement = xmlDocument.CreateElement("macro_item").SetAttributes(
                        ("guid", macro.Id),
                        ("bitmap_id", macro.ImageId));

                    var textElement = GenerateElementWithLocale(xmlDocument, "text", macro.Text);
                    macroItemElement.AppendChild(textElement);

                    var tooltipElement = GenerateElementWithLocale(xmlDocument, "tooltip", macro.ToolTip);
                    macroItemElement.AppendChild(tooltipElement);

                    // The button label reuses the macro title.
                    var buttonTextElement = GenerateElementWithLocale(xmlDocument, "button_text", macro.Text);
                    macroItemElement.AppendChild(buttonTextElement);

                    var scriptElement = xmlDocument.CreateElement("script");
                    // In a Rhino macro the leading "!" cancels any running command first. For
                    // example, the About entry becomes "!EltadorAboutCommand".
                    scriptElement.InnerText = "!" + macro.CommandName;
                    macroItemElement.AppendChild(scriptElement);

                    macrosElement.AppendChild(macroItemElement);
                }
            }

            return macrosElement;
        }

        /// <summary>
        /// Every language's text is stored under the same locale_1033 tag. The languages are told
        /// apart only by their separate toolbars.
        /// </summary>
        private XmlElement GenerateElementWithLocale(XmlDocument xmlDocument, string elementName, string text)
        {
            var element = xmlDocument.CreateElement(elementName);
            var locale1033Element = xmlDocument.CreateElement("locale_1033");
            locale1033Element.InnerText = text;
            element.AppendChild(locale1033Element);
            return element;
        }

        /// <summary>
        /// Generates the Bitmaps element which is required by Rhino
        /// </summary>
        /// <param name="xmlDocument">XmlDocument instance</param>
        /// <param name="imageMacros">Macros containing icon filenames - only from default assembly language!</param>
        private XmlElement GenerateBitmaps(XmlDocument xmlDocument, List<Macro> imageMacros)
        {
            if (_rhinoMajorVersion >= 8)
            {
                var icons = xmlDocument.CreateElement("icons");
                var specialPaths = new SpecialPaths();
                foreach (var macro in imageMacros)
                {
                    // For Rhino 8 and later the SVG with the same base name is used, for example
                    // "start.png" becomes "start.svg". It must exist in the resources directory,
                    // or Load throws.
                    var name = Path.GetFileNameWithoutExtension(macro.ImageName) + ".svg";
                    var icon = xmlDocument.CreateElement("icon").SetAttributes(
                        ("guid", macro.ImageId),
                        ("name", name));

                    var lightTheme = xmlDocument.CreateElement("light");
                    var svgDocument = new XmlDocument();
                    svgDocument.Load(Path.Combine(specialPaths.ResourcesDirectory, name));
                    // The SVG markup is embedded inline under the light element, without any XML
                    // declaration the file starts with.
                    lightTheme.InnerXml = svgDocument.DocumentElement.OuterXml;
                    icon.AppendChild(lightTheme);

                    icons.AppendChild(icon);
                }

                return icons;
            }
            else
            {
                var bitmaps = xmlDocument.CreateElement("bitmaps");

                var smallBitmap = GenerateBitmap(xmlDocument, "small_bitmap", 16, imageMacros);
                bitmaps.AppendChild(smallBitmap);

                var normalBitmap = GenerateBitmap(xmlDocument, "normal_bitmap", 24, imageMacros);
                bitmaps.AppendChild(normalBitmap);

                var largeBitmap = GenerateBitmap(xmlDocument, "large_bitmap", 32, imageMacros);
                bitmaps.AppendChild(largeBitmap);

                return bitmaps;
            }
        }

        /// <summary>
        /// Writes one sprite-sheet size class. The index of each bitmap_item must match its
        /// horizontal position in the sheet.
        /// </summary>
        private XmlElement GenerateBitmap(XmlDocument xmlDocument, string elementName, int size, List<Macro> imageMacros)
        {
            var bitmapSizeElement = xmlDocument.CreateElement(elementName).SetAttributes(
                    ("item_width", size.ToString()),
                    ("item_height", size.ToString()));

            // This loop and MacroImagesToBase64 both walk imageMacros in the same order. So at 24
            // pixels, index 2 is the icon drawn at x = 48.
            for (var i = 0; i < imageMacros.Count; i++)
            {
                var bitmapItem = xmlDocument.CreateElement("bitmap_item").SetAttributes(
                    ("guid", imageMacros[i].ImageId),
                    ("index", i.ToString()));

                bitmapSizeElement.AppendChild(bitmapItem);
            }

            var imageBase64Element = xmlDocument.CreateElement("bitmap");
            imageBase64Element.InnerText = Utilities.MacroImagesToBase64(imageMacros, size);
            bitmapSizeElement.AppendChild(imageBase64Element);
            return bitmapSizeElement;
        }

        private static class Utilities
        {
            private static readonly MD5CryptoServiceProvider Md5 = new();
            private static readonly SpecialPaths SpecialPaths = new ();

            public static string GuidStringFromString(string str)
            {
                // MD5 yields exactly the 16 bytes that the Guid constructor needs, so the same
                // input string always maps to the same guid.
                return new Guid(Md5.ComputeHash(Encoding.Default.GetBytes(str))).ToString();
            }

            public static string MacroImagesToBase64(IEnumerable<Macro> macros, int size)
            {
                // Each image is decoded from the resources directory at its own size, before any
                // resizing.
                var bitmaps = Array.ConvertAll(macros.Select(x => Path.Combine(SpecialPaths.ResourcesDirectory, x.ImageName)).ToArray(), SKBitmap.Decode);
                // The sheet is one row of square cells. For example, 12 images at 24 pixels give a
                // 288 by 24 sheet.
                using var sheet = new SKBitmap(bitmaps.Length * size, size);
                using var canvas = new SKCanvas(sheet);
                var offset = 0;
                foreach (var bmp in bitmaps)
                {
                    // Each image is scaled to exactly size by size, using Mitchell cubic
                    // resampling.
                    using var resizedBmp = bmp.Resize(new SKImageInfo(size, size), new SKSamplingOptions(SKCubicResampler.Mitchell));
                    canvas.DrawBitmap(resizedBmp, offset, 0);
                    bmp.Dispose();
                    offset += size;
                }

                using var stream = new MemoryStream();
                using var image = SKImage.FromBitmap(sheet);
                // Encoded as PNG, because the sheet is stored as base64 text in the bitmap
                // element.
                using var imageData = image.Encode(SKEncodedImageFormat.Png, 100);
                imageData.SaveTo(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// A default instance has every field null, and that is what marks a spacer.
        /// </summary>
        readonly struct Macro
        {
            public readonly string Id;
            public readonly string CommandName;
            public readonly string Text;
            public readonly string ToolTip;
            public readonly string ImageName;
            public readonly string ImageId;

            public Macro(string commandName, string text, string tooltip, string imageName)
            {
                CommandName = commandName;
                Text = text;
                ToolTip = tooltip;
                ImageName = imageName;
                // The id mixes in the culture of the command resources, so the same command built
                // under different cultures gets different ids.
                Id = Utilities.GuidStringFromString("Macro" + CommandName + Localization.Commands.Culture.Name);
                // Depends only on the image name, so all languages share one image entry.
                ImageId = Utilities.GuidStringFromString("Image" + imageName);
            }
        }

        private IEnumerable<Macro> ToolbarButtonMacros()
        {
            // False only on macOS with Rhino before 8. That setup gets no spacers at all.
            var showSpacers = _isWindows || _rhinoMajorVersion >= 8;
            // True only on Windows with Rhino 8 or later. It adds the Envision Live Link button
            // and switches the help-text placeholder.
            var hasEnvisionLiveLink = _isWindows && _rhinoMajorVersion >= 8;

            // Traced through the flags: Windows with Rhino 8 yields 12 buttons and 5 spacers,
            // Windows with Rhino 7 yields 11 buttons and 5 spacers, and macOS with Rhino 7 yields
            // 12 buttons and no spacers.
            yield return new("EltadorStartCommand", Localization.Commands.Start_Title, Localization.Commands.Start_HelpText, IconFilename.EltadorStart.LightModeFilename);
            if (hasEnvisionLiveLink)
            {
                yield return new("EnvisionLiveLinkStartCommand", Localization.Commands.EnvisionLiveLink_Start_Title, Localization.Commands.EnvisionLiveLink_Start_HelpText, IconFilename.EnvisionLiveLinkStart.LightModeFilename);
            }
            yield return new("EltadorEnableOrDisableLiveUpdatesCommand", Localization.Commands.LiveUpdates_Title, string.Format(Localization.Commands.LiveUpdates_HelpText, hasEnvisionLiveLink ? Localization.Commands.ExportTarget_OrStringPlaceholder : "Eltador"), IconFilename.LiveUpdates.LightModeFilename);
            yield return new("EltadorEnableOrDisableCameraSyncCommand", Localization.Commands.CameraSync_Title, string.Format(Localization.Commands.CameraSync_HelpText, hasEnvisionLiveLink ? Localization.Commands.ExportTarget_OrStringPlaceholder : "Eltador", Constants.Rhino.BrandName), IconFilename.CameraSync.LightModeFilename);
            if (_isMacOs)
            {
                yield return new("EltadorOpenDocumentCommand", Localization.Commands.ActiveDocument_Title, Localization.Commands.ActiveDocument_HelpText, IconFilename.ActiveDocument.LightModeFilename);
            }
            if (showSpacers)
            {
                // default yields a spacer entry.
                yield return default;
            }
            yield return new("EltadorOpenAssetLibraryBrowserCommand", Localization.Commands.AssetLibrary_Title, string.Format(Localization.Commands.AssetLibrary_HelpText, Constants.Rhino.BrandName), IconFilename.AssetLibrary.LightModeFilename);
            yield return new("EltadorOpenMaterialLibraryCommand", Localization.Commands.MaterialLibrary_Title, Localization.Commands.MaterialLibrary_HelpText, IconFilename.MaterialLibrary.LightModeFilename);
            yield return new("EltadorOpenMaterialEditorCommand", Localization.Commands.MaterialEditor_Title, Localization.Commands.MaterialEditor_HelpText, IconFilename.MaterialEditor.LightModeFilename);
            if (showSpacers)
            {
                yield return default;
            }
            yield return new("EltadorOpenUploadsManagerCommand", Localization.Commands.UploadManagement_Title, Localization.Commands.UploadManagement_HelpText, IconFilename.UploadManagement.LightModeFilename);
            if (showSpacers)
            {
                yield return default;
            }
            yield return new("EltadorOpenGeneralSettingsCommand", Localization.Commands.GeneralSettings_Title, Localization.Commands.GeneralSettings_HelpText, IconFilename.Settings.LightModeFilename);
            if (showSpacers)
            {
                yield return default;
            }
            yield return new("EltadorFeedbackCommand", Localization.Feedback.Feedback_Title, Localization.Commands.Feedback_HelpText, IconFilename.Feedback.LightModeFilename);
            yield return new("EltadorAboutCommand", Localization.Commands.About_Title, Localization.Commands.About_HelpText, IconFilename.About.LightModeFilename);
            if (showSpacers)
            {
                yield return default;
            }
            yield return new("EltadorUserAreaCommand", Localization.Commands.UserArea_Title, Localization.Commands.UserArea_HelpText, IconFilename.UserArea.LightModeFilename);
        }
    }
}
