/*
 * Exposes the ship renderer's roof opacity as a part component value, remapped from InputRange to
 * OutputRange and computed again on every read. It raises no change events, so subscribing to
 * ValueChanged throws and it only suits consumers that poll Value.
 */
using Garvetix.Ships.Parts.Logic;
using static Halfling.Extensions;
using Halfling.Serialization;
using Halfling;
using Halfling.PortableHashing;
using System;

namespace Garvetix.Ships.Parts.Graphics;

internal class PartRoofOpacityValue : PartComponent, IPartComponentValue
{
	public event EventHandler<EventArgs> ValueChanged
	{
		add => throw new NotSupportedException("RoofOpacity components cannot be used by component types that require value change notifications.");
		remove => throw new NotSupportedException("RoofOpacity components cannot be used by component types that require value change notifications.");
	}

	public PartRoofOpacityValueRules Rules { get; }

	public float Value
	{
		get
		{
			// A part that is not on a ship reads as opacity 0.
			float input = Ship?.Renderer.RoofOpacity ?? 0;
			float t = Rules.InputRange.InverseLerp(input);
			return Rules.OutputRange.Lerp(t);
		}
	}

	public PartRoofOpacityValue(PartRoofOpacityValueRules rules)
		: base(rules)
	{
		Rules = rules;
	}
}
