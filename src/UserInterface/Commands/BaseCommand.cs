/*
 * Base class for the add-in's Rhino commands. Rhino calls the sealed RunCommand, which runs the
 * subclass's RunCore. Any exception is logged and shown to the user as an error dialog, and the
 * command then returns Failure.
 */
using System;
using Eltador.Localization;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using static Rhino.UI.Dialogs;

namespace Eltador.Rhino.Plugin.UserInterface.Commands
{
    public abstract class BaseCommand : Command
    {
        protected BaseCommand(ILogger logger)
        {
            Logger = logger;
        }

        public ILogger Logger { get; }

        /// <summary>
        /// Sealed, so subclasses cannot skip the error handling. The dialog shows the exception
        /// message under a localized title.
        /// </summary>
        protected sealed override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                return RunCore(doc, mode);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);

                ShowMessage(
                    exception.Message, 
                    Localization.Commands.Shared_GenericError_Title,
                    ShowMessageButton.OK, 
                    ShowMessageIcon.Error);

                return Result.Failure;
            }
        }

        protected abstract Result RunCore(RhinoDoc doc, RunMode mode);
    }
}
