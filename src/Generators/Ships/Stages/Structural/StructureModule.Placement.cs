namespace Garvetix.Generators.Ships.Stages.Structural;

using Halfling.Geometry;

internal abstract partial class StructureModule
{
	/// <summary>
	/// Where a module of the given size goes for a build point: centred on it for the Center
	/// point, else next to it on the point's side (a Left point puts the module left of it, and so
	/// on), centred across that side.
	/// </summary>
	protected IntRect GetModuleRect(IntVector2 size, BuildPoint buildPoint)
	{
		IntVector2 loc = buildPoint.Location;
		switch (buildPoint.Direction)
		{
			case BuildPointDirection.Left:
				return new IntRect(loc.X - size.X, loc.Y - size.Y / 2, size.X, size.Y);
			case BuildPointDirection.Right:
				return new IntRect(loc.X + 1, loc.Y - size.Y / 2, size.X, size.Y);
			case BuildPointDirection.Up:
				return new IntRect(loc.X - size.X / 2, loc.Y - size.Y, size.X, size.Y);
			case BuildPointDirection.Down:
				return new IntRect(loc.X - size.X / 2, loc.Y + 1, size.X, size.Y);
			default:
				return new IntRect(loc.X - size.X / 2, loc.Y - size.Y / 2, size.X, size.Y);
		}
	}

	/// <summary>
	/// The centre cell of a module of the given size placed for the build point.
	/// </summary>
	protected IntVector2 GetModuleCenter(IntVector2 size, BuildPoint buildPoint)
	{
		IntRect rect = GetModuleRect(size, buildPoint);
		return new IntVector2(rect.X + size.X / 2, rect.Y + size.Y / 2);
	}
}
