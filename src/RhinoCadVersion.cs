using System;

namespace Eltador.Rhino.Plugin;

public record RhinoCadVersion : CadVersion
{
	private readonly Version _rhinoVersion;
	private readonly int _exeVersion;
	private readonly int _exeReleaseVersion;

	public RhinoCadVersion(Version rhinoVersion, int exeVersion, int exeReleaseVersion)
		: base(rhinoVersion.Major, rhinoVersion.Minor)
	{
		_rhinoVersion = rhinoVersion;
		_exeVersion = exeVersion;
		_exeReleaseVersion = exeReleaseVersion;
	}

	public override string ToSemanticString()
		=> GetTwoDigitString();

	public override string ToInformationalString()
		=> $"{Constants.Rhino.BrandName} {_exeVersion} SR {_exeReleaseVersion} ({_rhinoVersion})";
}
