/*
 * Abstract base for the add-in's asynchronous commands: each subclass hands its work back as a
 * Task from RunCoreAsync.
 */
using System;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using static Rhino.UI.Dialogs;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public abstract class EltadorCommonCommand : BaseCommand
    {
        protected EltadorCommonCommand(ILogger logger)
            : base(logger)
        {
        }

        protected abstract Task RunCoreAsync(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// The work runs on without being awaited; a failure is logged and shown on the UI thread
        /// as BaseCommand does.
        /// </summary>
        protected sealed override Result RunCore(RhinoDoc doc, RunMode mode)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await RunCoreAsync(doc, mode);
                }
                catch (Exception exception)
                {
                    Logger.LogException(exception);
                    RhinoApp.InvokeOnUiThread(new Action(() => ShowMessage(
                        exception.Message,
                        Localization.Commands.Shared_GenericError_Title,
                        ShowMessageButton.OK,
                        ShowMessageIcon.Error)));
                }
            });
            return Result.Success;
        }
    }
}
