/*
 * Narrows the process-wide exception logging to the plugin's own faults. Rhino runs other plugins
 * in the same process, so an exception whose text and stack trace pass through no Eltador code is
 * ignored.
 */
using System;
using Eltador.Bootstrapping;

namespace Eltador.Rhino.Plugin;

public class RhinoGlobalEventsFilter : IGlobalEventsFilter
{
	public bool ShouldIgnore(Exception exception)
	{
		return exception.ToString().IndexOf(nameof(Eltador), StringComparison.Ordinal) < 0;
	}
}
