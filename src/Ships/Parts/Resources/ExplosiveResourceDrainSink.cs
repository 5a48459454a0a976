using System;
using Garvetix.Ships.Buffs;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.Resources;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ExplosiveResourceDrainSink")]
[ReflectivePortableHashing(Explicit = true)]
internal class ExplosiveResourceDrainSinkRules : PartComponentRules
{
	/// <summary>How much resource drain the part soaks up in all before drains pass it by.</summary>
	[Serialize, PortableHash] public BuffableInt AbsorbsResourceDrain;

	public override PartComponent CreateComponent()
	{
		return new ExplosiveResourceDrainSink(this);
	}
}

/// <summary>
/// Soaks up the resource drain of explosions (<see cref="Simulation.HitEffects.ExplosiveResourceDrainEffectRules"/>)
/// on its part, like a storage that is emptied but holds nothing: each drain it takes is recorded,
/// and once it has taken its whole capacity it soaks up no more.
/// </summary>
internal class ExplosiveResourceDrainSink : PartComponent
{
	[Serialize(Optional = true)]
	private int _drained;

	public ExplosiveResourceDrainSink(ExplosiveResourceDrainSinkRules rules) : base(rules)
	{
		Rules = rules;
	}

	public new ExplosiveResourceDrainSinkRules Rules { get; }

	public override bool HasSaveState => true;

	/// <summary>The drain it can still soak up.</summary>
	public int AvailableDrainSink => Mathx.Max(Rules.AbsorbsResourceDrain.GetValue(Part) - _drained, 0);

	public void RecordDrain(int amount)
	{
		if (amount < 0)
			throw new ArgumentOutOfRangeException(nameof(amount));
		_drained += Mathx.Min(amount, AvailableDrainSink);
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		gui.Label($"<white>Drain sink:</white> {AvailableDrainSink}/{Rules.AbsorbsResourceDrain.GetValue(Part)}");
	}
}
