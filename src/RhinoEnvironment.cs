/*
 * Supplies host identity to the shared environment base: host kind, brand, a version built from
 * the host's version, exe version and service release, and the main window handle.
 */
using System;
using Eltador.Cad;
using Eltador.Rhino.Plugin.UserInterface;
using Eltador.Settings;
using Eltador.Threading;
using Microsoft.Extensions.Logging;
using Rhino;

namespace Eltador.Rhino.Plugin;

public sealed partial class RhinoEnvironment(
	ICadDispatcher dispatcher,
	ILogger logger)
	: CadEnvironment(dispatcher, logger)
{
	/// <summary>
	/// Read once when the object is built and returned unchanged afterward, as is the version
	/// below.
	/// </summary>
	private readonly IntPtr _hostWindowHandle = RhinoApp.MainWindowHandle();
	private readonly ICadDispatcher _cadDispatcher = dispatcher;

	public override HostCad HostCad => HostCad.Rhino;
	public override string HostBrandName => Constants.Rhino.BrandName;
	public override CadVersion SemanticHostVersion { get; } = new RhinoCadVersion(RhinoApp.Version, RhinoApp.ExeVersion, RhinoApp.ExeServiceRelease);

	public override IntPtr GetHostWindowHandle()
	{
		return _hostWindowHandle;
	}
}
