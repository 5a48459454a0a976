/*
 * A destroyed-part component that draws one redprint quad whose sprite depends on a situation
 * code. When its part attaches to a ship with a redprint renderer, it makes the quad and requests
 * a geometry refresh. The refresh recomputes the code and picks a sprite at a random damage level.
 * Adjacent parts being added or removed request another refresh. Detaching unregisters, clears the
 * sprite and drops the quad.
 */
namespace Garvetix.Ships.Repairs.Graphics;

using System.Linq;
using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Random;

internal partial class RedprintPartBlendSprite : DestroyedPartComponent, IGeometryRefreshable {

	public BlueprintPartBlendSpriteRules Rules { get; }

	private ManagedShipQuad? _quad;
	private byte _sitCode;

	/// <summary>
	/// This Rules hides the base Rules, holding the same object typed as blend-sprite rules, so its
	/// sprite members need no cast.
	/// </summary>
	public RedprintPartBlendSprite(BlueprintPartBlendSpriteRules rules) : base(rules) {
		this.Rules = rules;
	}

	void IGeometryRefreshable.RefreshGeometry(Ship callingShip) {
		// Makes the quad if attaching did not, so there is a quad to take the sprite.
		if (this._quad is null) {
			this.CreateQuads();
		}
		this.RecalculateSitCode();
		this.UpdateSprites();
	}

	protected override void OnPartAttached() {
		if (this.Ship.OptionalRedprintRenderer is RedprintRenderer redprintRenderer) {
			this.CreateQuads();
			redprintRenderer.RegisterGeometryRefresh(this);
		}

		// Subscribed even with no renderer. The handler then does nothing, since its refresh
		// request is a null-conditional call.
		this.Part.AdjacentPartAdded += this.OnAdjacentPartAddedOrRemoved;
		this.Part.AdjacentPartRemoved += this.OnAdjacentPartAddedOrRemoved;
	}

	protected override void OnPartDetaching() {
		this.Ship.OptionalRedprintRenderer?.UnregisterGeometryRefresh(this);
		this.ClearSprites();
		this._quad = null;
		
		// Unsubscribes the handler added on attach, so a detached component no longer reacts to
		// neighbour changes.
		this.Part.AdjacentPartAdded -= this.OnAdjacentPartAddedOrRemoved;
		this.Part.AdjacentPartRemoved -= this.OnAdjacentPartAddedOrRemoved;
	}

	private void OnAdjacentPartAddedOrRemoved(CommonBasePart adjPart) {
		this.Ship.OptionalRedprintRenderer?.RegisterGeometryRefresh(this);
	}

	private void ClearSprites() {
		if (this._quad is not null) {
			this._quad.Sprite = null;
		}
	}

	private void CreateQuads() {
		this._quad = new ManagedShipQuad(
			quads: this.Ship.RedprintRenderer.PartQuads,
			sprite: null,
			uvRotation: 0,
			flipX: false,
			location: this.Part.TransformPointFromRules(this.Rules.Location),
			offset: Vector2.Zero,
			rotation: Direction.Zero,
			scale: this.Ship.WorldUniformScale,
			color: Halfling.Graphics.Color.White,
			inflate: 0f,
			animationSpeedFactor: 1f,
			clock: this.Part.Sim?.Clock
		);
	}

	private void UpdateSprites() {
		var usprite = this.Rules.GetUnambiguousSprite(this._sitCode);
		var rand = Halfling.App.Rand;
		// The upper bound passed is Length - 1, or 0 when there is no damage sprite array. For
		// example, 3 sprites give bounds 0 and 2.
		int randDamageLevel = rand.Int32(0, (usprite.RandomDamageLevelSprites?.Length - 1) ?? 0);
		this._quad?.SetSprite(usprite.GetAtlasSpriteForDamage(randDamageLevel, 0f), this.Part.Sim?.Clock);
	}

	/// <summary>
	/// A cell blends only if a destroyed part covers it under BlendCheckRectType. When external
	/// walls are required, that part must have every flag in checkWalls there. When categories are
	/// set, it must share at least one. For example, checkWalls with two flags fails against a part
	/// that has only one of them.
	/// </summary>
	private bool CanBlendWith(IntVector2 cell, AdjacencyFlags checkWalls) {
		var physPart = this.Ship.DestroyedParts[cell, this.Rules.BlendCheckRectType];
		if (physPart is null) {
			return false;
		}
		if (this.Rules.RequireExternalWallsToBlend) {
			var theirWalls = physPart.Rules.GetBlueprintExternalWalls(
				cell,
				physPart.Location,
				physPart.Rotation,
				physPart.FlipX);
			if ((theirWalls & checkWalls) != checkWalls) {
				return false;
			}
		}
		return this.Rules.BlendsWithCategories is null
			|| physPart.Rules.TypeCategories.Any(c => this.Rules.BlendsWithCategories.Contains(c));
	}

}
