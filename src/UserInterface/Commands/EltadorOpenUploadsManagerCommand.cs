/*
 * Opens the upload management dialog by delegating to the injected upload-management object and
 * handing back the task of that request.
 */
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public class EltadorOpenUploadsManagerCommand : EltadorCommonCommand
    {
        private readonly RhinoUploadManagement _uploadManagement;

        public EltadorOpenUploadsManagerCommand(RhinoUploadManagement uploadManagement, ILogger logger)
            : base(logger)
        {
            _uploadManagement = uploadManagement;
        }

        protected override Task RunCoreAsync(RhinoDoc doc, RunMode mode)
        {
            // The command's task is the dialog request's task.
            return _uploadManagement.RequestOpenUploadManagementDialogAsync();
        }

        public override string EnglishName => nameof(EltadorOpenUploadsManagerCommand);
    }
}
