/*
 * Plays one-shot media effects when a linked toggle component on the same part changes state.
 * Separate effect sets exist for switching on and switching off, optionally anchored to the part.
 * The handler is attached in OnAddedToPart2 and detached in OnRemovedFromPart2.
 */
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Garvetix.Data;
using Halfling.PortableHashing;
using Halfling.Serialization;
namespace Garvetix.Ships.Parts.Effects;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ToggleEffects")]
[ReflectivePortableHashing(Explicit = true)]
internal class PartToggleEffectsRules : ChainablePartComponentRules
{
	/// <summary>
	/// Required ID of the toggle component to watch, unlike the optional fields below.
	/// </summary>
	[Serialize]
	public ID<PartComponentRules> Toggle;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? ToggledOnMediaEffects;

	[Serialize(Optional = true)]
	public MultiMediaEffectRules? ToggledOffMediaEffects;

	[Serialize(Optional = true)]
	public bool AnchorMediaEffects;

	public override PartComponent CreateComponent()
	{
		return new PartToggleEffects(this);
	}
}

internal class PartToggleEffects : ChainablePartComponent
{
	private IPartComponentToggle? _toggle;

	public PartToggleEffectsRules Rules { get; }

	public PartToggleEffects(PartToggleEffectsRules rules) : base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		base.DoExpandedDebugGui(gui);
		gui.DoExpandableComponentGui(_toggle, "Toggle");
	}

	protected override void OnAddedToPart2(Part part)
	{
		_toggle = part.GetComponent<IPartComponentToggle>(Rules.Toggle);
		_toggle.ToggleChanged += this.OnToggleChanged;
	}

	protected override void OnRemovedFromPart2(Part part)
	{
		_toggle!.ToggleChanged -= this.OnToggleChanged;
		_toggle = null;
	}

	private void OnToggleChanged(object? sender, EventArgs e)
	{
		// Plays effects only while the part exists, is active and has health left, so toggles on
		// dead or inactive parts stay silent.
		if (Part is Part p && p.IsActive && p.Health > 0)
		{
			if (_toggle!.IsToggleOn)
			{
				PlayOneShotMediaEffects(Rules.ToggledOnMediaEffects, 1, Rules.AnchorMediaEffects);
			}
			else
			{
				PlayOneShotMediaEffects(Rules.ToggledOffMediaEffects, 1, Rules.AnchorMediaEffects);
			}
		}
	}
}
