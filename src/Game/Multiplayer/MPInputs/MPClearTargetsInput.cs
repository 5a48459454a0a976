/*
 * Clears the explicit targets of a list of weapons. The local step sets every displayed target
 * flag to false at once. The networked step clears the confirmed targets. Both throw on an empty
 * list and skip weapons that are destroyed or whose ship is gone.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts.Weapons;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "ClearTargets")]
	internal class MPClearTargetsInput : MPInput
	{
		public override bool IsEmpty => Weapons.Count == 0;

		[Serialize(ReadContentOnly = true)]
		public List<Weapon> Weapons { get; } = new List<Weapon>();

		public MPClearTargetsInput() { }

		public MPClearTargetsInput(Weapon weapon)
		{
			Weapons.Add(weapon);
		}

		public MPClearTargetsInput(IEnumerable<Weapon> weapons)
		{
			Weapons.AddRange(weapons);
		}

		/// <summary>
		/// The local step checks only that the weapon's ship exists and its part is intact; the
		/// command permission is checked in Execute.
		/// </summary>
		public override void ExecuteLocalImmediate(GameRoot game)
		{
			if (Weapons.Count == 0)
				throw new Exception("Expected at least one weapon.");

			for (int i = 0; i < Weapons.Count; i++)
			{
				var weapon = Weapons[i];
				if (weapon?.Ship != null && weapon.Ship.ExistsInSim(game.Sim) && !weapon.Part.IsDestroyed)
					weapon.ExplicitTargets.SetAllDisplayed(false);
			}
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{
			if (Weapons.Count == 0)
				throw new Exception("Expected at least one weapon.");

			for (int i = 0; i < Weapons.Count; i++)
			{
				var weapon = Weapons[i];
				if (weapon != null)
				{
					// Confirmed targets are cleared only if the sender may give commands to that
					// ship; force bypasses every check except the null check.
					if (force || (weapon.Ship != null
						&& weapon.Ship.Commands.CanExecuteCommandsFrom(playerIndex)
						&& weapon.Ship.ExistsInSim(game.Sim)
						&& !weapon.Part.IsDestroyed))
					{
						weapon.ExplicitTargets.ClearConfirmed(true);
					}
				}
			}
		}
	}
}
