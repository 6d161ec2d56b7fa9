/*
 * Forwards a request to open the feedback dialog by raising an async event and awaiting its
 * subscribed handlers.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin.UserInterface
{
	public class RhinoFeedbackDialog : ICadFeedbackDialog
	{
		public event EventHandler<AsyncEventArgs> OpenFeedbackDialogRequested;

		public async Task RequestOpenFeedbackDialogAsync()
		{
			await OpenFeedbackDialogRequested.InvokeAsync(this, new AsyncEventArgs());
		}
	}
}
