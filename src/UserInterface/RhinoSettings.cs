/*
 * Forwards a request to open the general settings dialog by raising an async event and awaiting
 * its handlers.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin.UserInterface
{
	public class RhinoSettings : ICadSettings
	{
		public event EventHandler<AsyncEventArgs> OpenGeneralSettingsDialogRequested;

		public async Task RequestOpenSettingsDialogAsync()
		{
			await OpenGeneralSettingsDialogRequested.InvokeAsync(this, new AsyncEventArgs());
		}
	}
}
