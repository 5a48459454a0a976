/*
 * Holds a list of child component rules and adds those children to the part only while a chosen
 * toggle component reads on, or off when Invert is set. When the rules are loaded, each child is
 * read from the Components group. Blueprint queries such as sprites, resource costs and drawing
 * either combine the children's data or gate it on the toggle's blueprint state. At run time the
 * component follows the toggle's ToggleChanged event: it creates and adds the children when the
 * toggle turns on and removes them when it turns off.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Resources;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.ObjectText;
using System.Collections.Generic;
using System.Linq;
using Halfling.Geometry;
using System;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.ObjectText;

namespace Garvetix.Ships.Parts.Logic;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "ToggledComponents")]
[ReflectivePortableHashing(Explicit = true)]
class PartToggledComponentsRules : PartComponentRules
{
	[Serialize] [PortableHash] public ID<PartComponentRules> Toggle;
	[Serialize(Optional = true)] [PortableHash] public bool Invert;
	[Serialize(Optional = true)] public bool IncludeInBlueprints;

	/// <summary>
	/// Not marked for reflective reading; the constructor fills it from the Components group.
	/// </summary>
	[PortableHash] public readonly List<PartComponentRules> Components = new List<PartComponentRules>();

	/// <summary>
	/// Reports a capability if any child has it, even though the children exist on the part only
	/// while the toggle is on.
	/// </summary>
	public override bool CanBeCrewSourceTarget => Components.Any(static c => c.CanBeCrewSourceTarget);
	public override IEnumerable<ID<ResourceRules>> CanBeResourceSupplierForTypes => Components.SelectMany(static c => c.CanBeResourceSupplierForTypes);
	public override IEnumerable<ID<ResourceRules>> CanBeResourceSupplierTargetForTypes => Components.SelectMany(static c => c.CanBeResourceSupplierTargetForTypes);

	[ObjectTextConstructor]
	private PartToggledComponentsRules(ObjectTextSerializer s, IOTNode node)
	{
		// Reads only this class's own serialized fields; Components is filled by the loop below.
		s.ReflectiveRead(node, this, includeInheritedMembers: false);

		var components = (node.FindAtPath("Components")) as OTGroupNode;
		if (components == null)
			throw new DeserializeException("Node at path " + node.PathWithFile + "/Components must be a group.");
		foreach (var child in components)
		{
			using (SerialState.BeginOperation())
			{
				SerialState.CurrentOperation.SetCustomObject(new ID<PartComponentRules>(child.Name));

				var componentRules = s.Read<PartComponentRules>(child);

				// Children without a physical component are rejected while loading, with an error
				// that names their type.
				if (!componentRules.HasPhysicalComponent)
				{
					throw new DeserializeException("ToggledComponents is not compatible " +
					                               $"with components of type '{componentRules.GetType().Name}'.");
				}

				Components.Add(componentRules);
			}
		}
	}

	public override void SetSerialID(string prefix = null)
	{
		base.SetSerialID(prefix);

		foreach (var rules in Components)
		{
			// Children get this rule's ID plus a dot as their prefix; for example, a SerialID of
			// "A" gives the prefix "A.".
			rules.SetSerialID(SerialID + ".");
		}
	}

	public override PartComponent CreateComponent()
	{
		return new PartToggledComponents(this);
	}

	public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
	{
		foreach (var component in Components)
		{
			foreach (var sprite in component.GetAtlasSprites(layerID))
			{
				yield return sprite;
			}
		}
	}

	public bool IsBlueprintToggleOn(PartRules partRules, Func<ID<PartToggleGuiRules>, int?> getToggleMode)
	{
		if (partRules == null)
			throw new ArgumentNullException(nameof(partRules));
		if (getToggleMode == null)
			throw new ArgumentNullException(nameof(getToggleMode));

		if (!partRules.ComponentsByID.TryGetValue(Toggle, out var toggleComponent))
			throw new InvalidOperationException($"Part {partRules.ID} has no component {Toggle}");

		// A toggle that cannot report a blueprint state counts as on, and Invert is ignored in
		// that case.
		if (!(toggleComponent is IBlueprintComponentToggle toggle))
			return true;

		// Compared with Invert: a toggle that reads on while Invert is true gives false.
		return toggle.IsBlueprintToggleOn(partRules, getToggleMode) != Invert;
	}

	public override void GetStoredResourcesCosts(out int unconditionalCost, out ConditionalResourceCost conditionalCost)
	{
		// Every child cost is made conditional on the toggle, so the unconditional share is always
		// zero.
		unconditionalCost = 0;
		var subUnconditionalCost = 0;
		ConditionalResourceCost subConditionalCost = null;

		foreach (var subRules in Components)
		{
			subRules.GetStoredResourcesCosts(out var subSubUnconditionalCost, out var subSubConditionalCost);

			subUnconditionalCost += subSubUnconditionalCost;
			// Delegate combination: adding to null yields the other delegate, and a multicast call
			// runs each child's cost delegate in turn on the same ref cost.
			subConditionalCost += subSubConditionalCost;
		}

		if (subUnconditionalCost != 0 || subConditionalCost != null)
		{
			// For example, children with unconditional costs of 5 and 3 make this closure add 8
			// whenever the blueprint toggle is on.
			conditionalCost = (partRules, getToggleMode, ref cost) =>
			{
				if (IsBlueprintToggleOn(partRules, getToggleMode))
				{
					cost += subUnconditionalCost;
					subConditionalCost?.Invoke(partRules, getToggleMode, ref cost);
				}
			};
		}
		else
		{
			conditionalCost = null;
		}
	}

	public override void DrawBlueprint(PartRules partRules, Vector2 topLeft, float radians, int rot, bool flipX, bool valid, bool isAtCursor, Func<IntVector2, PartRectType, PartInfo?> getPartAt, Func<ID<PartToggleGuiRules>, int?> getToggleMode)
	{
		if (IncludeInBlueprints && IsBlueprintToggleOn(partRules, getToggleMode))
		{
			foreach (var component in Components)
			{
				if (component.IsBlueprintDrawable)
				{
					component.DrawBlueprint(partRules, topLeft, radians, rot, flipX, valid, isAtCursor, getPartAt, getToggleMode);
				}
			}
		}
	}
}

class PartToggledComponents : PartComponent
{
	/// <summary>
	/// Child instances currently on the part; the list is empty while the toggle is off.
	/// </summary>
	readonly List<PartComponent> _components = new List<PartComponent>();

	IPartComponentToggle _toggle;

	public PartToggledComponentsRules Rules { get; }

	public PartToggledComponents(PartToggledComponentsRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_toggle, "Toggle");

		for (int i = 0; i < _components.Count; i++)
		{
			PartDebugger.DoExpandableComponentGui(gui, _components[i], $"#{i}");
		}
	}

	protected override void OnAddedToPart(Part part)
	{
		_toggle = part.GetComponent<IPartComponentToggle>(Rules.Toggle);
		_toggle.ToggleChanged += OnToggleChanged;

		if (_toggle.IsToggleOn != Rules.Invert)
			AddComponents();
	}

	protected override void OnRemovedFromPart(Part part)
	{
		// Uses the toggle's current state, so children are removed only if they would have been
		// added.
		if (_toggle.IsToggleOn != Rules.Invert)
			RemoveComponents();

		_toggle.ToggleChanged -= OnToggleChanged;
		_toggle = null;
	}

	void OnToggleChanged(object sender, EventArgs e)
	{
		if (_toggle.IsToggleOn != Rules.Invert)
		{
			// Adding is deferred through the deterministic queue when a Sim exists, while removal
			// runs immediately.
			if (Sim != null)
				// needs to be deterministic for MP
				Sim.EnqueueDeterministic(Ship.UniqueID, AddComponents);
			else
				AddComponents();
		}
		else
			RemoveComponents();
	}

	void AddComponents()
	{
		if (Part == null)
		{
			// Adding the components may be deferred, and this component may have been removed from its part
			// before the components are added.
			return;
		}

		// Checked again because the toggle may have turned off while the add was deferred; the
		// Count check stops a second queued add from duplicating the children.
		if (_toggle.IsToggleOn != Rules.Invert && _components.Count == 0)
		{
			for (int i = 0; i < Rules.Components.Count; i++)
			{
				var componentRules = Rules.Components[i];

				// Children limited to a rotation or flip that the part lacks are skipped, so the
				// list can be shorter than Rules.Components.
				if (componentRules.OnlyWithRotation != null && componentRules.OnlyWithRotation != Part.Rotation)
					continue;
				if (componentRules.OnlyWithFlip != null && componentRules.OnlyWithFlip != Part.FlipX)
					continue;

				_components.Add(Rules.Components[i].CreateComponent());
			}

			Part.AddComponents(_components);
		}
	}

	void RemoveComponents()
	{
		if (_components.Count > 0)
		{
			for (int i = 0; i < _components.Count; i++)
			{
				Part.RemoveComponent(_components[i]);
			}

			// Cleared so the next add creates fresh instances instead of reusing removed ones.
			_components.Clear();
		}
	}
}
