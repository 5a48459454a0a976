/*
 * Groups a ship's blueprint parts into contiguous sets and recomputes those sets on every scene
 * update. When a set's contiguity changes, the parts in it that belong to this manager's ship are
 * flagged for a validity update. The constructor puts the manager in update bucket 2 and adds it
 * to the ship's components.
 */
namespace Garvetix.Ships.Parts
{
	internal class BlueprintContiguityManager : CommonBaseContiguityManager<Garvetix.Ships.Blueprints.BlueprintPart>
	{
		public class BlueprintPartsSet : ContiguousPartsSet<Garvetix.Ships.Blueprints.BlueprintPart>
		{
			public BlueprintPartsSet(int contiguityNum, Garvetix.Ships.Blueprints.BlueprintPart firstPart)
				: base(contiguityNum, firstPart)
			{
			}

			protected override void OnContiguousChanged(CommonBasePartsManager<Garvetix.Ships.Blueprints.BlueprintPart> partsManager)
			{
				// The parts manager must be a BlueprintPartsManager, or the cast throws
				// InvalidCastException.
				Garvetix.Ships.Blueprints.BlueprintPartsManager bpManager = (Garvetix.Ships.Blueprints.BlueprintPartsManager)partsManager;
				foreach (Garvetix.Ships.Blueprints.BlueprintPart part in this)
				{
					// Parts in the set whose Ship differs from the manager's ship are skipped and
					// are not flagged.
					if (part.Ship == bpManager.Ship)
					{
						bpManager.FlagForValidityUpdate(part);
					}
				}
			}
		}

		public BlueprintContiguityManager(Ship ship)
			: base(ship, ship.BlueprintParts)
		{
			UpdateBucket = 2;
			ship.Components.Add(this);
		}

		protected override void Update(Halfling.Scene2D.SceneRoot root)
		{
			UpdateContiguity();
		}

		protected override ContiguousPartsSet<Garvetix.Ships.Blueprints.BlueprintPart> CreateSet(int contiguityNum, Garvetix.Ships.Blueprints.BlueprintPart firstPart)
		{
			return new BlueprintPartsSet(contiguityNum, firstPart);
		}
	}
}
