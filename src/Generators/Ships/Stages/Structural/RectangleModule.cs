/*
 * Fills a solid rectangle of the module's part with random width and height, placed by
 * GetModuleRect from the incoming build point. It then adds build points at the middle of each
 * edge except the one opposite the incoming direction.
 */
namespace Garvetix.Generators.Ships.Stages.Structural;

using System.Collections.Generic;
using Halfling.Developer.Editing;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Geometry;

internal class RectangleModule : StructureModule
{
	[Serialize(Optional = true)]
	[PortableHash]
	[Editable, Ranged(1, 40f, HasSlider = true, SliderInterval = 1f)]
	public int MinWidth = 1;

	[Serialize(Optional = true)]
	[PortableHash]
	[Editable, Ranged(1, 40f, HasSlider = true, SliderInterval = 1f)]
	public int MaxWidth = 1;

	[Serialize(Optional = true)]
	[PortableHash]
	[Editable, Ranged(1, 40f, HasSlider = true, SliderInterval = 1f)]
	public int MinHeight = 1;

	[Serialize(Optional = true)]
	[PortableHash]
	[Editable, Ranged(1, 40f, HasSlider = true, SliderInterval = 1f)]
	public int MaxHeight = 1;

	public RectangleModule()
	{
	}

	[GenericConstructor]
	protected RectangleModule(GenericSerialReader reader)
		: base(reader)
	{
	}
	
	public override IEnumerable<GeneratorCommand> GenerateStructure(Garvetix.Ships.Ship ship, BuildPoint buildPoint, List<BuildPoint> outBuildPoints, Rand rand)
	{
		int width = rand.SafeRange(this.MinWidth, this.MaxWidth);
		int height = rand.SafeRange(this.MinHeight, this.MaxHeight);

		IntRect squareArea = this.GetModuleRect(new IntVector2(width, height), buildPoint);
		
		// Right and Bottom are exclusive here, unlike the circle's inclusive bounds. With Left 5
		// and Right 8, columns 5, 6 and 7 are filled.
		for (int y = squareArea.Top; y < squareArea.Bottom; y++)
		{
			for (int x = squareArea.Left; x < squareArea.Right; x++)
			{
				yield return this.AddPart(this.Part, new IntVector2(x, y), 0, false, true);
			}
		}
		
		// The side opposite the incoming direction is skipped, the same rule CircleModule follows.
		if (buildPoint.Direction != BuildPointDirection.Right)
		{
			outBuildPoints.Add(new BuildPoint(squareArea.Left, squareArea.IntCenter.Y, BuildPointDirection.Left));
		}
		if (buildPoint.Direction != BuildPointDirection.Left)
		{
			// Subtracting 1 puts the right and bottom points on the last filled column and row
			// instead of one cell past the rectangle.
			outBuildPoints.Add(new BuildPoint(squareArea.Right - 1, squareArea.IntCenter.Y, BuildPointDirection.Right));
		}
		if (buildPoint.Direction != BuildPointDirection.Down)
		{
			outBuildPoints.Add(new BuildPoint(squareArea.IntCenter.X, squareArea.Top, BuildPointDirection.Up));
		}
		if (buildPoint.Direction != BuildPointDirection.Up)
		{
			outBuildPoints.Add(new BuildPoint(squareArea.IntCenter.X, squareArea.Bottom - 1, BuildPointDirection.Down));
		}
	}

}
