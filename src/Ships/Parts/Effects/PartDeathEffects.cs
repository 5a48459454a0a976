/*
 * Plays a part's death effects. The rules class holds the serialized settings, and the component
 * subscribes to the part's Destroying event. On destruction it applies hit effects and then
 * one-shot media effects. Each is scaled by a buffed factor, optionally multiplied by the value of
 * another component on the same part. Effects are skipped when the part is not operational, when
 * its salvage state does not match WhenSalvaged, or during a short window after a part spawned
 * from a destroyed one becomes operational.
 */
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Timing;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
namespace Garvetix.Ships.Parts.Effects;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DeathEffects")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartDeathEffectsRules : OperationalChainablePartComponentRules
{
	/// <summary>
	/// Media effects to play when the part is destroyed.
	/// </summary>
	[Serialize(Optional = true)]
	public MultiMediaEffectRules? MediaEffects;
	/// <summary>
	/// Buffed multiplier for media effect strength; fields without PortableHash, like this one, are
	/// left out of the portable hash.
	/// </summary>
	[Serialize(Optional = true)]
	public BuffableFloat MediaEffectsFactor = 1;

	/// <summary>
	/// Hit effects to play when the part is destroyed.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public MultiHitEffectRules? HitEffects;
	[Serialize(Optional = true)]
	[PortableHash]
	public BuffableFloat HitEffectsFactor = 1;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? FactorMediaEffectsWith;

	[Serialize(Optional = true)]
	[PortableHash]
	public ID<PartComponentRules>? FactorHitEffectsWith;

	/// <summary>
	/// Effects play only when the part's salvaged flag equals this value, so the default plays them
	/// only on non-salvaged destruction.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public bool WhenSalvaged = false;

	/// <summary>
	/// Length of the window after becoming operational during which a part spawned from a destroyed
	/// part plays no death effects.
	/// </summary>
	[Serialize(Optional = true)]
	[PortableHash]
	public Time SuppressWhenSpawnedFromDestroyedTime = 0.5f;


	public PartDeathEffectsRules()
	{
		IncludeWhenUnderConstruction = true;
	}

	public override PartComponent CreateComponent()
	{
		return new PartDeathEffects(this);
	}
}

internal class PartDeathEffects : OperationalChainablePartComponent
{
	private IPartComponentValue? _factorMediaEffectsWith;
	private IPartComponentValue? _factorHitEffectsWith;

	/// <summary>
	/// Logical time at which the component last became operational; it is the start of the
	/// suppression window.
	/// </summary>
	private Time _spawnedAt;

	public PartDeathEffectsRules Rules { get; }

	public PartDeathEffects(PartDeathEffectsRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		gui.DoExpandableComponentGui(_factorMediaEffectsWith, "FactorMediaEffectsWith");
		gui.DoExpandableComponentGui(_factorHitEffectsWith, "FactorHitEffectsWith");
	}

	protected sealed override void OnAddedToPart3(Part part)
	{
		if (Rules.FactorMediaEffectsWith.HasValue)
		{
			_factorMediaEffectsWith = part
				.GetComponent<IPartComponentValue>(Rules.FactorMediaEffectsWith.Value);
		}
		if (Rules.FactorHitEffectsWith.HasValue)
		{
			_factorHitEffectsWith = part
				.GetComponent<IPartComponentValue>(Rules.FactorHitEffectsWith.Value);
		}
		part.Destroying += OnDestroying;
	}

	protected sealed override void OnRemovedFromPart3(Part part)
	{
		_factorMediaEffectsWith = null;
		_factorHitEffectsWith = null;
		part.Destroying -= OnDestroying;
	}

	protected sealed override void OnOperational()
	{
		_spawnedAt = Sim.LogicalTime;
	}

	private void OnDestroying(object? sender, EventArgs e)
	{
		if (!IsOperational) { return; }

		if (Rules.WhenSalvaged != Part!.Flags.AllSet(PartFlags.Salvaged))
		{
			return;
		}

		// With the default 0.5, a part that became operational at 10.0 and is destroyed at 10.4
		// plays nothing, while destruction at 10.6 plays the effects.
		if (Part.Flags.AllSet(PartFlags.SpawnedFromDestroyed) && Sim.LogicalTime <= _spawnedAt + Rules.SuppressWhenSpawnedFromDestroyedTime)
		{
			return;
		}

		float hitEffectsFactor = Rules.HitEffectsFactor.GetValue(Part.Buffs);
		if (_factorHitEffectsWith != null)
		{
			// The linked component's value scales the buffed factor, e.g. 2 × 0.5 gives 1.
			hitEffectsFactor *= _factorHitEffectsWith.Value;
		}
		DoHitEffects(Rules.HitEffects, hitEffectsFactor);

		float mediaEffectsFactor = Rules.MediaEffectsFactor.GetValue(Part.Buffs);
		if (_factorMediaEffectsWith != null)
		{
			mediaEffectsFactor *= _factorMediaEffectsWith.Value;
		}
		PlayOneShotMediaEffects(Rules.MediaEffects, mediaEffectsFactor);
	}
}
