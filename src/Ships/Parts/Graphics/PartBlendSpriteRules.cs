using System;
using System.Collections.Generic;
using System.Linq;

using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

using Rendering = Garvetix.Ships.Rendering;
using Garvetix.Data;
using Garvetix.Ships.Rendering;
using Garvetix.Ships.Parts.Construction;

namespace Garvetix.Ships.Parts.Graphics
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "BlendSprite")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartBlendSpriteRules : OperationalChainablePartComponentRules
	{
		[Serialize]
		public AmbiguousBlendSprite[] AmbiguousSprites;
		[Serialize]
		public ID<ShipRenderLayerRules> Layer;
		[Serialize(Optional = true)]
		public ID<PartCategory>[]? BlendsWithCategories;
		[Serialize(Optional = true)]
		public bool AlwaysBlendWithSelf;
		[Serialize(Optional = true)]
		public PartRectType BlendCheckRectType;
		[Serialize(Optional = true)]
		public bool AllowUndefinedBlendSprites;
		[Serialize(Optional = true)]
		public bool RequireExternalWallsToBlend;
		[Serialize(Optional = true)]
		public bool UseConstructionProgressAsDamage;
		[Serialize(Optional = true)]
		public IntVector2 CellOffset;
		[Serialize(Optional = true)]
		public ID<PartComponentRules>? GetColorFrom;
		/// <summary>
		/// Built lazily on first lookup and then shared by every component created from these
		/// rules.
		/// </summary>
		Dictionary<byte, UnambiguousBlendSprite>? _unambiguousSprites;

		public UnambiguousBlendSprite GetUnambiguousSprite(byte sitCode)
		{
			if (_unambiguousSprites is null)
			{
				_unambiguousSprites = new();
				AmbiguousBlendSprite.CreateUnambiguousSprites(AmbiguousSprites, _unambiguousSprites, AllowUndefinedBlendSprites);
			}
			// The indexer throws if no sprite was produced for this code.
			return _unambiguousSprites[sitCode];
		}

		static readonly (IntVector2 Offset, AdjacencyFlags Flag)[] s_neighbors =
		{
			(new IntVector2(-1, -1), AdjacencyFlags.TopLeft),
			(new IntVector2(0, -1), AdjacencyFlags.Top),
			(new IntVector2(1, -1), AdjacencyFlags.TopRight),
			(new IntVector2(1, 0), AdjacencyFlags.Right),
			(new IntVector2(1, 1), AdjacencyFlags.BottomRight),
			(new IntVector2(0, 1), AdjacencyFlags.Bottom),
			(new IntVector2(-1, 1), AdjacencyFlags.BottomLeft),
			(new IntVector2(-1, 0), AdjacencyFlags.Left),
		};

		/// <summary>
		/// The situation code of the part's cell at rulesCell (in the part's rules space): one bit
		/// for each neighbouring cell of the ship the sprite blends with, where the neighbour's
		/// wall facing this cell must be external if the rules require it.
		/// </summary>
		public byte CalculateSitCode(Part self, IntVector2 rulesCell)
		{
			Ship ship = self.Ship;
			IntVector2 cell = self.Rules.GetShipRelativeCell(rulesCell, self.Location, self.Rotation, self.FlipX);
			byte sitCode = 0;
			foreach (var (offset, flag) in s_neighbors)
			{
				// The neighbour's wall that faces this cell is the opposite side of the flag.
				if (CanBlendWith(ship, self, cell + offset, flag.RotateFlip(2, false)))
					sitCode |= (byte)flag;
			}
			return sitCode;
		}

		public override PartComponent CreateComponent() => new PartBlendSprite(this);

		public override IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
		{
			if (layerID == Layer)
			{
				foreach (AmbiguousBlendSprite sprite in AmbiguousSprites)
				{
					foreach (AtlasSprite[] atlasSprites in sprite.RandomDamageLevelSprites)
					{
						foreach (AtlasSprite atlasSprite in atlasSprites)
						{
							yield return atlasSprite;
						}
					}
				}
			}
		}

		bool CanBlendWith(Ship ship, Part self, IntVector2 cell, AdjacencyFlags checkWalls)
		{
			// Returns false on an empty cell, and true when the cell belongs to the same part (or,
			// with AlwaysBlendWithSelf, a part of the same type) without checking walls or categories.
			Part? other = ship.Parts[cell, BlendCheckRectType];
			if (other == null)
				return false;
			if (other == self || (AlwaysBlendWithSelf && other.Rules == self.Rules))
				return true;
			if (RequireExternalWallsToBlend)
			{
				AdjacencyFlags walls = other.Rules.GetExternalWalls(cell, other.Location, other.Rotation, other.FlipX);
				// Every requested wall must be external on the other part, not just some of them.
				if ((walls & checkWalls) != checkWalls)
					return false;
			}
			// A null category list blends with any part; a non-null list needs at least one shared
			// category, so an empty list never blends with other parts.
			return BlendsWithCategories is null || other.Rules.TypeCategories.Any(c => BlendsWithCategories.Contains(c));
		}
	}
}
