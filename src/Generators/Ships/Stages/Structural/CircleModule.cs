/*
 * Fills a disc of the module's part around a center placed from the incoming build point, using a
 * radius drawn between MinRadius and MaxRadius. Every whole cell whose distance to the center is
 * at most that radius gets an AddPart command. After that, new build points go on the left, right,
 * top and bottom edges of the disc's bounding box, leaving out the side opposite the incoming
 * direction.
 */
namespace Garvetix.Generators.Ships.Stages.Structural;

using System.Collections.Generic;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Geometry;


internal class CircleModule : StructureModule
{
	[Serialize(Optional = true)]
	[PortableHash]
	[Editable, Ranged(1, 20f, HasSlider = true, SliderInterval = 1f)]
	public float MinRadius = 1f;

	[Serialize(Optional = true)]
	[PortableHash]
	[Editable, Ranged(1, 20f, HasSlider = true, SliderInterval = 1f)]
	public float MaxRadius = 1f;

	public CircleModule()
	{
	}

	[GenericConstructor]
	protected CircleModule(GenericSerialReader reader)
		: base(reader)
	{
	}
	
	public override IEnumerable<GeneratorCommand> GenerateStructure(Garvetix.Ships.Ship ship, BuildPoint buildPoint, List<BuildPoint> outBuildPoints, Rand rand)
	{
		// The float radius is kept for the distance test, while its floored value only sets the 2r
		// by 2r size passed to GetModuleCenter. For example, 3.7 gives iradius 3 and a 6 by 6
		// size.
		float radius = rand.Single(this.MinRadius, this.MaxRadius);
		int iradius = (int)Mathx.Floor(radius);
		IntVector2 center = this.GetModuleCenter(new IntVector2(iradius * 2, iradius * 2), buildPoint);
		
		IntRect circleArea = default;
		// Bounds are inclusive and trimmed to whole cells. A center x of 10 with radius 3.7 gives
		// Left 7 (ceiling of 6.3) and Right 13 (floor of 13.7).
		circleArea.Left = (int)Mathx.Ceiling(center.X - radius);
		circleArea.Right = (int)Mathx.Floor(center.X + radius);
		circleArea.Top = (int)Mathx.Ceiling(center.Y - radius);
		circleArea.Bottom = (int)Mathx.Floor(center.Y + radius);

		for (int y = circleArea.Top; y <= circleArea.Bottom; y++)
		{
			for (int x = circleArea.Left; x <= circleArea.Right; x++)
			{
				Vector2 pos = new Vector2(x, y);
				// Comparing squared values skips a square root. A corner of the bounding box, such
				// as 3 by 3 cells away at radius 3.7, gives 18 against 13.69 and is left out.
				if (pos.DistanceSquaredTo(center) <= radius * radius)
				{
					yield return this.AddPart(this.Part, new IntVector2(x,y), 0, false, true);
				}
			}
		}

		// The side opposite the incoming direction gets no new point. An incoming Right point
		// yields Right, Up and Down points, while a Center point yields all four.
		if (buildPoint.Direction != BuildPointDirection.Right)
		{
			outBuildPoints.Add(new BuildPoint(circleArea.Left, center.Y, BuildPointDirection.Left));
		}
		if (buildPoint.Direction != BuildPointDirection.Left)
		{
			outBuildPoints.Add(new BuildPoint(circleArea.Right, center.Y, BuildPointDirection.Right));
		}
		if (buildPoint.Direction != BuildPointDirection.Down)
		{
			outBuildPoints.Add(new BuildPoint(center.X, circleArea.Top, BuildPointDirection.Up));
		}
		if (buildPoint.Direction != BuildPointDirection.Up)
		{
			outBuildPoints.Add(new BuildPoint(center.X, circleArea.Bottom, BuildPointDirection.Down));
		}

	}
}
