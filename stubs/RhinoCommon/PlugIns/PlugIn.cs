// Stand-in for RhinoCommon's plug-in and command bases (Rhino.PlugIns.PlugIn, PersistentSettings; Rhino.Commands.Command, Result, RunMode, CustomUndoEventArgs).
// The host program drives load, commands, shutdown and document data through internal hooks; settings are kept in a file between runs.
using System.IO;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
	public abstract class PlugIn
	{
		private PersistentSettings _settings;

		protected PlugIn() { }

		/// <summary>The plug-ins the host has loaded, in load order.</summary>
		internal static List<PlugIn> Loaded { get; } = new();

		public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
		public Assembly Assembly => GetType().Assembly;
		/// <summary>The key of the plug-in's data in document files and of its settings file.</summary>
		internal string Key => GetType().FullName;

		/// <summary>Kept in LocalApplicationData/RhinoStandIn/&lt;plug-in type&gt;.settings.txt.</summary>
		public PersistentSettings Settings => _settings ??= new PersistentSettings(Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RhinoStandIn", Key + ".settings.txt"));

		protected virtual void CreateCommands() { }

		protected bool RegisterCommand(Command command)
		{
			if (command == null || Command.Registered.Any(c => c.EnglishName == command.EnglishName))
				return false;
			Command.Registered.Add(command);
			return true;
		}

		protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

		protected virtual void OnShutdown() { }

		protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;

		protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }

		protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

		/// <summary>Host hook: registers the plug-in, creates its commands, then calls OnLoad.</summary>
		internal LoadReturnCode Load(out string errorMessage)
		{
			errorMessage = "";
			Loaded.Add(this);
			CreateCommands();
			var result = OnLoad(ref errorMessage);
			if (result != LoadReturnCode.Success)
				Loaded.Remove(this);
			return result;
		}

		/// <summary>Host hook: OnShutdown.</summary>
		internal void Shutdown()
		{
			OnShutdown();
			Loaded.Remove(this);
		}

		/// <summary>The bytes the plug-in writes for the document; null when it does not want to write.</summary>
		internal byte[] WriteDocumentData(RhinoDoc doc, FileWriteOptions options)
		{
			if (!ShouldCallWriteDocument(options))
				return null;
			using var stream = new MemoryStream();
			WriteDocument(doc, new BinaryArchiveWriter(stream), options);
			return stream.ToArray();
		}

		internal void ReadDocumentData(RhinoDoc doc, byte[] data, FileReadOptions options)
		{
			using var stream = new MemoryStream(data);
			ReadDocument(doc, new BinaryArchiveReader(stream), options);
		}
	}

	public class PersistentSettings
	{
		private readonly string _file;
		private readonly Dictionary<string, string> _values = new();

		internal PersistentSettings(string file)
		{
			_file = file;
			if (!File.Exists(file))
				return;
			foreach (var line in File.ReadAllLines(file))
			{
				int separator = line.IndexOf('=');
				if (separator > 0)
					_values[Unescape(line.Substring(0, separator))] = Unescape(line.Substring(separator + 1));
			}
		}

		public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;

		public void SetString(string key, string value)
		{
			if (value == null)
				_values.Remove(key);
			else
				_values[key] = value;
			Directory.CreateDirectory(Path.GetDirectoryName(_file));
			File.WriteAllLines(_file, _values.Select(v => Escape(v.Key) + "=" + Escape(v.Value)));
		}

		private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("=", "\\e");

		private static string Unescape(string text)
		{
			var result = new System.Text.StringBuilder();
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] != '\\' || i + 1 == text.Length)
				{
					result.Append(text[i]);
					continue;
				}
				char code = text[++i];
				result.Append(code switch { 'n' => '\n', 'r' => '\r', 'e' => '=', _ => code });
			}
			return result.ToString();
		}
	}

	public enum PlugInLoadTime
	{
		AtStartup = 1,
		WhenNeeded = 2,
	}

	public enum LoadReturnCode
	{
		Success = 1,
		ErrorNoDialog = 3,
	}
}

namespace Rhino.Commands
{
	public abstract class Command
	{
		protected Command() { }

		/// <summary>Commands registered by the loaded plug-ins.</summary>
		internal static List<Command> Registered { get; } = new();

		public abstract string EnglishName { get; }

		protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

		/// <summary>Host hook: runs the command interactively.</summary>
		internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
	}

	public class CustomUndoEventArgs : EventArgs
	{
		internal CustomUndoEventArgs(RhinoDoc document) => Document = document;

		public RhinoDoc Document { get; }
	}

	public enum Result
	{
		Success = 0,
		Failure = 3,
	}

	public enum RunMode
	{
		Interactive = 0,
	}
}
