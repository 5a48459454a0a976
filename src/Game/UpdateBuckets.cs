using System.Collections.Generic;
using System.Reflection;

namespace Garvetix.Game;

/// <summary>
/// The update buckets of the simulation (once a drawn frame), named for profiling. Buckets run in
/// ascending order; SimRoot updates the objects of some of them across threads.
/// </summary>
internal static class UpdateBuckets
{
	/// <summary>The camera's view controller.</summary>
	public const int ViewController = 1;
	public const int BlueprintContiguity = 2;
	public const int BlueprintDoors = 3;
	public const int Nuggets = 4;
	/// <summary>Media effects following their anchors (in parallel).</summary>
	public const int EffectAnchors = 7;
	public const int ArcShieldEffects = 8;
	/// <summary>Audio effects (in parallel).</summary>
	public const int AudioEffects = 9;
	public const int BeamEffects = 10;
	public const int PartQuadEffects = 11;
	public const int ScreenShakeEffects = 12;
	/// <summary>Particle systems (in parallel).</summary>
	public const int ParticleSystems = 14;
	public const int ParticleEffects = 15;
	public const int BulletSpriteScalers = 16;
	public const int ScreenShake = 17;
	public const int PlayerInput = 18;

	static readonly Dictionary<int, string> s_names = ReadNames();

	/// <summary>
	/// Maps each bucket number to the name of its constant above.
	/// </summary>
	static Dictionary<int, string> ReadNames()
	{
		var names = new Dictionary<int, string>();
		foreach (var field in typeof(UpdateBuckets).GetFields(BindingFlags.Static | BindingFlags.Public))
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
}
