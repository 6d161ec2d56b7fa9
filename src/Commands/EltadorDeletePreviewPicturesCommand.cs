/*
 * Clears the preview-image cache by deleting each subdirectory of a cache folder that depends on
 * the Rhino version. Errors, including an unsupported version, reach the user as a logged error
 * message through EltadorCommonCommand.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Eltador.FileSystem;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	public class EltadorDeletePreviewPicturesCommand : EltadorCommonCommand
	{
		private readonly IFileSystemProvider _fileSystemProvider;

		public EltadorDeletePreviewPicturesCommand(IFileSystemProvider fileSystemProvider)
		{
			_fileSystemProvider = fileSystemProvider;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			var path = GetPreviewCacheDirectory();

			// Only subdirectories are removed; files lying directly in the cache folder stay.
			foreach (var directory in _fileSystemProvider.GetDirectories(path))
				_fileSystemProvider.DeleteDirectoryIfExists(directory);

			// The deletion has already run synchronously, so a completed task is returned.
			return Task.FromResult(0);
		}

		private string GetPreviewCacheDirectory()
		{
			// Rhino 6 and 7 use the temp path with a folder such as "V7", and Rhino 8 uses local
			// application data with "8.0". Any other major version throws.
			switch (RhinoApp.Version.Major)
			{
				case 6:
				case 7:
					var tempPath = TempPath.GetTempPath();
					return Path.Combine(tempPath, "McNeel", "Rhinoceros", $"V{RhinoApp.Version.Major}", "Preview$Cache$");
				case 8:
					var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
					return Path.Combine(localApp, "McNeel", "Rhinoceros", $"{RhinoApp.Version.Major}.0", "Preview$Cache$");
				default:
					throw new NotSupportedException($"Unknown preview cache location for Rhino {RhinoApp.Version.Major}");
			}
		}

		public override string EnglishName { get; } = "EltadorDeletePreviewPicturesCommand";
	}
}
