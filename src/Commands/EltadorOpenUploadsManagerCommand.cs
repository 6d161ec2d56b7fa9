/*
 * Command that requests the upload management dialog through RhinoUploadManagement. Like the other
 * EltadorCommonCommand subclasses, it returns Success at once and reports failures in an error
 * box.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.Commands
{
	using Eltador.Rhino.Plugin.UserInterface;

	public class EltadorOpenUploadsManagerCommand : EltadorCommonCommand
	{
		private readonly RhinoUploadManagement _uploadManagement;

		public EltadorOpenUploadsManagerCommand(RhinoUploadManagement uploadManagement)
		{
			_uploadManagement = uploadManagement;
		}

		protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
		{
			return _uploadManagement.RequestOpenUploadManagementDialogAsync();
		}

		public override string EnglishName { get; } = "EltadorOpenUploadsManagerCommand";
	}
}
