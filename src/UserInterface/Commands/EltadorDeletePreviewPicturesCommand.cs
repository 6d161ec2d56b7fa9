/*
 * Clears cached preview images by deleting every subdirectory of the host's preview cache folder
 * through the injected file-system provider. The cache path depends on the running host's major
 * version. A version without a known location makes the command throw before anything is deleted.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Eltador.FileSystem;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorDeletePreviewPicturesCommand : EltadorCommonCommand
    {
        private readonly IFileSystemProvider _fileSystemProvider;

        public EltadorDeletePreviewPicturesCommand(IFileSystemProvider fileSystemProvider, ILogger logger)
            : base(logger)
        {
            _fileSystemProvider = fileSystemProvider;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            var previewCacheDirectory = GetPreviewCacheDirectory();

            // Only subdirectories are removed; files lying directly in the cache folder are left
            // in place.
            foreach (var directory in _fileSystemProvider.GetDirectories(previewCacheDirectory))
            {
                _fileSystemProvider.DeleteDirectoryIfExists(directory);
            }

            // All work above is synchronous, so an already completed task is returned.
            return Task.FromResult(0);
        }

        private string GetPreviewCacheDirectory()
        {
            // Major 6 or 7 resolves under the temp path with a "V6" or "V7" folder; major 8
            // resolves under local application data with an "8.0" folder.
            switch (RhinoApp.Version.Major)
            {
                case 6:
                case 7:
                {
                    var temp = TempPath.GetTempPath();
                    return Path.Combine(temp, "McNeel", "Rhinoceros", $"V{RhinoApp.Version.Major}", "Preview$Cache$");
                }

                case 8:
                {
                    // DoNotVerify returns the path even when that folder does not exist yet.
                    var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.DoNotVerify);
                    return Path.Combine(localAppData,"McNeel", "Rhinoceros",
                        $"{RhinoApp.Version.Major}.0", "Preview$Cache$");
                }

                default:
                    // Any other major version, for example 9, ends the command here before any
                    // directory is touched.
                    throw new NotSupportedException($"Unknown preview cache location for Rhino {RhinoApp.Version.Major}");
            }
        }

        public override string EnglishName => nameof(EltadorDeletePreviewPicturesCommand);
    }
}
