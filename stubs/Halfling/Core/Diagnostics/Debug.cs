// Stand-in for the missing Halfling engine: Halfling.Diagnostics.Debug, the engine's debug checks.
using Halfling.Logging;

namespace Halfling.Diagnostics;

/// <summary>Debug checks: a failed assertion is logged as an error.</summary>
public static class Debug
{
	public static void Assert(bool condition, string? message = null)
	{
		if (!condition)
			Logger.LogError("Assertion failed" + (message == null ? "." : ": " + message) + Environment.NewLine + Environment.StackTrace);
	}
}
