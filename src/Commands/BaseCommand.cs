/*
 * Base for the plug-in's commands. RunCommand is sealed and hands off to RunCore, so no subclass
 * can bypass its handler, which logs any exception, shows its message in an error box and returns
 * Failure.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Eltador.Rhino.Plugin.Commands
{
	public abstract class BaseCommand : Command
	{
		[Unity.Dependency]
		public ILogger Logger { get; set; }

		protected sealed override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			try
			{
				return RunCore(doc, mode);
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
				Dialogs.ShowMessage(
					ex.Message,
					Localization.Commands.Shared_GenericError_Title,
					ShowMessageButton.OK,
					ShowMessageIcon.Error);
				return Result.Failure;
			}
		}

		protected abstract Result RunCore(RhinoDoc doc, RunMode mode);
	}
}
