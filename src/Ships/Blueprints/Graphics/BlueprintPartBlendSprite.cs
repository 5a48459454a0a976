using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Blueprints.Graphics;

/// <summary>
/// The blueprint sprite of a part that blends with its neighbours: its sprite is picked by the
/// situation code of the part's cell, which records the neighbouring blueprint parts it blends
/// with (see AmbiguousBlendSprite), so it is picked again whenever a neighbour comes or goes.
/// </summary>
internal class BlueprintPartBlendSprite : BaseBlueprintPartGraphicsComponent, IGeometryRefreshable
{
	/// <summary>
	/// The eight neighbours of a cell, in the order of their situation code bits.
	/// </summary>
	private static readonly (IntVector2 Offset, AdjacencyFlags Flag)[] s_neighbors =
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

	public new BlueprintPartBlendSpriteRules Rules { get; }

	private ManagedShipQuad? _quad;
	private bool _quadIsValid;
	private byte _sitCode;

	public BlueprintPartBlendSprite(BlueprintPartBlendSpriteRules rules) : base(rules)
	{
		Rules = rules;
	}

	/// <summary>
	/// The sit code and sprite are worked out in the deferred refresh, once the neighbours that
	/// changed in the same step are all in place.
	/// </summary>
	void IGeometryRefreshable.RefreshGeometry(Ship callingShip)
	{
		if (_quad is null)
			return;
		_sitCode = CalculateSitCode();
		UpdateSprite();
	}

	protected override void CreateGraphics()
	{
		_quadIsValid = Part.IsValid;
		var renderer = Ship.BlueprintRenderer;
		_quad = new ManagedShipQuad(
			_quadIsValid ? renderer.PartQuads : renderer.InvalidPartQuads,
			null,
			0,
			false,
			Part.TransformPointFromRules(Rules.Location),
			Vector2.Zero,
			Direction.Zero,
			Ship.WorldUniformScale,
			Color.White,
			0f,
			1f,
			Part.Sim?.Clock);
		renderer.RegisterGeometryRefresh(this);

		// Any neighbour change can alter blending, so it schedules a refresh.
		Part.AdjacentPartAdded += OnAdjacentPartAddedOrRemoved;
		Part.AdjacentPartRemoved += OnAdjacentPartAddedOrRemoved;
	}

	protected override void DestroyGraphics()
	{
		Ship.OptionalBlueprintRenderer?.UnregisterGeometryRefresh(this);
		if (_quad is not null)
		{
			_quad.Sprite = null;
			_quad = null;
		}
		Part.AdjacentPartAdded -= OnAdjacentPartAddedOrRemoved;
		Part.AdjacentPartRemoved -= OnAdjacentPartAddedOrRemoved;
	}

	/// <summary>
	/// Valid and invalid sprites are drawn in different layers, so the quad moves to the other
	/// layer.
	/// </summary>
	protected override void OnPartValidityChanged()
	{
		if (_quad is not null && _quadIsValid != Part.IsValid)
		{
			DestroyGraphics();
			CreateGraphics();
		}
	}

	private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart)
	{
		Ship.OptionalBlueprintRenderer?.RegisterGeometryRefresh(this);
	}

	/// <summary>
	/// The situation code of the part's cell at CellOffset: one bit for each neighbouring cell
	/// whose blueprint part the rules let it blend with. A neighbour blends only if its walls face
	/// this cell where the rules require external walls.
	/// </summary>
	private byte CalculateSitCode()
	{
		var ship = Ship;
		IntVector2 cell = Part.Rules.GetShipRelativeCell(Rules.CellOffset, Part.Location, Part.Rotation, Part.FlipX);
		byte sitCode = 0;
		foreach (var (offset, flag) in s_neighbors)
		{
			// The neighbour's wall that faces this cell is the opposite side of the flag.
			AdjacencyFlags facingWall = flag.RotateFlip(2, false);
			if (Rules.CanBlendWith(cell + offset, facingWall, (c, rectType) => ship.BlueprintParts[c, rectType]))
				sitCode |= (byte)flag;
		}
		return sitCode;
	}

	/// <summary>
	/// The damage level has no meaning in a blueprint, so the least damaged sprite is shown; the
	/// random variant is picked by the cell, so it stays the same across refreshes.
	/// </summary>
	private void UpdateSprite()
	{
		var usprite = Rules.GetUnambiguousSprite(_sitCode);
		int variants = usprite.RandomDamageLevelSprites?.Length ?? 1;
		int variant = Mathx.Abs(Part.Location.GetHashCode() % variants);
		_quad?.SetSprite(usprite.GetAtlasSpriteForDamage(variant, 0f), Part.Sim?.Clock);
	}
}
