/*
 * Keeps a static table of barriers, each a location and a normal, addressed by ushort IDs.
 * AllocBarrier hands out the IDs in sequence and SetBarrier overwrites a slot. The updater itself
 * takes a per-particle barrier ID channel and a location channel as input.
 */
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
[SerialDerivedType("Barrier")]
internal class ParticleBarrier : BaseParticleDataUpdater
{
	static ushort s_nextBarrierID;

	/// <summary>
	/// There is one slot for every possible ushort value, so any ID indexes within bounds.
	/// </summary>
	private static readonly (Vector2, Vector2)[] s_barriers = new (Vector2 Loc, Vector2 Nrml)[0x10000];

	public static ushort AllocBarrier(Vector2 loc = default, Vector2 nrml = default)
	{
		ushort id = s_nextBarrierID++;
		s_barriers[id] = (loc, nrml);
		return id;
	}

	public static void SetBarrier(ushort id, Vector2 loc, Vector2 nrml)
	{
		s_barriers[id] = (loc, nrml);
	}

	[Serialize(Optional = true)]
	[Editable(Name = "Barrier ID (In, Int)")]
	public ParticleDataID BarrierIDIn { get; set; } = ParticleDataID.Allocate("barrier");

	[Serialize(Optional = true)]
	[Editable(Name = "Location (In, Vector2)")]
	public ParticleDataID LocationIn { get; set; } = ParticleDataID.Allocate("location");
}
