/*
 * Prepares the add-in's toolbar when the plug-in starts. Deploy picks one of two paths. On macOS
 * with Rhino 7 it loads a .plist shipped beside the assembly through the RhinoMac runtime, found
 * by reflection, and stops there. Otherwise it hashes the shipped .rui file and compares that hash
 * with the one kept in plug-in settings. When the hashes differ, or no hash was stored, it deletes
 * the user's staged toolbar copy from the Rhino settings folder, and on macOS it then also loads
 * the .rui. Errors on that second path are logged rather than thrown.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Eltador.FileSystem;
using Eltador.IO;
using Rhino;
using Rhino.PlugIns;
using Path = System.IO.Path;

namespace Eltador.Rhino.Plugin.UserInterface
{
    public class ToolbarDeployment
    {
        private readonly IFileSystemProvider _fileSystemProvider;
        private readonly PlugIn _plugIn;
        private readonly ILogger _logger;
        private const string ToolbarVersionKey = "ToolbarVersion";

        public ToolbarDeployment(IFileSystemProvider fileSystemProvider, PlugIn plugIn, ILogger logger)
        {
            _fileSystemProvider = fileSystemProvider;
            _plugIn = plugIn;
            _logger = logger;
        }

        /// <summary>
        /// Setup Rhino UI toolbars.
        /// </summary>
        public void Deploy()
        {
            var filePath = GetPathToRuiOfficialToolbar();
            // The .rui path from the line above is dropped on this branch, because macOS with
            // Rhino 7 loads the .plist instead.
            if (EnvironmentSettings.IsMacOs && RhinoApp.Version.Major == 7)
            {
                filePath = GetPathToPlistOfficialToolbar();
                LoadToolbarForMac(filePath);
                return;
            }

            SetupRuiToolbar(filePath);
        }

        private void SetupRuiToolbar(string filePath)
        {
            // The try covers reading the hash, the settings and the path lookup. For example, the
            // exception that GetPathToStagedToolbar throws for an unsupported Rhino version ends
            // here as a log entry.
            try
            {
                TouchLastUsedVersion(out var lastUsedVersion, out var runningVersion);
                if (ShouldDeleteStagedToolbarFile(lastUsedVersion, runningVersion))
                {
                    _logger.LogInformation("Official toolbar has changed, reset toolbar configuration.");
                    if (!DeleteStagedToolbarFile())
                    {
                        // The previous version is put back, so the next start tries the reset again.
                        _plugIn.Settings.SetString(ToolbarVersionKey, lastUsedVersion);
                    }
                }

                if (EnvironmentSettings.IsMacOs)
                {
                    LoadToolbarForMac(filePath);
                }
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        private void LoadToolbarForMac(string filePath)
        {
            // First throws if no loaded assembly is named RhinoMac. The method is invoked with a
            // null target, so it is treated as static, and its result must be a bool. On the Rhino
            // 7 branch of Deploy no catch surrounds this call.
            var macPlatformService =
                AppDomain.CurrentDomain.GetAssemblies().First(x => x.GetName().Name == "RhinoMac")!.GetType(
                    "RhinoMac.Runtime.MacPlatformService");
            var method = macPlatformService.GetMethod("LoadToolPaletteCollection");
            if (!(bool) method.Invoke(null, new object[] {filePath}))
            {
                _logger.LogError($"Failed to load toolbar from {filePath}");
            }
        }

        private string GetPathToPlistOfficialToolbar()
        {
            var fileName = _plugIn.Assembly.GetName().Name + ".plist";
            return Path.Combine(SpecialPaths.ThisAssemblyDir, fileName);
        }

        private string GetPathToRuiOfficialToolbar()
        {
            var fileName = _plugIn.Assembly.GetName().Name + ".rui";
            return Path.Combine(SpecialPaths.ThisAssemblyDir, fileName);
        }

        private void TouchLastUsedVersion(out string lastUsedVersion, out string runningVersion)
        {
            // The shipped .rui file's content hash serves as its version, so any edit to the
            // shipped file counts as a new version.
            runningVersion = GetVersionOfOfficialToolbar();
            // The old value is read before the new one is written. In the reverse order the two
            // values would always match and no reset would ever happen.
            lastUsedVersion = _plugIn.Settings.GetString(ToolbarVersionKey, null);
            _plugIn.Settings.SetString(ToolbarVersionKey, runningVersion);
        }

        private string GetVersionOfOfficialToolbar()
        {
            var data = _fileSystemProvider.ReadAllBytes(GetPathToRuiOfficialToolbar());
            // BitConverter gives pairs such as "3F-A0-…". Removing the dashes leaves a
            // 64-character uppercase hex string for the 32-byte SHA-256 hash.
            return BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");
        }

        private bool ShouldDeleteStagedToolbarFile(string lastUsedVersion, string runningVersion)
        {
            // No stored hash means the setting was never written, and that also resets the staged
            // copy.
            if (string.IsNullOrEmpty(lastUsedVersion))
            {
                return true;
            }

            // The hex strings are compared case-insensitively, so letter case never triggers a
            // reset on its own.
            return !StringComparer.OrdinalIgnoreCase.Equals(lastUsedVersion, runningVersion);
        }

        /// <summary>
        /// False when the staged copy is there but could not be deleted.
        /// </summary>
        private bool DeleteStagedToolbarFile()
        {
            var stagedToolbarPath = GetPathToStagedToolbar();
            if (!System.IO.File.Exists(stagedToolbarPath))
            {
                return true;
            }

            try
            {
                System.IO.File.Delete(stagedToolbarPath);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogException(e);
                return false;
            }
        }

        private string GetPathToStagedToolbar()
        {
            var basePath = EnvironmentSettings.IsMacOs
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // For example, Rhino 8 on Windows resolves to
            // AppData\McNeel\Rhinoceros\8.0\settings\Scheme__Default\<assembly name>_<toolbar
            // guid>.xml.
            var relativePluginDirPath = RhinoApp.Version.Major switch
            {
                7 => Path.Combine("7.0", "UI", "Plug-ins"),
                8 => Path.Combine("8.0", "settings", "Scheme__Default"),
                9 => Path.Combine("9.0", "settings", "Scheme__Default"),
                _ => throw new Exception($"Rhino version {RhinoApp.Version} not supported."),
            };

            // Rhino 7 and earlier stage a copy of the .rui under the same name. Later versions
            // stage an .xml named after the toolbar guid read from the shipped .rui.
            var fileName = _plugIn.Assembly.GetName().Name + (RhinoApp.Version.Major <= 7 ? ".rui" : $"_{ReadToolbarId()}.xml");

            return Path.Combine(basePath, "McNeel", "Rhinoceros", relativePluginDirPath, fileName);
        }

        private string ReadToolbarId()
        {
            var filePath = GetPathToRuiOfficialToolbar();
            try
            {
                using var fileStream = System.IO.File.OpenRead(filePath);
                // Reads the root element's guid attribute, matching the name case-insensitively. A
                // missing attribute passes null to Guid.Parse, which throws and reaches the catch
                // below. ToString returns the guid in its lowercase, hyphenated form.
                var toolbarId = System.Guid.Parse(
                    XDocument.Load(fileStream)
                             .Root.Attributes()
                             .FirstOrDefault(a => a.Name.LocalName.Equals("guid", StringComparison.OrdinalIgnoreCase))?.Value!);
                return toolbarId.ToString();
            }
            catch
            {
                _logger.LogWarning($"Could not read .rui file ({filePath}).");
                return string.Empty;
            }
        }
    }
}
