/*
 * Forwards a request to open the user area by raising an async event and awaiting its handlers,
 * next to an event for opening the store.
 */
using System;
using System.Threading.Tasks;
using Eltador.Cad;

namespace Eltador.Rhino.Plugin.UserInterface
{
	public class RhinoLicense : ICadLicense
	{
		public event EventHandler<AsyncEventArgs> OpenEltadorStoreRequested;
		public event EventHandler<AsyncEventArgs> OpenUserAreaRequested;

		public async Task RequestOpenUserAreaDialogAsync()
		{
			await OpenUserAreaRequested.InvokeAsync(this, new AsyncEventArgs());
		}
	}
}
