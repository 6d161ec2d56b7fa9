/*
 * Runs dispatched work on the host UI thread in manual mode, draining the queue when the host goes
 * idle or 100 ms after new work is staged, whichever comes first.
 */
using System;
using Eltador.Threading;
using Microsoft.Extensions.Logging;
using Rhino;

namespace Eltador.Rhino.Plugin;

public class RhinoCadDispatcher : global::Eltador.Threading.CadDispatcher
{
	private readonly DeferredAction _manualTrigger;

	public RhinoCadDispatcher(ILogger logger)
		: base(new RhinoInternalDispatcher(), DispatchMode.Manual, new DispatchQueue(), logger)
	{
		RhinoApp.Idle += (sender, args) => Dispatch();
		_manualTrigger = new DeferredAction(Dispatch);
	}

	private class RhinoInternalDispatcher : IOperatingSystemDispatcher
	{
		public void Invoke(Action action)
		{
			RhinoApp.InvokeOnUiThread(action);
		}
	}

	protected override void Stage(IGuardedAction guardedAction)
	{
		base.Stage(guardedAction);
		_manualTrigger.Schedule(TimeSpan.FromMilliseconds(100));
	}

	public override void Dispatch()
	{
		// Cancelling first stops a pending timer from dispatching again right after this drain.
		_manualTrigger.Cancel();
		base.Dispatch();
	}
}
