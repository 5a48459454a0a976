/*
 * Records an explicit target for a weapon with a friendly-fire flag and a command ID, and
 * serializes those three values. It feeds a fixed sequence of values into an integrity hash and
 * checks whether the target can still be used by a given weapon.
 */
using Garvetix.Ships.Commands;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling;

namespace Garvetix.Ships.Parts.Weapons
{
	[ReflectiveSerialization(Explicit = true)]
	class WeaponTarget : TargetManager.IWeaponTarget
	{
		public WeaponTarget(Weapon weapon, ITarget target, CommandID uniqueID, bool? allowFriendly = null)
		{
			Argument.ThrowIfNull("weapon", weapon);
			Argument.ThrowIfNull("target", target);
			Target = target;
			// If no flag is given: an enemy ship's target gives false, a non-enemy's gives true,
			// and a target with no ship gives true.
			AllowFriendly = allowFriendly ?? !target.Ship?.IsEnemiesWith(weapon.Ship) ?? true;
			UniqueID = uniqueID;
		}

		[Serialize]
		public ITarget Target { get; private set; }
		[Serialize]
		public bool AllowFriendly { get; private set; }
		[Serialize]
		public CommandID UniqueID { get; private set; }
		/// <summary>
		/// Starts far in the past, at -10000.
		/// </summary>
		public Time PlayerTimeGiven { get; set; } = (Time)(-10000f);

		public bool IsConfirmed { get; private set; }
		bool TargetManager.IWeaponTarget.IsConfirmed { get => IsConfirmed; set => IsConfirmed = value; }
		public bool IsDisplayed { get; private set; }
		bool TargetManager.IWeaponTarget.IsDisplayed { get => IsDisplayed; set => IsDisplayed = value; }

		/// <summary>
		/// Hashes the same sequence even without a target, using the default ID and a zero vector
		/// so the layout never changes.
		/// </summary>
		public void GetIntegrityHash(Weapon weapon, IntegrityHash iHash)
		{
			(Target?.Ship?.UniqueID ?? default).GetIntegrityHash(iHash);
			if (Target != null && Target.ExistsInSim(weapon.Sim))
				Target.DetWorldCenter.GetIntegrityHash(iHash);
			else
				Vector2.Zero.GetIntegrityHash(iHash);
			AllowFriendly.GetIntegrityHash(iHash);
			UniqueID.GetIntegrityHash(iHash);
		}

		public bool IsValid(Weapon weapon)
		{
			Argument.ThrowIfNull("weapon", weapon);
			// A ship-relative point skips the attackability check, but every target must be
			// non-null, in the sim and seen by the weapon's team.
			return
				Target != null &&
				Target.ExistsInSim(weapon.Sim) &&
				(
					Target is ShipRelativeTarget ||
					Target.CanBeAttackedBy(weapon.Ship, true)
				) &&
				Target.IsWithinSightOfTeam(weapon.Ship.Metadata.Team) &&
				(AllowFriendly || Target.IsEnemiesWith(weapon.Ship));
		}
	}
}
