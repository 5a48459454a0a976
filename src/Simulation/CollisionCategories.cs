using Garvetix.Ships.Parts;
using Halfling.Physics2D.Dynamics;

namespace Garvetix.Simulation
{
	/// <summary>
	/// What the physics categories of the simulation's fixtures stand for. Every part fixture is in
	/// Cat1 (line-of-sight raycasts) and Cat9 (area queries of explosions), in Cat2 (operational)
	/// or Outer (structural), and in LOSBlocker or HighLOSBlocker by its height. Bullets are Cat6,
	/// targetable bullets Cat7, and what hits them Cat8.
	/// </summary>
	internal static class CollisionCategories
	{
		/// <summary>Structural parts, the hull that bullets and line of sight meet.</summary>
		public const Category Outer = Category.Cat3;

		/// <summary>Operational parts.</summary>
		public const Category OperationalPart = Category.Cat2;

		/// <summary>Structural parts (the same as <see cref="Outer"/>).</summary>
		public const Category StructuralPart = Outer;

		/// <summary>Low fixtures, which block the line of sight of low weapons.</summary>
		public const Category LOSBlocker = Category.Cat4;

		/// <summary>High fixtures, which block the line of sight of high weapons too.</summary>
		public const Category HighLOSBlocker = Category.Cat5;

		/// <summary>
		/// The categories of a fixture of a part with these rules; high fixtures come from the
		/// part's high colliders.
		/// </summary>
		public static Category GetCollisionCategoriesFor(this PartRules rules, bool isHigh)
		{
			Category categories = Category.Cat1 | Category.Cat9;
			categories |= rules.HealthType == HealthType.Structural ? Outer : Category.Cat2;
			categories |= isHigh ? HighLOSBlocker : LOSBlocker;
			return categories;
		}
	}
}
