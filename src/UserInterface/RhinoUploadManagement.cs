/*
 * Forwards a request to open the upload management dialog by raising an async event and awaiting
 * its subscribed handlers.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin.UserInterface
{
	public class RhinoUploadManagement : ICadUploadManagement
	{
		public event EventHandler<AsyncEventArgs> OpenUploadManagementDialogRequested;

		public async Task RequestOpenUploadManagementDialogAsync()
		{
			await OpenUploadManagementDialogRequested.InvokeAsync(this, new AsyncEventArgs());
		}
	}
}
