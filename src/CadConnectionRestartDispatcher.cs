/*
 * Runs a connection restart on the host dispatcher as a remote-sourced call, first draining the
 * synchronized event queue so queued events finish before the restart runs.
 */
using System;
using System.Threading.Tasks;
using Eltador.Async;
using Eltador.Cad.Remote;
using Eltador.Threading;

namespace Eltador.Rhino.Plugin;

public class CadConnectionRestartDispatcher(ICadDispatcher dispatcher, ISynchronizedEventQueue eventQueue)
	: ICadConnectionRestartDispatcher
{
	public Task<T> InvokeAsync<T>(Func<T> restartConnection)
	{
		// The flush blocks inside the dispatched call, so the restart cannot begin until the flush
		// completes.
		return dispatcher.InvokeAsync(() =>
		{
			// To ensure that all objects are loaded, we try to flush all remaining event before restartning the connection.
			// Relevant, e.g. when document switch events would have required object meshes that would have been loaded with the current connection.
			eventQueue.FlushAsync().GetAwaiter().GetResult();
			return restartConnection();
		}, DispatchSource.Remote);
	}
}
