using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Commands
{
	internal abstract partial class Command
	{
		/// <summary>
		/// Draws the coverage of each of the ship's weapons as if the ship stood with its center at
		/// worldCenter, turned to worldRot. With fadeIn the drawing fades in over the rules'
		/// WeaponCoverageFadeInDuration from when the order was adjusted (or given). With
		/// markOutOfCoverage, the weapons that would not cover the command's target from there are
		/// tinted with WeaponOutOfCoverageColorFactor.
		/// </summary>
		protected void DrawWeaponCoverage(Vector2 worldCenter, Direction worldRot, bool fadeIn, bool markOutOfCoverage)
		{
			var color = Color.White;
			if (fadeIn)
			{
				var since = AdjustingSince ?? PlayerTimeGiven;
				color *= Mathx.InverseLerp(Time.Zero, Rules.WeaponCoverageFadeInDuration, App.Clock.Time - since);
			}

			// The ship's location (its origin) when its center stands on worldCenter.
			var shipLoc = worldCenter - Ship.LocalCenter.RotateAroundOrigin(worldRot.Radians);
			var target = markOutOfCoverage && this is BaseFollowCommand { HasTarget: true } follow ? follow.Target : null;
			Vector2? localTarget = target != null ? (target.WorldCenter - shipLoc).RotateAroundOrigin(-worldRot.Radians) : null;

			foreach (Weapon weapon in Ship.Weapons)
			{
				var weaponColor = localTarget is Vector2 lt && !weapon.IsInCoverage(lt, false, null)
					? color * Rules.WeaponOutOfCoverageColorFactor
					: color;
				weapon.DrawCoverageArea(shipLoc, worldRot, weaponColor);
			}
		}
	}
}
