namespace Garvetix.Ships.Parts
{
	using Garvetix.Ships.Blueprints;
	using Halfling;

	internal partial class PartMetadata
	{
		/// <summary>
		/// The placement of a part, given in ship space, as seen from the part relativeTo: in that
		/// part's rules space, with its turn and flip undone. GetShipRelativeSaveData takes it back,
		/// so a link to a neighbour survives moving, turning and flipping both parts together.
		/// </summary>
		public static PartSaveData GetRulesRelativeSaveData(PartSaveData shipRelative, PartSaveData relativeTo, ShipRules shipRules)
		{
			var rules = shipRules.PartsByID[shipRelative.ID];
			var relativeToRules = shipRules.PartsByID[relativeTo.ID];
			var rect = relativeToRules.GetRulesRelativeRect(rules.GetRect(shipRelative.Location, shipRelative.Rotation), relativeTo.Location, relativeTo.Rotation, relativeTo.FlipX);

			// Ship space is rules space flipped and then turned, so the turn is undone first.
			int rot = rules.IsRotateable ? Mathx.Wrap(shipRelative.Rotation - relativeTo.Rotation, 4) : shipRelative.Rotation;
			bool flipX = shipRelative.FlipX;
			if (relativeTo.FlipX)
			{
				Mirror(rules, ref rot, ref flipX);
			}
			return new PartSaveData(shipRelative.ID, rect.Location, rot, flipX);
		}

		/// <summary>
		/// The inverse of GetRulesRelativeSaveData: the placement in ship space of a part given as
		/// seen from relativeTo.
		/// </summary>
		public static PartSaveData GetShipRelativeSaveData(PartSaveData rulesRelative, PartSaveData relativeTo, ShipRules shipRules)
		{
			var rules = shipRules.PartsByID[rulesRelative.ID];
			var relativeToRules = shipRules.PartsByID[relativeTo.ID];
			var rect = relativeToRules.GetShipRelativeRect(rules.GetRect(rulesRelative.Location, rulesRelative.Rotation), relativeTo.Location, relativeTo.Rotation, relativeTo.FlipX);

			int rot = rulesRelative.Rotation;
			bool flipX = rulesRelative.FlipX;
			if (relativeTo.FlipX)
			{
				Mirror(rules, ref rot, ref flipX);
			}
			if (rules.IsRotateable)
			{
				rot = Mathx.Wrap(rot + relativeTo.Rotation, 4);
			}
			return new PartSaveData(rulesRelative.ID, rect.Location, rot, flipX);
		}

		/// <summary>
		/// The turn and flip of a part mirrored about a vertical axis, as PartInfo.MirrorX gives
		/// them; the map is its own inverse.
		/// </summary>
		private static void Mirror(PartRules rules, ref int rot, ref bool flipX)
		{
			if (rules.IsFlippable)
			{
				flipX = !flipX;
				rot = (4 - rot) % 4;
			}
			else
			{
				rot = rules.IsRotateable ? rules.FlipHRotate[rot] : 0;
				flipX = false;
			}
		}
	}
}
