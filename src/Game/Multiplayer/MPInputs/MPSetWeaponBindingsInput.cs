/*
 * Multiplayer input that assigns direct-control bindings to weapons, one pair per entry, checking
 * and applying each pair in list order.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Collections;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "SetWeaponBindings")]
internal class MPSetWeaponBindingsInput : MPInput
{
	[Serialize(ReadContentOnly = true)]
	public List<(Weapon, int?)> Bindings { get; } = new List<(Weapon, int?)>();

	public override bool IsEmpty => Bindings.Count == 0;

	public MPSetWeaponBindingsInput()
	{
	}

	public MPSetWeaponBindingsInput(Weapon weapon, int? binding)
	{
		if (weapon == null)
		{
			throw new ArgumentNullException("weapon");
		}
		Bindings.Add((weapon, binding));
	}

	/// <summary>
	/// Dictionary keys are unique, so this path yields at most one binding per weapon.
	/// </summary>
	public MPSetWeaponBindingsInput(IDictionary<Weapon, int?> bindings)
	{
		if (bindings == null)
		{
			throw new ArgumentNullException("bindings");
		}
		foreach (KeyValuePair<Weapon, int?> binding in bindings)
		{
			Bindings.Add((binding.Key, binding.Value));
		}
	}

	public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
	{
		foreach (var (weapon, directControlBinding) in Bindings)
		{
			// Unless forced, the weapon's ship must exist in the simulation and be commandable by
			// the player, the part must not be destroyed, and the rules must allow direct control;
			// null weapons are skipped even when forced.
			if (weapon != null && (force || (weapon.Ship != null && weapon.Ship.ExistsInSim(game.Sim) && !weapon.Part.IsDestroyed && weapon.Rules.AllowDirectControl && weapon.Ship.Commands.IsCommandableBy(playerIndex))))
			{
				weapon.DirectControlBinding = directControlBinding;
			}
		}
	}
}
