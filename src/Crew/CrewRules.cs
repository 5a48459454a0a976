using Garvetix.Simulation.MediaEffects;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Crew
{
	/// <summary>
	/// The game's crew settings (Rules.Crew): how crew walk, fly, breathe and take jobs. Drawing
	/// settings carry no PortableHash, so changing how crew look leaves the rules' portable hash
	/// unchanged.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	internal class CrewRules
	{
		/// <summary>
		/// The money value of one crew member, in ship values and hiring costs.
		/// </summary>
		[Serialize]
		[PortableHash]
		public int CostPerCrew;

		/// <summary>
		/// Walking speed in cells per second on a part with a crew speed factor of 1.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float BaseSpeed;

		/// <summary>
		/// Flying speed of crew in space, in world units per second.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float SpaceSpeed;

		/// <summary>
		/// How often each crew member moves and works.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float CrewUpdatesPerSecond;

		/// <summary>
		/// Health of a crew member in space.
		/// </summary>
		[Serialize]
		[PortableHash]
		public int Health;

		/// <summary>
		/// How long a full oxygen tank lasts in space.
		/// </summary>
		[Serialize]
		[PortableHash]
		public Time OxygenDuration;

		/// <summary>
		/// The oxygen fraction at or below which crew in space go back to refill.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float OxygenWarningLevel;

		/// <summary>
		/// Radius of a crew member in space, for hits, picking and drawing.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float Radius;

		/// <summary>
		/// Beyond this distance from its home ship a crew member is in danger of losing it.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float LoseHomeShipWarningDistance;

		/// <summary>
		/// How far outside its home ship's bounds a crew member in space keeps when following it.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float FollowShipDistance;

		/// <summary>
		/// How far homeless crew wander from where they started.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float HomelessWanderDistance;

		/// <summary>
		/// How near crew in space come to a part they build.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float ConstructDistance;

		/// <summary>
		/// How far past its target a crew member in space still picks up a nugget.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float ExtraNuggetCollectDistance;

		/// <summary>
		/// Nuggets faster than this can't be caught by crew.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float MaxNuggetCollectSpeed;

		[Serialize]
		[PortableHash]
		public float JobAssignmentsPerSecond;

		[Serialize]
		[PortableHash]
		public float LowPriorityJobAssignmentsPerSecond;

		/// <summary>
		/// Crew this much farther away than the best found still count as equally good for a job.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float EqualPriorityJobDistanceThreshold;

		/// <summary>
		/// The same, for crew off their ship.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float OffShipEqualPriorityJobDistanceThreshold;

		/// <summary>
		/// The most cells one search for crew visits.
		/// </summary>
		[Serialize]
		[PortableHash]
		public int MaxCrewSearchIterations;

		/// <summary>
		/// The traffic a walked path adds along its cells, spread over the path.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float TotalPathTrafficIncrease;

		[Serialize]
		[PortableHash]
		public float ResourceSearchesPerSecond;

		/// <summary>
		/// Expensive checks per second of each manual resource transfer job.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float ManualTransferJobExpensiveCheckInterval;

		/// <summary>
		/// Expensive checks per second of each salvage job.
		/// </summary>
		[Serialize]
		[PortableHash]
		public float SalvageJobExpensiveCheckInterval;

		/// <summary>
		/// Shows the effects of crew at work even under a closed roof.
		/// </summary>
		[Serialize(Optional = true)]
		public bool AlwaysDrawMediaEffect;

		/// <summary>
		/// Played from a crew member in space to the part it builds.
		/// </summary>
		[Serialize(Optional = true)]
		public MediaEffectRules? ConstructionBeamEffect;

		[Serialize]
		public ISprite ToolIcon;

		[Serialize]
		public Material SpaceCrewAtlasMaterial;

		[Serialize]
		public Material SpaceCrewDiffuseAtlasMaterial;

		[Serialize]
		public Material SpaceCrewNormalsAtlasMaterial;
	}
}
