/*
 * Data rules for a blueprint part sprite that picks its image by blending with neighbours. The
 * serialized ambiguous sprites are expanded lazily into a table keyed by situation code, and
 * CanBlendWith decides whether the part at a given cell counts as a neighbour to blend with. The
 * rules also hand out every atlas sprite across all damage-level groups, and build the blueprint
 * and destroyed components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Repairs;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Blueprints.Graphics;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "BlueprintBlendSprite")]
[ReflectivePortableHashing(Explicit = true)]
internal class BlueprintPartBlendSpriteRules : PartComponentRules
{
	[Serialize(Optional = true)] public Vector2 Location;
	[Serialize] public AmbiguousBlendSprite[] AmbiguousSprites;
	[Serialize(Optional = true)] public ID<PartCategory>[] BlendsWithCategories;
	[Serialize(Optional = true)] public PartRectType BlendCheckRectType;
	[Serialize(Optional = true)] public bool AllowUndefinedBlendSprites;
	[Serialize(Optional = true)] public bool RequireExternalWallsToBlend;
	[Serialize(Optional = true)] public IntVector2 CellOffset;

	/// <summary>
	/// Null until the first lookup, which fills it from AmbiguousSprites; later lookups reuse it.
	/// </summary>
	private Dictionary<byte, UnambiguousBlendSprite> _unambiguousSprites;

	public override BlueprintPartComponent CreateBlueprintComponent() => new BlueprintPartBlendSprite(this);
	public override DestroyedPartComponent CreateDestroyedComponent() => new Repairs.Graphics.RedprintPartBlendSprite(this);

	public override IEnumerable<AtlasSprite> GetBlueprintAtlasSprites()
	{
		foreach(AmbiguousBlendSprite ambiguousSprite in AmbiguousSprites)
		{
			foreach(AtlasSprite[] group in ambiguousSprite.RandomDamageLevelSprites)
			{
				foreach(AtlasSprite sprite in group)
					yield return sprite;
			}
		}
	}

	public UnambiguousBlendSprite GetUnambiguousSprite(byte sitCode)
	{
		if(_unambiguousSprites == null)
		{
			_unambiguousSprites = new Dictionary<byte, UnambiguousBlendSprite>();
			AmbiguousBlendSprite.CreateUnambiguousSprites(AmbiguousSprites, _unambiguousSprites, AllowUndefinedBlendSprites);
		}

		// A code that is absent from the table makes the dictionary indexer throw.
		return _unambiguousSprites[sitCode];
	}

	public bool CanBlendWith(IntVector2 cell, AdjacencyFlags checkWalls, Func<IntVector2, PartRectType, PartInfo?> getPartAt)
	{
		PartInfo? nextPart = getPartAt(cell, BlendCheckRectType);
		if(nextPart is not PartInfo nextPartInfo)
			return false; // Nothing at cell to blend with

		PartRules nextRules = nextPartInfo.Rules;
		if(RequireExternalWallsToBlend)
		{
			AdjacencyFlags partWalls = nextRules.GetBlueprintExternalWalls(cell, nextPartInfo.Location, nextPartInfo.Rotation, nextPartInfo.FlipX);
			// Every requested wall bit must be present. With checkWalls 0b0101 and partWalls
			// 0b0111 the masked value is 0b0101, so the check passes; partWalls 0b0100 gives
			// 0b0100 and fails.
			if((partWalls & checkWalls) != checkWalls)
				return false; // Part here isn't adjacent to where we're adjacent
		}

		// Null means any part blends; an empty array means no part does.
		if(BlendsWithCategories != null)
		{
			return nextRules.TypeCategories.Any(nextCategory => BlendsWithCategories.Contains(nextCategory));
		}
		else
		{
			return true;
		}
	}
}
