// Stand-in: the compiler's marker type for init-only setters and records, which .NET Framework 4.8 lacks.
namespace System.Runtime.CompilerServices
{
	public static class IsExternalInit
	{
	}
}
