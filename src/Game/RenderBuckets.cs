namespace Garvetix.Game;

/// <summary>
/// The render buckets of the simulation, from back to front, named for profiling. The media
/// effect buckets (MediaEffectBucketsRules) lie between these.
/// </summary>
internal static class RenderBuckets
{
	public const int Background = -1070;
	public const int BeginResScale1 = -1065;
	/// <summary>Planets behind everything else.</summary>
	public const int PlanetsLower = -1060;
	public const int EndResScale1 = -1055;
	/// <summary>The rings around planets that damage ships near them.</summary>
	public const int PlanetDamageRings = -1050;
	public const int Grid = -1040;
	/// <summary>Rings of points of interest and capture points.</summary>
	public const int Rings = -1030;
	public const int Underlay = -1020;
	public const int CaptureBackground = -1015;
	public const int BeginFog = -1011;
	/// <summary>The fog of war.</summary>
	public const int Shroud = -1010;
	/// <summary>Rings of points of interest shown only in the fog.</summary>
	public const int FogOnlyRings = -1009;
	public const int EndFog = -1008;
	public const int BeginResScale2 = -1005;
	public const int ShipRenderers = -1003;
	public const int ShipsLowest = -1002;
	public const int ShipsLow = 10;
	public const int ShipCrew = 11;
	public const int ShipsHigh = 1150;
	public const int Blueprints = 3100;
	public const int Nuggets = 3160;
	public const int ShipsHighest = 3180;
	public const int LightBuffer = 5000;
	public const int EndResScale2 = 5020;
	/// <summary>Planets in front of everything else.</summary>
	public const int PlanetsUpper = 5040;
	public const int Overlay = 5050;
}
