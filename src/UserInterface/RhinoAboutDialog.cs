/*
 * Forwards a request to open the about dialog by raising an async event and awaiting its handlers.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin.UserInterface
{
	public class RhinoAboutDialog : ICadAboutDialog
	{
		public event EventHandler<AsyncEventArgs> OpenAboutDialogRequested;

		public async Task RequestOpenAboutDialogAsync()
		{
			await OpenAboutDialogRequested.InvokeAsync(this, new AsyncEventArgs());
		}
	}
}
