using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml;
using Eltador.Bootstrapping;
using Eltador.IO;
using Eltador.Rhino.Plugin.UserInterface;
using Rhino.Commands;
using Rhino.PlugIns;
using Xunit;

namespace Eltador.Rhino.Plugin.Tests;

public class ToolbarTests
{
	private const string Key = "ToolbarVersion";
	private static readonly string Rui = Path.Combine(SpecialPaths.ThisAssemblyDir, "Eltador.Rhino.Plugin.rui");

	[Fact]
	public void TheBuildShipsTheGeneratedToolbarWithAButtonPerCommand()
	{
		_ = PluginHost.Plugin;
		var isMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
		var shipped = new XmlDocument();
		shipped.Load(Rui);
		Assert.Equal(new ToolbarGenerator(8, isMac).GenerateXmlToolbar().OuterXml, shipped.OuterXml);

		// Every registered command but the maintenance one has a button; the Windows toolbar adds Envision Live Link,
		// a command the plug-in registers on Windows only.
		var commands = Command.Registered.Select(c => "!" + c.EnglishName).Where(s => s != "!EltadorDeletePreviewPicturesCommand");
		if (!isMac)
			commands = commands.Append("!EnvisionLiveLinkStartCommand").Distinct();
		var macros = shipped.SelectNodes("/RhinoUI/macros/macro_item")!.Cast<XmlElement>().ToList();
		Assert.Equal(commands.OrderBy(s => s), macros.Select(m => m["script"]!.InnerText).OrderBy(s => s));
		foreach (var macro in macros)
		{
			foreach (XmlElement toolbar in shipped.SelectNodes("/RhinoUI/tool_bars/tool_bar")!)
				Assert.Single(toolbar.SelectNodes($"tool_bar_item[left_macro_id='{macro.GetAttribute("guid")}']")!.Cast<XmlNode>());
			Assert.NotNull(shipped.SelectSingleNode($"/RhinoUI/icons/icon[@guid='{macro.GetAttribute("bitmap_id")}']/light/*"));
		}
	}

	[Fact]
	public void AnSvgIconThatStartsWithAnXmlDeclarationIsEmbedded()
	{
		var icon = Path.Combine(new SpecialPaths().ResourcesDirectory, "about.svg");
		var original = File.ReadAllText(icon);
		File.WriteAllText(icon, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + original);
		try
		{
			// The toolbar is read back as the host reads the written .rui.
			var toolbar = new XmlDocument();
			toolbar.LoadXml(new ToolbarGenerator(8, RuntimeInformation.IsOSPlatform(OSPlatform.OSX)).GenerateXmlToolbar().OuterXml);

			Assert.NotNull(toolbar.SelectSingleNode("/RhinoUI/icons/icon[@name='about.svg']/light/*"));
		}
		finally
		{
			File.WriteAllText(icon, original);
		}
	}

	[Theory]
	[InlineData(null, true)] // first load: nothing recorded yet
	[InlineData("0F0F0F0F", true)] // the .rui changed since the last load
	[InlineData("lower-case hash", false)] // unchanged: the hashes compare without regard to case
	public void LoadRecordsTheToolbarHashAndDeletesTheStagedCopyWhenTheHashChanged(string? recorded, bool deleted)
	{
		var hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(Rui))).Replace("-", "");
		PluginHost.Plugin.Settings.SetString(Key, recorded == "lower-case hash" ? hash.ToLowerInvariant() : recorded);

		var staged = Deploy();

		Assert.Equal(hash, PluginHost.Plugin.Settings.GetString(Key, null));
		Assert.Equal(deleted, !File.Exists(staged));
	}

	[Fact]
	public void AMissingToolbarIsLoggedAndLeavesSettingAndStagedCopyAlone()
	{
		PluginHost.Plugin.Settings.SetString(Key, "0F0F0F0F");
		File.Move(Rui, Rui + ".away");
		string staged;
		try
		{
			staged = Deploy();
		}
		finally
		{
			File.Move(Rui + ".away", Rui);
		}

		Assert.Equal("0F0F0F0F", PluginHost.Plugin.Settings.GetString(Key, null));
		Assert.True(File.Exists(staged));
	}

	/// <summary>
	/// Deploys as the plug-in's OnLoad does, with the user's settings folder (where Rhino 8 stages the toolbar) in a
	/// fresh temporary folder that holds a staged copy; returns the staged copy's path.
	/// </summary>
	private static string Deploy()
	{
		var config = Path.Combine(Path.GetTempPath(), "eltador-tests", Guid.NewGuid().ToString("N"));
		var staged = Path.Combine(config, "McNeel", "Rhinoceros", "8.0", "settings", "Scheme__Default", "Eltador.Rhino.Plugin_e32deab7-08fc-43b2-8a5b-e9178af2b40b.xml");
		Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
		File.WriteAllText(staged, "<RhinoUI />");
		var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
		try
		{
			PluginHost.Services.Resolve<UserInterface.ToolbarDeployment>(DependencyOverride.Create<PlugIn>(PluginHost.Plugin)).Deploy();
		}
		finally
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
		}
		return staged;
	}
}
