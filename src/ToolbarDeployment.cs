/*
 * Deletes the toolbar file staged for this plug-in under Rhino's per-user settings folder when the
 * plug-in version changes between loads. Deploy reads the running version from the version reader
 * and the last one from the plug-in settings, writes the running one back at once, and asks for
 * deletion only when a non-empty stored version differs. The staged file's name comes from the
 * assembly name and, on Rhino 8, a guid read from the .rui file beside the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Rhino;
using Rhino.PlugIns;
using StringComparer = System.StringComparer;

namespace Eltador.Rhino.Plugin
{
    public class ToolbarDeployment
    {
        private readonly IProductVersionReader _productVersionReader;
        private readonly PlugIn _plugIn;
        private readonly ILogger _logger;

        public ToolbarDeployment(IProductVersionReader productVersionReader, PlugIn plugIn, ILogger logger)
        {
            _productVersionReader = productVersionReader;
            _plugIn = plugIn;
            _logger = logger;
        }

        public void Deploy()
        {
            TouchLastUsedVersion(out var lastUsedVersion, out var runningVersion);
            // Because of the &&, the file is only touched after a version change, and a missing
            // file counts as deleted, so the new version stays stored.
            if (ShouldDeleteStagedToolbarFile(lastUsedVersion, runningVersion) && !DeleteStagedToolbarFile())
            {
                // the previous version is put back, so the next load tries again
                _plugIn.Settings.SetString("PlugInVersion", lastUsedVersion);
            }
        }

        private void TouchLastUsedVersion(out string lastUsedVersion, out string runningVersion)
        {
            runningVersion = _productVersionReader.ReadVersion();
            lastUsedVersion = _plugIn.Settings.GetString("PlugInVersion", null);
            // The running version is stored before any deletion is tried, which is why Deploy
            // writes the old value back when the deletion fails.
            _plugIn.Settings.SetString("PlugInVersion", runningVersion);
        }

        private bool ShouldDeleteStagedToolbarFile(string lastUsedVersion, string runningVersion)
        {
            if (string.IsNullOrEmpty(lastUsedVersion))
            {
                // only treat the staged toolbar as out-dated if we have at least saved a version before
                return false;
            }
            // The comparison is ordinal and ignores case: "1.0.0" matches "1.0.0", while "1.0"
            // against "1.0.0" counts as a change.
            if (StringComparer.OrdinalIgnoreCase.Equals(lastUsedVersion, runningVersion))
            {
                // version hasn't changed
                return false;
            }
            return true;
        }

        private bool DeleteStagedToolbarFile()
        {
            var pathToStagedToolbar = GetPathToStagedToolbar();
            if (File.Exists(pathToStagedToolbar))
            {
                try
                {
                    File.Delete(pathToStagedToolbar);
                }
                catch
                {
                    // Rhino might have locked the staged toolbar
                    // we will try again on the next load then
                    return false;
                }
            }
            return true;
        }

        private string GetPathToStagedToolbar()
        {
            var stagingPath = new StringBuilder();
            stagingPath.Append(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            stagingPath.Append(@"\McNeel\Rhinoceros");
            // For example, on Rhino 7 with an assembly named Foo this yields
            // %AppData%\McNeel\Rhinoceros\7.0\UI\Plug-ins\Foo.rui. Any other major version throws,
            // and the exception leaves Deploy.
            switch (RhinoApp.Version.Major)
            {
                case 6: stagingPath.Append(@"\6.0\UI\Plug-ins\"); break;
                case 7: stagingPath.Append(@"\7.0\UI\Plug-ins\"); break;
                case 8: stagingPath.Append(@"\8.0\settings\Scheme__Default\"); break;
                default: throw new Exception($"Rhino version {RhinoApp.Version} not supported");
            }

            if (RhinoApp.Version.Major <= 7)
            {
                stagingPath.AppendFormat(@"{0}.rui", _plugIn.Assembly.GetName().Name);
            }
            else
            {
                // On Rhino 8 the name is Foo_<guid>.xml, and it becomes Foo_.xml if the guid can't
                // be read.
                stagingPath.AppendFormat(@"{0}_{1}.xml", _plugIn.Assembly.GetName().Name, ReadToolbarId());
            }

            return stagingPath.ToString();
        }

        private string ReadToolbarId()
        {
            // The .rui is looked up in the folder of the plug-in assembly, with the assembly name
            // as its file name.
            string toolbarPath = Path.Combine(Path.GetDirectoryName(_plugIn.Assembly.GetFilePath()), _plugIn.Assembly.GetName().Name + ".rui");
            try
            {
                using (var stream = File.OpenRead(toolbarPath))
                {
                    var document = XDocument.Load(stream);
                    var root = document.Root;
                    // The attribute is matched on its local name only, ignoring namespace and
                    // case.
                    var attribute = root.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals("guid", StringComparison.OrdinalIgnoreCase));
                    // A missing attribute or a malformed value makes Guid.Parse throw, which lands
                    // in the catch. ToString gives the lowercase hyphenated form.
                    var id = Guid.Parse(attribute?.Value);
                    return id.ToString();
                }
            }
            catch
            {
                _logger.LogWarning("Could not read .rui file (" + toolbarPath + ").");
                return string.Empty;
            }
        }
    }
}
