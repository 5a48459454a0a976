/*
 * Plays media and hit effects each time a linked trigger component on the same part fires. Both
 * use a buffed factor that can be multiplied by another component's value. The trigger and factor
 * sources are resolved and subscribed in OnAddedToPart2, then released in OnRemovedFromPart2.
 * Media effects are played before hit effects, unlike the death-effects component.
 */
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Halfling.PortableHashing;
using Halfling.Serialization;
namespace Garvetix.Ships.Parts.Effects;


[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "TriggeredEffects")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartTriggeredEffectsRules : ChainablePartComponentRules
{
	/// <summary>
	/// Required ID of the trigger component whose Triggered event drives the effects.
	/// </summary>
	[Serialize][PortableHash]
	public ID<PartComponentRules> Trigger;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? MediaEffects;
	[Serialize(Optional = true)]
	public BuffableFloat MediaEffectsFactor = 1;

	[Serialize(Optional = true)][PortableHash]
	public MultiHitEffectRules? HitEffects;
	[Serialize(Optional = true)][PortableHash]
	public BuffableFloat HitEffectsFactor = 1;

	[Serialize(Optional = true)]
	public ID<PartComponentRules>? FactorMediaEffectsWith;

	[Serialize(Optional = true)][PortableHash]
	public ID<PartComponentRules>? FactorHitEffectsWith;

	/// <summary>
	/// Passed to the media playback call to decide whether effects are anchored to the part.
	/// </summary>
	[Serialize(Optional = true)]
	public bool AnchorMediaEffects;

	public override PartComponent CreateComponent()
	{
		return new PartTriggeredEffects(this);
	}
}

internal class PartTriggeredEffects : ChainablePartComponent
{
	private IPartComponentTrigger? _trigger;
	private IPartComponentValue? _factorMediaEffectsWith;
	private IPartComponentValue? _factorHitEffectsWith;

	public PartTriggeredEffectsRules Rules { get; }

	public PartTriggeredEffects(PartTriggeredEffectsRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		gui.DoExpandableComponentGui(_factorMediaEffectsWith, "FactorMediaEffectsWith");
		gui.DoExpandableComponentGui(_factorHitEffectsWith, "FactorHitEffectsWith");
	}

	protected override void OnAddedToPart2(Part part)
	{
		// Resolves the trigger through the component's Part property, while the factor sources use
		// the part argument.
		_trigger = this.Part!.GetComponent<IPartComponentTrigger>(Rules.Trigger);
		_trigger.Triggered += this.OnTriggered;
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
	}

	protected override void OnRemovedFromPart2(Part part)
	{
		// Unsubscribes before clearing the references, so the trigger does not keep calling this
		// component after it leaves the part.
		_trigger!.Triggered -= OnTriggered;
		_trigger = null;
		_factorMediaEffectsWith = null;
		_factorHitEffectsWith = null;
	}

	private void OnTriggered(object? sender, EventArgs e)
	{
		// Effects need a part for buffs and placement, so a trigger arriving with no part does
		// nothing.
		if (this.Part is null) { return; }

		float mediaEffectsFactor = Rules.MediaEffectsFactor.GetValue(Part.Buffs);
		if (_factorMediaEffectsWith != null)
		{
			// For example, a factor of 1 buffed to 1.5 and multiplied by a linked value of 0.4
			// gives 0.6.
			mediaEffectsFactor *= _factorMediaEffectsWith.Value;
		}
		PlayOneShotMediaEffects(Rules.MediaEffects, mediaEffectsFactor, Rules.AnchorMediaEffects);

		float hitEffectsFactor = Rules.HitEffectsFactor.GetValue(Part.Buffs);
		if (_factorHitEffectsWith != null)
		{
			// The hit factor is computed separately from the media factor, so the two can be
			// buffed and linked to different components.
			hitEffectsFactor *= _factorHitEffectsWith.Value;
		}
		DoHitEffects(Rules.HitEffects, hitEffectsFactor);
	}
}
