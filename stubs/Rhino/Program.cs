// Stand-in for the Rhino application: loads the plug-in beside it, opens a document and runs input lines as commands.
// Its main thread plays Rhino's UI thread: it runs the InvokeOnUiThread queue and raises Idle.
// Usage: mono Rhino.exe [document]
// Input lines: a plug-in command's English name; _Open path; _Save [path]; _New; _Import path; _Delete name;
// _NamedView name; _Undo; _Redo; _Exit. Empty lines and lines starting with '#' are skipped.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

namespace RhinoHost;

internal static class Program
{
	private const string PlugInFileName = "Eltador.Rhino.Plugin.dll";
	private static readonly BlockingCollection<string> InputLines = new();
	private static readonly Stopwatch SinceIdle = Stopwatch.StartNew();

	private static int Main(string[] args)
	{
		var reader = new Thread(() =>
		{
			string line;
			while ((line = Console.In.ReadLine()) != null)
				InputLines.Add(line);
			InputLines.CompleteAdding();
		}) { IsBackground = true };
		reader.Start();
		RhinoApp.ReadInputLine = () => InputLines.TryTake(out var line, Timeout.Infinite) ? Echo(line, "> ") : null;

		RhinoApp.WriteLine($"Rhino stand-in {RhinoApp.Version}");
		LoadPlugIns();
		Settle(TimeSpan.FromMilliseconds(250));

		if (args.Length > 0)
			OpenDocument(args[0]);
		else
			RhinoDoc.Create(null);
		Settle(TimeSpan.FromMilliseconds(250));

		while (true)
		{
			Pump();
			if (!InputLines.TryTake(out var line, 20))
			{
				if (InputLines.IsCompleted)
					break;
				continue;
			}
			var text = Echo(line).Trim();
			if (text.Length == 0 || text.StartsWith("#"))
				continue;
			if (!Execute(text))
				break;
			Settle(TimeSpan.FromMilliseconds(250));
		}

		Settle(TimeSpan.FromMilliseconds(500));
		RhinoDoc.ActiveDoc?.Close();
		Settle(TimeSpan.FromMilliseconds(500));
		foreach (var plugIn in PlugIn.Loaded.AsEnumerable().Reverse().ToList())
		{
			try
			{
				plugIn.Shutdown();
			}
			catch (Exception e)
			{
				RhinoApp.WriteLine($"Shutdown of {plugIn.Key} failed: {e}");
			}
		}
		return 0;
	}

	private static string Echo(string line, string prefix = "Command: ")
	{
		RhinoApp.WriteLine(prefix + line);
		return line;
	}

