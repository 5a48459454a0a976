/*
 * On release of a UI click, the part under the cursor becomes the target if any selected weapon
 * may fire on it. Each such weapon is paired with a new target entry, all are sent as one
 * networked input, and the selection is cleared. While hovering, the same check decides whether a
 * target frame, status bars and, if enabled, a tooltip are drawn.
 */
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Windows;
using Garvetix.Data;

namespace Garvetix.Game.SelectionStates
{
	class TargetWeaponsState : BaseSelectionState
	{
		public TargetWeaponsState(GameRoot game) : base(game)
		{
		}

		public override void Input()
		{
			Game.Cursor = Game.Gui.Rules.TargetCursor;
			if (Inputs.General.UIEitherClick.WasReleased)
			{
				Part? target = GetTarget();
				if(target != null)
				{
					using TempList<Weapon> weapons = TempList<Weapon>.Alloc();
					// Collects only the selected weapons that pass the same check GetTarget used.
					Sim.PlayerInput.GetSelectedWeapons(weapons, w => IsWeaponValidForTarget(w, target));
					MPEnqueueTargetsInput input = new MPEnqueueTargetsInput((bool)Inputs.Game.AppendSelection, true);
					foreach (Weapon weapon in weapons)
						input.Targets.Add((weapon, new WeaponTarget(weapon, target, weapon.Ship.Weapons.AllocLocalTargetID())));
					Game.NetManager.EnqueueInput(input);
					Game.Gui.StateSelectionManager.ClearSelected();
				}
			}
		}

		public override void DrawOverlay()
		{
			Part? target = GetTarget();
			if(target != null)
			{
				// The frame matches the part's world size and turns with its ship.
				Rect rect = Rect.CenteredOn(target.WorldCenter, target.WorldSize);
				GameApp.Rules.Commands.WeaponTarget.TentativeTargetNineSlice.Draw(
					rect, target.Ship.Rotation, Settings.GetCurrentEnemyColor(), 0, target.Ship.UniformScale);
				target.Sim.Overlays.DrawStatusBarsFor(target, false, true, null);
				if(Settings.PartToolTips)
				{
					Game.Gui.SetGameObjectForToolTip(target);
				}
			}
		}

		private Part? GetTarget()
		{
			Part? target = Sim.PlayerInput.GetPartUnderCursor();
			if (target != null && Sim.PlayerInput.HasSelectedWeapons(w => IsWeaponValidForTarget(w, target)))
				return target;
			else
				return null;
		}

		/// <summary>
		/// The weapon's rules must allow explicit targets and show target buttons, it must not sit
		/// on the target part, and the target's ship must be attackable by the weapon's ship.
		/// </summary>
		private static bool IsWeaponValidForTarget(Weapon weapon, Part target) =>
			weapon.Rules.CanBeGivenExplicitTarget &&
			weapon.Rules.ShowTargetButtons &&
			weapon.Part != target &&
			target.Ship.CanBeAttackedBy(weapon.Ship, true);
	}
}
