// Test harness: loads the plug-in once the way the host does (the internal constructor with a consumer that keeps the ICad),
// opens documents written in the host's text format, runs commands, and plays the host's UI loop between steps.
using System.Diagnostics;
using System.IO;
using Eltador.Cad;
using Microsoft.Extensions.Logging.Abstractions;
using Rhino;
using Rhino.Commands;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Eltador.Rhino.Plugin.Tests;

public static class PluginHost
{
	private static readonly RecordingConsumer Consumer = new();

	static PluginHost()
	{
		Plugin = new EltadorRhinoPlugin(Consumer, NullLoggerFactory.Instance, null, provider => Services = provider);
		Plugin.Load(out _);
		Pump();
	}

	public static EltadorRhinoPlugin Plugin { get; }

	/// <summary>The plug-in's service container, for what the host cannot reach (a command not registered on this platform).</summary>
	public static IServiceProvider Services { get; private set; } = null!;

	public static ICad Cad => Consumer.Cad!;

	/// <summary>Closes the active document and opens one with the given content of the host's document format.</summary>
	public static RhinoDoc Open(string content, string name = "test")
	{
		var path = Path.Combine(Path.GetTempPath(), "eltador-tests", Guid.NewGuid().ToString("N"), name + ".txt");
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, content);
		return OpenFile(path);
	}

	public static RhinoDoc OpenFile(string path)
	{
		_ = Plugin;
		RhinoDoc.ActiveDoc?.Close();
		Pump();
		var doc = RhinoDoc.Open(path, out _);
		Pump();
		return doc;
	}

	/// <summary>Runs a registered command on the active document, then lets its work finish.</summary>
	public static Result Run(string englishName)
	{
		var command = Command.Registered.Single(c => c.EnglishName == englishName);
		var result = command.Run(RhinoDoc.ActiveDoc);
		Pump();
		return result;
	}

	/// <summary>Plays the host's UI loop until nothing is left to do for a while.</summary>
	public static void Pump(int quietMilliseconds = 150)
	{
		var quiet = Stopwatch.StartNew();
		var limit = Stopwatch.StartNew();
		while (quiet.ElapsedMilliseconds < quietMilliseconds && limit.ElapsedMilliseconds < 10000)
		{
			if (RhinoApp.RunUiQueue())
				quiet.Restart();
			RhinoApp.RaiseIdle();
			Thread.Sleep(5);
		}
	}

	/// <summary>Waits for a task while playing the host's UI loop, as the host does while the renderer's call runs.</summary>
	public static T Wait<T>(Task<T> task)
	{
		Wait((Task)task);
		return task.Result;
	}

	public static void Wait(Task task)
	{
		var limit = Stopwatch.StartNew();
		while (!task.IsCompleted && limit.ElapsedMilliseconds < 20000)
		{
			RhinoApp.RunUiQueue();
			RhinoApp.RaiseIdle();
			Thread.Sleep(5);
		}
		task.GetAwaiter().GetResult();
		Pump();
	}

	private sealed class RecordingConsumer : ICadConsumer
	{
		public ICad? Cad { get; private set; }

		public Task StartupAsync(ICad cad)
		{
			Cad = cad;
			return Task.CompletedTask;
		}

		public Task ShutdownAsync(ConsumerShutdownReason reason) => Task.CompletedTask;
	}
}
