// Stand-in for RhinoCommon's application object (Rhino.RhinoApp): console output, version 8, and one "UI thread" work queue plus the Idle event, both driven by the host loop.
using System.Collections.Concurrent;

namespace Rhino;

public static class RhinoApp
{
	private static readonly ConcurrentQueue<(Delegate Method, object[] Args)> UiQueue = new();

	public static int ExeVersion => 8;
	public static int ExeServiceRelease => 10;
	public static Version Version { get; } = new(8, 10, 24228, 13001);

	public static event EventHandler Idle;

	public static IntPtr MainWindowHandle() => IntPtr.Zero;

	public static void Write(string message) => Console.Out.Write(message);

	public static void WriteLine(string message) => Console.Out.WriteLine(message);

	public static void SetCommandPrompt(string prompt) => Console.Out.WriteLine(prompt + ":");

	/// <summary>Queues the call for the host loop's UI thread (see <see cref="RunUiQueue"/>); callable from any thread.</summary>
	public static void InvokeOnUiThread(Delegate method, params object[] args) => UiQueue.Enqueue((method, args));

	/// <summary>Host hook: where GetPoint and other prompts read their answer (the host's input lines).</summary>
	internal static Func<string> ReadInputLine { get; set; } = Console.ReadLine;

	internal static bool HasUiWork => !UiQueue.IsEmpty;

	/// <summary>Host hook: runs the calls queued so far on the calling thread (calls they queue wait for the next run); true when any ran.</summary>
	internal static bool RunUiQueue()
	{
		bool ran = false;
		for (int count = UiQueue.Count; count > 0 && UiQueue.TryDequeue(out var call); count--)
		{
			ran = true;
			try
			{
				call.Method.DynamicInvoke(call.Args);
			}
			catch (System.Reflection.TargetInvocationException e)
			{
				Console.Error.WriteLine($"Error in UI thread call: {e.InnerException}");
			}
		}
		return ran;
	}

	/// <summary>Host hook: raises Idle once.</summary>
	internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
}

public static class RhinoMath
{
	public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

	/// <summary>Factor that converts a length in <paramref name="from"/> units to <paramref name="to"/> units.</summary>
	public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPerUnit(from) / MetersPerUnit(to);

	private static double MetersPerUnit(UnitSystem unit) => unit switch
	{
		UnitSystem.Millimeters => 0.001,
		UnitSystem.Centimeters => 0.01,
		UnitSystem.Meters => 1.0,
		UnitSystem.Kilometers => 1000.0,
		UnitSystem.Inches => 0.0254,
		UnitSystem.Feet => 0.3048,
		_ => 1.0,
	};
}

public enum UnitSystem
{
	None = 0,
	Millimeters = 2,
	Centimeters = 3,
	Meters = 4,
	Kilometers = 5,
	Inches = 8,
	Feet = 9,
}
