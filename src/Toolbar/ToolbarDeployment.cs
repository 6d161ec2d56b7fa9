/*
 * Keeps the plug-in's toolbar in Rhino in step with the toolbar file shipped beside the assembly.
 * On macOS with Rhino 7, a plist is loaded straight into Rhino through reflection. In every other
 * case, the .rui file's SHA-256 hash is compared with the hash the previous start stored in the
 * plug-in settings. When no hash is stored or the hashes differ, Rhino's per-user staged copy of
 * the toolbar is deleted; on macOS the file is then loaded explicitly. Failures are logged, and a
 * failed delete writes the old hash back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Eltador.FileSystem;
using Eltador.IO;
using Rhino;
using Rhino.PlugIns;

namespace Eltador.Rhino.Plugin.Toolbar
{
    public class ToolbarDeployment
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly PlugIn _plugIn;
        private readonly ILogger _logger;
        /// <summary>
        /// Settings key that holds the hash of the last deployed .rui file.
        /// </summary>
        private const string ToolbarVersionSettingsKey = "ToolbarVersion";

        public ToolbarDeployment(IFileSystemProvider fileSystemProvider, PlugIn plugIn, ILogger logger)
        {
            _fileSystemProvider = fileSystemProvider;
            _plugIn = plugIn;
            _logger = logger;
        }

        /// <summary>
        /// Deploys the official Eltador Toolbar on Rhino startup if it has been updated.
        /// </summary>
        public void Deploy()
        {
            var officialRuiPath = GetPathToRuiOfficialToolbar();

            // This branch skips both the hash check and the staged-file cleanup, and no catch
            // surrounds the reflection load.
            if (EnvironmentSettings.IsMacOs && RhinoApp.Version.Major == 7)
            {
                // Rui file is not supported on Mac OS for this version so we are using plist
                officialRuiPath = GetPathToPlistOfficialToolbar();
                LoadToolbarForMac(officialRuiPath);
                return;
            }

            SetupRuiToolbar(officialRuiPath);
        }

        /// <summary>
        /// Checks for a new version of the staged rui file and updates it if required
        /// </summary>
        private void SetupRuiToolbar(string filePath)
        {
            try
            {
                // After this call, the settings already hold runningVersion, while lastUsedVersion
                // keeps the value from before.
                TouchLastUsedVersion(out var lastUsedVersion, out var runningVersion);

                if (ShouldDeleteStagedToolbarFile(lastUsedVersion, runningVersion))
                {
                    _logger.LogInformation("Official toolbar has changed, reset toolbar configuration.");
                    // On failure the previous version is put back, so the next start tries again.
                    if (!DeleteStagedToolbarFile())
                        _plugIn.Settings.SetString(ToolbarVersionSettingsKey, lastUsedVersion);
                }

                // Only macOS loads the file here, and it does so on every start whether or not the
                // hash changed. Any exception, including the unsupported-version one from
                // GetPathToStagedToolbar, is logged and not rethrown, so startup continues.
                if (EnvironmentSettings.IsMacOs)
                    LoadToolbarForMac(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        private void LoadToolbarForMac(string filePath)
        {
            // Looks up the loaded RhinoMac assembly and invokes its static
            // LoadToolPaletteCollection with the file path. First throws if that assembly is not
            // loaded, and a false return is only logged.
            var rhinoMacAssembly = AppDomain.CurrentDomain.GetAssemblies().First(x => x.GetName().Name == "RhinoMac");
            var rhinoMacPlatformServiceType = rhinoMacAssembly.GetType("RhinoMac.Runtime.MacPlatformService");
            var methodInfo = rhinoMacPlatformServiceType.GetMethod("LoadToolPaletteCollection");
            if (!(bool)methodInfo.Invoke(null, new object[] { filePath }))
            {
                _logger.LogError("Failed to load toolbar from " + filePath);
            }
        }

        private string GetPathToPlistOfficialToolbar()
        {
            var fileName = _plugIn.Assembly.GetName().Name + ".plist";
            return Path.Combine(SpecialPaths.ThisAssemblyDir, fileName);
        }

        private string GetPathToRuiOfficialToolbar()
        {
            var officialRuiName = _plugIn.Assembly.GetName().Name + ".rui";
            return Path.Combine(SpecialPaths.ThisAssemblyDir, officialRuiName);
        }

        private void TouchLastUsedVersion(out string lastUsedVersion, out string runningVersion)
        {
            // The version is the file's SHA-256 as 64 uppercase hex characters without dashes, so
            // any byte change in the .rui counts as a new version.
            runningVersion = GetVersionOfOfficialToolbar();
            lastUsedVersion = _plugIn.Settings.GetString(ToolbarVersionSettingsKey, null);
            _plugIn.Settings.SetString(ToolbarVersionSettingsKey, runningVersion);
        }

        private string GetVersionOfOfficialToolbar()
        {
            var pathToRui = GetPathToRuiOfficialToolbar();
            var fileContent = _fileSystemProvider.ReadAllBytes(pathToRui);
            return BitConverter.ToString(SHA256.Create().ComputeHash(fileContent)).Replace("-", "");
        }

        private bool ShouldDeleteStagedToolbarFile(string lastUsedVersion, string runningVersion)
        {
            // A null or empty stored value counts as a change, so a first start also deletes any
            // staged file.
            if (string.IsNullOrEmpty(lastUsedVersion))
                return true;

            return !StringComparer.OrdinalIgnoreCase.Equals(lastUsedVersion, runningVersion);
        }

        private bool DeleteStagedToolbarFile()
        {
            var stagedRuiPath = GetPathToStagedToolbar();
            // A missing staged file counts as success, so the updated hash is kept.
            if (!File.Exists(stagedRuiPath))
                return true;

            try
            {
                File.Delete(stagedRuiPath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
                return false;
            }
        }

        private string GetPathToStagedToolbar()
        {
            // Builds Rhino's per-user UI path. On Windows with Rhino 7 this is
            // ApplicationData\McNeel\Rhinoceros\7.0\UI\Plug-ins\<assembly name>.rui; with Rhino 8
            // it is ...\8.0\settings\Scheme__Default\<assembly name>_<toolbar guid>.xml. On macOS
            // the base folder is Library/Application Support under the user profile. Any major
            // version other than 6, 7 or 8 throws.
            var rhinoAppdata = EnvironmentSettings.IsMacOs
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var rhinoAppdataUi = RhinoApp.Version.Major switch
            {
                6 => Path.Combine("6.0", "UI", "Plug-ins"),
                7 => Path.Combine("7.0", "UI", "Plug-ins"),
                8 => Path.Combine("8.0", "settings", "Scheme__Default"),
                _ => throw new Exception($"Rhino version {RhinoApp.Version} not supported.")
            };
            var rhinoAppdataFileName = RhinoApp.Version.Major <= 7
                ? _plugIn.Assembly.GetName().Name + ".rui"
                : _plugIn.Assembly.GetName().Name + "_" + ReadToolbarId() + ".xml";
            return Path.Combine(rhinoAppdata, "McNeel", "Rhinoceros", rhinoAppdataUi, rhinoAppdataFileName);
        }

        private string ReadToolbarId()
        {
            var path = GetPathToRuiOfficialToolbar();
            try
            {
                using var stream = File.OpenRead(path);
                // Reads the guid attribute of the .rui root element, with the attribute name
                // matched case-insensitively. Parsing it through Guid gives the lowercase
                // hyphenated form used in the file name. A missing attribute, bad XML or a bad
                // GUID all end in the catch, which returns an empty string.
                var id = Guid.Parse(
                    XDocument
                        .Load(stream)
                        .Root
                        .Attributes()
                        .FirstOrDefault(a =>
                            a.Name.LocalName.Equals(@"guid", StringComparison.OrdinalIgnoreCase))
                        ?.Value);
                return id.ToString();
            }
            catch
            {
                _logger.LogWarning($"Could not read .rui file ({path}).");
                return string.Empty;
            }
        }
    }
}
