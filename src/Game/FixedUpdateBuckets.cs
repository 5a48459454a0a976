using System.Collections.Generic;
using System.Reflection;

namespace Garvetix.Game;

/// <summary>
/// The fixed-update buckets of the simulation, named for profiling and desync reports. Buckets
/// run in ascending order each tick; SimRoot updates the ships of some of them across threads.
/// </summary>
internal static class FixedUpdateBuckets
{
	/// <summary>Part timers, delays and stopwatches counting down.</summary>
	public const int PartTimers = -23;
	/// <summary>Weapon oscillators.</summary>
	public const int Oscillators = -20;
	/// <summary>Ship bodies taking their forces.</summary>
	public const int ShipPhysics = -18;
	public const int ShipAI = -17;
	/// <summary>Resource managers (in parallel).</summary>
	public const int Resources = -15;
	public const int Construction = -14;
	/// <summary>Crew path sets (in parallel).</summary>
	public const int CrewPathing = -13;
	/// <summary>Crew job managers (in parallel).</summary>
	public const int CrewJobs = -12;
	public const int Commands = -9;
	public const int Thrusters = -7;
	public const int Ftl = -6;
	/// <summary>FTL drives spinning up and down.</summary>
	public const int FtlDrives = -5;
	public const int BulletTargeting = -3;
	public const int BulletSteering = -2;
	public const int BulletAcceleration = -1;
	/// <summary>The physics world's step.</summary>
	public const int Physics = 0;
	public const int BulletTargetables = 2;
	public const int BulletHits = 3;
	/// <summary>Bullets dying by lifetime, distance, speed or proximity.</summary>
	public const int BulletDeaths = 5;
	public const int PlanetProximityDamage = 7;
	public const int StructureContiguity = 8;
	public const int Ships = 10;
	public const int Nuggets = 11;
	public const int Stasis = 12;
	/// <summary>Weapons aiming and firing (in parallel).</summary>
	public const int Weapons = 15;
	public const int FanArcs = 16;
	/// <summary>
	/// The aim indicators of directly controlled weapons. They are only shown, so the bucket is not
	/// checked for desyncs.
	/// </summary>
	public const int DirectionalIndicators = 17;
	public const int CapturePoints = 18;
	public const int DistanceThresholds = 21;
	public const int Wanted = 22;

	static readonly Dictionary<int, string> s_names = ReadNames();

	/// <summary>
	/// Maps each bucket number to the name of its constant above.
	/// </summary>
	static Dictionary<int, string> ReadNames()
	{
		var names = new Dictionary<int, string>();
		foreach (var field in typeof(FixedUpdateBuckets).GetFields(BindingFlags.Static | BindingFlags.Public))
		{
			if (field.IsLiteral)
				names[(int)field.GetValue(null)!] = field.Name;
		}
		return names;
	}

	/// <summary>
	/// The name of a bucket, or its number for a bucket with no name here.
	/// </summary>
	public static string GetBucketName(int bucket)
		=> s_names.TryGetValue(bucket, out var name) ? name : bucket.ToString();

	/// <summary>
	/// Whether the bucket changes the state every player simulates, so the game's integrity is
	/// checked after it when desyncs are being looked for. Unnamed buckets and the ones that only
	/// show things are not.
	/// </summary>
	public static bool IsGameplayBucket(int bucket)
		=> bucket != DirectionalIndicators && s_names.ContainsKey(bucket);
}
