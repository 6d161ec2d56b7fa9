/*
 * Starting the plug-in must make it available, expose its host CAD as "Rhino" and register its
 * start command.
 */
using Rhino.Commands;
using Xunit;

namespace Eltador.Rhino.Plugin.Tests;

public class StartTests
{
	[Fact]
	public void PluginStartsHandsItsCadToTheConsumerAndRegistersItsCommands()
	{
		Assert.NotNull(PluginHost.Plugin);
		Assert.Equal("Rhino", PluginHost.Cad.Environment.HostBrandName);
		Assert.Contains(Command.Registered, c => c.EnglishName == "EltadorStartCommand");
	}
}
