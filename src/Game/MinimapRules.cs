/*
 * Data-only rules for drawing the minimap: pip sprites for friendly, neutral and enemy sides, the
 * view rectangle, the north arrow, the grid, the shroud material and the sight mask edge size. All
 * of these are serialized and hashed reflectively.
 */
using Garvetix.Backgrounds;
using Garvetix.Simulation.Overlays;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;
namespace Garvetix.Game;
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class MinimapRules
{
	[Serialize]
	public NineSlice ViewRectNineSlice;
	[Serialize]
	public ISprite FriendlyPipSprite;
	[Serialize]
	public ISprite NeutralPipSprite;
	[Serialize]
	public ISprite EnemyPipSprite;
	[Serialize]
	public ISprite NorthArrowSprite;
	[Serialize]
	public GridRules Grid;
	[Serialize]
	public Material ShroudMaterial;
	[Serialize]
	public float SightMaskEdgeSize;
}
