/*
 * Builds the XML of a Rhino .rui toolbar for the plug-in, with one toolbar per supported language,
 * the macros its buttons run and the button images. GenerateXmlToolbar switches LanguageManager to
 * each language in turn while that language's macros are built, then restores the language that
 * was active before. Buttons come from a fixed sequence of Macro values, where default entries
 * stand for spacers. GUIDs are derived by hashing fixed strings, so generating again gives the
 * same ids. Images are embedded as SVG icons for Rhino 8 and later, and as base64 PNG strips at
 * three sizes for earlier versions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Eltador.ExtensionMethods;
using Eltador.IO;
using Eltador.Localization;
using Guid = System.Guid;
using SkiaSharp;

namespace Eltador.Rhino.Plugin.Toolbar
{
    using Commands = global::Eltador.Localization.Commands;
    public class ToolbarGenerator
    {
        /// <summary>
        /// Fixed GUID for the toolbar of the assembly's default language; every other language's
        /// toolbar gets a hashed GUID.
        /// </summary>
        private const string ToolBarAssemblyLanguageGuid = "4d56ab9e-4287-48f5-ba0e-e3d544e7564b"; // Needs to be hardcoded
        private static readonly Guid RhinoUiGuid = Guid.Parse("e32deab7-08fc-43b2-8a5b-e9178af2b40b");
        /// <summary>
        /// Used for its ImageId, which each tool_bar element references as bitmap_id. It is
        /// appended to the image list so that image is embedded too.
        /// </summary>
        private static readonly Macro ToolbarIconMacro = new Macro(null, "Icon", "Icon", "eltador_icon.png");
        private readonly bool _isMacOs;
        private readonly int _rhinoMajorVersion;

        public ToolbarGenerator(int rhinoMajorVersion, bool isMacOs)
        {
            _rhinoMajorVersion = rhinoMajorVersion;
            _isMacOs = isMacOs;
        }

        #region Generation

        /// <summary>
        /// Generates the Rhino 7 Xml engineered .rui file
        /// </summary>
        public XmlDocument GenerateXmlToolbar()
        {
            var xmlDocument = new XmlDocument();
            var xmlDecl = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The declaration goes in while the document is still empty, so it comes before the
            // RhinoUI root that is appended at the end.
            xmlDocument.InsertBefore(xmlDecl, xmlDocument.DocumentElement);

            var rhinoElement = GenerateBaseRhinoElement(xmlDocument);

            var currentLanguage = LanguageManager.CurrentLanguage;
            var allMacros = new List<Macro>();

            var languages = LanguageManager.GetSupportedLanguages();
            // The last supported language, taken before sorting, is treated as the assembly's
            // default. Its toolbar gets the fixed GUID, and its macros supply the image list.
            var assemblyCultureInfo = languages.Last();

            languages = languages.OrderBy(x => x.Name).ToArray(); // The presentations need to be in alphabetical order,

            var toolBars = GenerateToolbars(xmlDocument, languages, allMacros, assemblyCultureInfo, out var imageMacros);
            rhinoElement.AppendChild(toolBars);

            // The icon is appended to the list the images are built from, so it sits after all
            // button images, last in every PNG strip.
            imageMacros.Add(ToolbarIconMacro);
            var macros = GenerateMacros(xmlDocument, allMacros);
            rhinoElement.AppendChild(macros);

            var bitmaps = GenerateBitmaps(xmlDocument, imageMacros);
            rhinoElement.AppendChild(bitmaps);

            xmlDocument.AppendChild(rhinoElement);

            // GenerateToolbars leaves the last language of the sorted list active, so the language
            // from before is restored before returning.
            LanguageManager.SetLanguage(currentLanguage);
            return xmlDocument;
        }

        private XmlElement GenerateBaseRhinoElement(XmlDocument xmlDocument)
        {
            return xmlDocument.CreateElement(string.Empty, "RhinoUI", string.Empty)
                .SetAttributes(
                    ("major_ver", "3"),
                    ("minor_ver", "0"),
                    ("guid", RhinoUiGuid.ToString()),
                    ("localize", "false"),
                    ("default_language_id", "1033"),
                    ("dpi_scale", "100")
                );
        }

        private XmlElement GenerateToolbars(
            XmlDocument xmlDocument,
            System.Globalization.CultureInfo[] languages,
            List<Macro> allMacros,
            System.Globalization.CultureInfo assemblyDefaultLanguage,
            out List<Macro> imageMacros)
        {
            imageMacros = new List<Macro>();
            var toolBars = xmlDocument.CreateElement("tool_bars");
            foreach (var language in languages)
            {
                // The language is set before the macros are built, because their texts are read
                // from Commands when each Macro is constructed.
                LanguageManager.SetLanguage(language);

                var eltadorMacros = ToolbarButtonMacros().ToArray();

                // Images come from one language only. ImageId depends only on the file name, so
                // other languages would only repeat the same images. Spacers have no image name
                // and are filtered out.
                if (Equals(language, assemblyDefaultLanguage))
                    imageMacros = eltadorMacros.Where(m => m.ImageName != null).ToList();

                // Every language's macros go into the shared list, so the macros element holds one
                // set per language, each keyed by its own Id.
                allMacros.AddRange(eltadorMacros);

                var toolBar = GenerateToolBarItem(xmlDocument, language, assemblyDefaultLanguage, eltadorMacros);
                toolBars.AppendChild(toolBar);
            }

            return toolBars;
        }

        private XmlElement GenerateToolBarItem(XmlDocument xmlDocument, System.Globalization.CultureInfo language,
            System.Globalization.CultureInfo assemblyDefaultLanguage, Macro[] eltadorMacros)
        {
            var isDefaultLanguage = Equals(language, assemblyDefaultLanguage);

            // Counts spacers within this toolbar. It restarts at 0 for each language, so every
            // language toolbar has the same spacer GUIDs.
            var spacerIndex = 0;

            // Other toolbars hash "ToolbarEltador" plus the culture name, e.g.
            // "ToolbarEltadorde-DE", giving each language a stable GUID of its own.
            var toolBarItem = xmlDocument.CreateElement("tool_bar")
                .SetAttributes(
                    ("guid",
                        isDefaultLanguage
                            ? ToolBarAssemblyLanguageGuid
                            : Utilities.GuidStringFromString("ToolbarEltador" + language.Name)),
                    ("bitmap_id", ToolbarIconMacro.ImageId)
                );
            var textElement = GenerateElementWithLocale(xmlDocument, "text",
                isDefaultLanguage ? "Eltador" : "Eltador (" + language.Name + ")");
            toolBarItem.AppendChild(textElement);

            foreach (var macro in eltadorMacros)
            {
                var toolBarButton = xmlDocument.CreateElement("tool_bar_item");
                // A default Macro has a null CommandName and becomes a spacer. Every other entry
                // links to its macro_item through left_macro_id, which holds the macro's Id.
                if (macro.CommandName == null)
                {
                    toolBarButton.SetAttributes(
                        ("guid", Utilities.GuidStringFromString($"ToolbarSpacer{spacerIndex++}")),
                        ("button_style", "spacer")
                    );
                }
                else
                {
                    toolBarButton.SetAttribute("guid", Utilities.GuidStringFromString("ToolbarItem" + macro.Id));

                    var macroElement = xmlDocument.CreateElement("left_macro_id");
                    macroElement.InnerText = macro.Id;
                    toolBarButton.AppendChild(macroElement);
                }

                toolBarItem.AppendChild(toolBarButton);
            }

            return toolBarItem;
        }

        private IEnumerable<Macro> ToolbarButtonMacros()
        {
            // Spacers are left out on macOS before Rhino 8, and only macOS gets the open-document
            // button.
            var showSpacers = !_isMacOs || _rhinoMajorVersion >= 8;

            yield return new Macro("EltadorStartCommand",
                Commands.Start_Title,
                Commands.Start_HelpText,
                "start.png");
            yield return new Macro("EltadorEnableOrDisableLiveUpdatesCommand",
                Commands.LiveUpdates_Title,
                Commands.LiveUpdates_HelpText,
                "live_updates.png");
            yield return new Macro("EltadorEnableOrDisableCameraSyncCommand",
                Commands.CameraSync_Title,
                string.Format(Commands.CameraSync_HelpText,
                    Constants.Rhino.BrandName),
                "synch_camera.png");

            if (_isMacOs)
                yield return new Macro("EltadorOpenDocumentCommand",
                    Commands.ActiveDocument_Title,
                    Commands.ActiveDocument_HelpText,
                    "active_document.png");

            // default(Macro) leaves every field null, which marks a spacer between button groups.
            if (showSpacers)
                yield return default;
            yield return new Macro("EltadorOpenAssetLibraryBrowserCommand",
                Commands.AssetLibrary_Title,
                string.Format(Commands.AssetLibrary_HelpText, Constants.Rhino.BrandName),
                "asset_library.png");
            yield return new Macro("EltadorOpenMaterialLibraryCommand",
                Commands.MaterialLibrary_Title,
                Commands.MaterialLibrary_HelpText,
                "material_library.png");
            yield return new Macro("EltadorOpenMaterialEditorCommand",
                Commands.MaterialEditor_Title,
                Commands.MaterialEditor_HelpText,
                "material_editor.png");

            if (showSpacers)
                yield return default;
            yield return new Macro("EltadorOpenUploadsManagerCommand",
                Commands.UploadManagement_Title,
                Commands.UploadManagement_HelpText,
                "upload_management.png");

            if (showSpacers)
                yield return default;
            yield return new Macro("EltadorOpenGeneralSettingsCommand",
                Commands.GeneralSettings_Title,
                Commands.GeneralSettings_HelpText,
                "settings.png");

            if (showSpacers)
                yield return default;
            yield return new Macro("EltadorFeedbackCommand",
                Feedback.Feedback_Title,
                Commands.Feedback_HelpText,
                "feedback.png");
            yield return new Macro("EltadorAboutCommand",
                Commands.About_Title,
                Commands.About_HelpText,
                "about.png");

            if (showSpacers)
                yield return default;
            yield return new Macro("EltadorUserAreaCommand",
                Commands.UserArea_Title,
                Commands.UserArea_HelpText,
                "user_area.png");
        }

        private XmlElement GenerateMacros(XmlDocument xmlDocument, List<Macro> allMacros)
        {
            var macrosElement = xmlDocument.CreateElement("macros");
            foreach (var macro in allMacros)
            {
                // Spacers get no macro_item, and none is referenced by a toolbar.
                if (macro.CommandName == null)
                    continue;

                var macroItemElement = xmlDocument.CreateElement("macro_item")
                    .SetAttributes(
                        ("guid", macro.Id),
                        ("bitmap_id", macro.ImageId)
                    );
                var textElement = GenerateElementWithLocale(xmlDocument, "text", macro.Text);
                macroItemElement.AppendChild(textElement);

                var tooltipElement = GenerateElementWithLocale(xmlDocument, "tooltip", macro.ToolTip);
                macroItemElement.AppendChild(tooltipElement);

                var buttonTextElement = GenerateElementWithLocale(xmlDocument, "button_text", macro.Text);
                macroItemElement.AppendChild(buttonTextElement);

                var scriptElement = xmlDocument.CreateElement("script");
                // The script runs the command by its name with the "!" prefix used in Rhino
                // macros.
                scriptElement.InnerText = "!" + macro.CommandName;
                macroItemElement.AppendChild(scriptElement);

                macrosElement.AppendChild(macroItemElement);
            }

            return macrosElement;
        }

        private XmlElement GenerateElementWithLocale(XmlDocument xmlDocument, string elementName, string text)
        {
            var element = xmlDocument.CreateElement(elementName);
            // Every text goes under locale 1033, which matches default_language_id on the root
            // element. Languages are told apart by separate toolbars, not by locale tags.
            var language = xmlDocument.CreateElement("locale_1033");
            language.InnerText = text;
            element.AppendChild(language);

            return element;
        }

        private XmlElement GenerateBitmaps(XmlDocument xmlDocument, List<Macro> imageMacros)
        {
            // Rhino 8 and later get SVG icons from the resources directory, found by swapping the
            // PNG extension, e.g. start.png becomes start.svg. The SVG's root element is copied
            // into a light element.
            if (_rhinoMajorVersion >= 8)
            {
                var icons = xmlDocument.CreateElement("icons");

                var specialPaths = new SpecialPaths();
                foreach (var imageMacro in imageMacros)
                {
                    var nameWithoutExtension = Path.GetFileNameWithoutExtension(imageMacro.ImageName);
                    var nameWithSvgExtension = nameWithoutExtension + ".svg";
                    var iconElement = xmlDocument.CreateElement("icon").SetAttributes(
                        ("guid", imageMacro.ImageId),
                        ("name", nameWithSvgExtension)
                    );
                    var lightElement = xmlDocument.CreateElement("light");
                    var doc = new XmlDocument();
                    doc.Load(Path.Combine(specialPaths!.ResourcesDirectory, nameWithSvgExtension));
                    lightElement.InnerXml = doc.DocumentElement.OuterXml;
                    iconElement.AppendChild(lightElement);
                    icons.AppendChild(iconElement);
                }

                return icons;
            }
            else
            {
                var bitmaps = xmlDocument.CreateElement("bitmaps");

                // Earlier versions get three PNG strips, at 16, 24 and 32 pixels, each listing the
                // same images in the same order.
                var smallImageElement = GenerateBitmap(xmlDocument, "small_bitmap", 16, imageMacros);
                bitmaps.AppendChild(smallImageElement);
                var normalImageElement = GenerateBitmap(xmlDocument, "normal_bitmap", 24, imageMacros);
                bitmaps.AppendChild(normalImageElement);
                var largeImageElement = GenerateBitmap(xmlDocument, "large_bitmap", 32, imageMacros);
                bitmaps.AppendChild(largeImageElement);

                return bitmaps;
            }
        }

        private XmlElement GenerateBitmap(XmlDocument xmlDocument, string elementName, int size,
            List<Macro> imageMacros)
        {
            var bitmapElement = xmlDocument.CreateElement(elementName).SetAttributes(
                ("item_width", size.ToString()),
                ("item_height", size.ToString())
            );

            // Each bitmap_item index is the image's position in imageMacros. MacroImagesToBase64
            // draws into the same slot, so both must follow this list order.
            for (var index = 0; index < imageMacros.Count; index++)
            {
                var bitmapItemElement = xmlDocument.CreateElement("bitmap_item").SetAttributes(
                    ("guid", imageMacros[index].ImageId),
                    ("index", index.ToString()));
                bitmapElement.AppendChild(bitmapItemElement);
            }

            var pictureElement = xmlDocument.CreateElement("bitmap");
            pictureElement.InnerText = Utilities.MacroImagesToBase64(imageMacros, size);
            bitmapElement.AppendChild(pictureElement);
            return bitmapElement;
        }

        #endregion

        private static class Utilities
        {
            private static readonly System.Security.Cryptography.MD5CryptoServiceProvider Md5 =
                new System.Security.Cryptography.MD5CryptoServiceProvider();

            private static readonly SpecialPaths SpecialPaths = new SpecialPaths();

            public static string GuidStringFromString(string str)
            {
                // MD5 yields exactly 16 bytes, the size of a Guid, so each string maps to a fixed
                // GUID: the same command and culture always give the same macro Id. The bytes
                // hashed depend on Encoding.Default.
                return new Guid(Md5.ComputeHash(Encoding.Default.GetBytes(str))).ToString();
            }

            public static string MacroImagesToBase64(IEnumerable<Macro> macros, int size)
            {
                // Decodes each macro's image file from the resources directory into a bitmap, in
                // list order.
                var bitmaps = Array.ConvertAll(macros
                    .Select(x => Path.Combine(SpecialPaths.ResourcesDirectory, x.ImageName)).ToArray(), SKBitmap.Decode);
                // The strip is one row of square cells. For example, 12 images at size 24 give a
                // 288 by 24 bitmap, with image k drawn at x = 24k.
                var width = bitmaps.Length * size;
                using var destination = new SKBitmap(width, size);
                using var canvas = new SKCanvas(destination);
                var offset = 0;
                foreach (var bitmap in bitmaps)
                {
                    // Each source image is scaled to size by size whatever its own dimensions,
                    // then disposed once it is drawn.
                    using var resized = bitmap.Resize(new SKImageInfo(size, size), SKFilterQuality.High);
                    canvas.DrawBitmap(resized, offset, 0);
                    bitmap.Dispose();
                    offset += size;
                }

                using var ms = new MemoryStream();
                using var image = SKImage.FromBitmap(destination);
                // The finished strip is encoded as PNG and returned as base64 text for the bitmap
                // element.
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
                data.SaveTo(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// One toolbar button or, when default, a spacer. Id mixes in Commands.Culture.Name at
        /// construction, so one command gets a different Id for each culture. ImageId depends only
        /// on the image name and is shared across cultures.
        /// </summary>
        private readonly struct Macro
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
                Id = Utilities.GuidStringFromString("Macro" + CommandName + Commands.Culture.Name);
                ImageId = Utilities.GuidStringFromString("Image" + imageName);
            }
        }
    }
}