	/// <summary>Finds the PlugIn classes in the plug-in assembly beside the program and loads each one as Rhino does.</summary>
	private static void LoadPlugIns()
	{
		var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PlugInFileName);
		if (!File.Exists(file))
		{
			RhinoApp.WriteLine($"No plug-in found ({file}).");
			return;
		}
		Type[] types;
		try
		{
			var assembly = Assembly.LoadFrom(file);
			try
			{
				types = assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				types = e.Types.Where(t => t != null).ToArray();
			}
		}
		catch (Exception e) when (e is IOException or BadImageFormatException)
		{
			RhinoApp.WriteLine($"Cannot load {file}: {e.Message}");
			return;
		}
		foreach (var type in types.Where(IsPlugInClass))
		{
			try
			{
				var plugIn = (PlugIn)Activator.CreateInstance(type);
				var result = plugIn.Load(out var message);
				RhinoApp.WriteLine($"Plug-in {type.FullName} loaded: {result}{(string.IsNullOrEmpty(message) ? "" : " " + message)}");
			}
			catch (Exception e)
			{
				RhinoApp.WriteLine($"Plug-in {type.FullName} failed to load: {(e is TargetInvocationException { InnerException: { } inner } ? inner : e)}");
			}
		}
	}

	/// <summary>A concrete PlugIn class with a public parameterless constructor (a type that cannot be loaded is none).</summary>
	private static bool IsPlugInClass(Type type)
	{
		try
		{
			return typeof(PlugIn).IsAssignableFrom(type) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null;
		}
		catch (TypeLoadException)
		{
			return false;
		}
	}

	/// <summary>Runs one input line; false ends the session.</summary>
	private static bool Execute(string line)
	{
		var space = line.IndexOf(' ');
		var name = space < 0 ? line : line.Substring(0, space);
		var argument = space < 0 ? "" : line.Substring(space + 1).Trim().Trim('"');
		var doc = RhinoDoc.ActiveDoc;
		try
		{
			switch (name.ToLowerInvariant())
			{
				case "_exit":
					return false;
				case "_new":
					doc?.Close();
					RhinoDoc.Create(null);
					break;
				case "_open":
					OpenDocument(argument);
					break;
				case "_save":
					var path = argument.Length > 0 ? argument : doc?.Path;
					if (doc == null || string.IsNullOrEmpty(path))
						RhinoApp.WriteLine("_Save needs a file name for an untitled document.");
					else if (doc.SaveAs(path))
						RhinoApp.WriteLine($"Saved {doc.Path}");
					break;
				case "_import":
					if (doc != null && doc.Import(argument))
						RhinoApp.WriteLine($"Imported {argument}");
					break;
				case "_delete":
					Delete(doc, argument);
					break;
				case "_namedview":
					var index = doc?.NamedViews.FindByName(argument) ?? -1;
					if (index < 0)
						RhinoApp.WriteLine($"No named view \"{argument}\".");
					else if (doc.NamedViews.Restore(index, doc.Views.ActiveView.ActiveViewport))
						RhinoApp.WriteLine($"Restored named view \"{argument}\".");
					break;
				case "_undo":
				case "_redo":
					var step = doc?.Undo(redo: name.Equals("_redo", StringComparison.OrdinalIgnoreCase));
					RhinoApp.WriteLine(step == null ? $"Nothing to {name.Substring(1).ToLowerInvariant()}." : $"{name.Substring(1)}: {step}");
					break;
				default:
					var command = Command.Registered.FirstOrDefault(c => string.Equals(c.EnglishName, name.TrimStart('_', '-'), StringComparison.OrdinalIgnoreCase));
					if (command == null)
						RhinoApp.WriteLine($"Unknown command: {name}");
					else if (doc == null)
						RhinoApp.WriteLine("No document is open.");
					else if (command.Run(doc) is var result && result != Result.Success)
						RhinoApp.WriteLine($"{command.EnglishName}: {result}");
					break;
			}
		}
		catch (Exception e)
		{
			RhinoApp.WriteLine($"{name} failed: {e}");
		}
		return true;
	}

	/// <summary>Closes the active document and opens the file; a file that cannot be read leaves a new empty document.</summary>
	private static void OpenDocument(string path)
	{
		if (!File.Exists(path))
		{
			RhinoApp.WriteLine($"No file {path}.");
			if (RhinoDoc.ActiveDoc == null)
				RhinoDoc.Create(null);
			return;
		}
		var current = RhinoDoc.ActiveDoc;
		if (current != null && !string.Equals(current.Path, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
			current.Close();
		if (RhinoDoc.Open(path, out _) is { } doc)
			RhinoApp.WriteLine($"Opened {doc.Path}");
		else
			RhinoDoc.Create(null);
	}

	/// <summary>Deletes the objects of that name, or else the block of that name with its instances.</summary>
	private static void Delete(RhinoDoc doc, string name)
	{
		if (doc == null)
			return;
		var objects = doc.Objects.Where(o => o.Attributes.Name == name).ToList();
		if (objects.Count > 0)
		{
			int deleted = objects.Count(o => doc.Objects.Delete(o));
			RhinoApp.WriteLine($"Deleted {deleted} object(s) named \"{name}\".");
		}
		else if (doc.InstanceDefinitions.Find(name) is { } block && doc.InstanceDefinitions.Delete(block))
		{
			RhinoApp.WriteLine($"Deleted block \"{name}\" and its instances.");
		}
		else
		{
			RhinoApp.WriteLine($"Nothing named \"{name}\".");
		}
	}

	/// <summary>One turn of the UI loop: runs the queued UI-thread calls, then raises Idle (at least every 50 ms).</summary>
	private static void Pump()
	{
		bool ran = RunUiQueueSafely();
		if (ran || SinceIdle.ElapsedMilliseconds >= 50)
		{
			try
			{
				RhinoApp.RaiseIdle();
			}
			catch (Exception e)
			{
				RhinoApp.WriteLine($"Error in Idle handler: {e}");
			}
			SinceIdle.Restart();
		}
	}

	private static bool RunUiQueueSafely()
	{
		try
		{
			return RhinoApp.RunUiQueue();
		}
		catch (Exception e)
		{
			RhinoApp.WriteLine($"Error on the UI thread: {e}");
			return true;
		}
	}

	/// <summary>Keeps the UI loop turning until no UI-thread work has come for the quiet time (at most a minute).</summary>
	private static void Settle(TimeSpan quietTime)
	{
		var total = Stopwatch.StartNew();
		var quiet = Stopwatch.StartNew();
		while (quiet.Elapsed < quietTime && total.Elapsed < TimeSpan.FromMinutes(1))
		{
			if (RhinoApp.HasUiWork)
				quiet.Restart();
			Pump();
			Thread.Sleep(10);
		}
	}
}
