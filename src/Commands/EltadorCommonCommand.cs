/*
 * Starts a command's asynchronous work on the thread pool without awaiting it, so RunCore reports
 * Success at once.
 */
using System;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Eltador.Rhino.Plugin.Commands
{
	public abstract class EltadorCommonCommand : BaseCommand
	{
		protected abstract Task RunCoreAsync(RhinoDoc doc, RunMode mode);

		protected sealed override Result RunCore(RhinoDoc doc, RunMode mode)
		{
			_ = Task.Run(async () =>
			{
				try
				{
					await RunCoreAsync(doc, mode);
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					// This handler runs off the UI thread, so the error box is sent back to the UI
					// thread to be shown.
					RhinoApp.InvokeOnUiThread(new Action(() => Dialogs.ShowMessage(
						ex.Message,
						Localization.Commands.Shared_GenericError_Title,
						ShowMessageButton.OK,
						ShowMessageIcon.Error)));
				}
			});
			return Result.Success;
		}
	}
}
