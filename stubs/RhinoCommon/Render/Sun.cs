// Stand-in for RhinoCommon's sun (Rhino.Render.Sun): the document sun's settings; every edit raises Sun.Changed.
namespace Rhino.Render;

public class Sun
{
	private bool _enabled;
	private bool _manualControlOn;
	private double _azimuth, _altitude, _north = 90.0, _latitude, _longitude, _timeZone;
	private DateTime _localDateTime = new(2024, 6, 21, 12, 0, 0, DateTimeKind.Unspecified);

	internal Sun(RhinoDoc document)
	{
		Document = document;
	}

	public static event EventHandler<RenderPropertyChangedEvent> Changed;

	internal RhinoDoc Document { get; }

	public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

	public bool ManualControlOn { get => _manualControlOn; set => Set(ref _manualControlOn, value); }

	/// <summary>Degrees clockwise from north (manual control).</summary>
	public double Azimuth { get => _azimuth; set => Set(ref _azimuth, value); }

	/// <summary>Degrees above the horizon (manual control).</summary>
	public double Altitude { get => _altitude; set => Set(ref _altitude, value); }

	/// <summary>Degrees from the world x axis to north (90 = north along +y).</summary>
	public double North { get => _north; set => Set(ref _north, value); }

	public double Latitude { get => _latitude; set => Set(ref _latitude, value); }

	public double Longitude { get => _longitude; set => Set(ref _longitude, value); }

	/// <summary>Hours from UTC of the local time.</summary>
	public double TimeZone { get => _timeZone; set => Set(ref _timeZone, value); }

	/// <summary>The local time, or the same moment in UTC.</summary>
	public DateTime GetDateTime(DateTimeKind kind) => kind == DateTimeKind.Utc
		? DateTime.SpecifyKind(_localDateTime.AddHours(-_timeZone), DateTimeKind.Utc)
		: DateTime.SpecifyKind(_localDateTime, kind);

	public void SetDateTime(DateTime time, DateTimeKind kind)
	{
		var local = kind == DateTimeKind.Utc ? time.AddHours(_timeZone) : time;
		Set(ref _localDateTime, DateTime.SpecifyKind(local, DateTimeKind.Unspecified));
	}

	private void Set<T>(ref T field, T value)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
			return;
		field = value;
		Changed?.Invoke(this, new RenderPropertyChangedEvent(Document, 0));
	}
}

public class RenderPropertyChangedEvent : EventArgs
{
	internal RenderPropertyChangedEvent(RhinoDoc document, int context)
	{
		Document = document;
		Context = context;
	}

	public RhinoDoc Document { get; }

	public int Context { get; }
}
