namespace Garvetix.Ships.Repairs.Graphics;

using Garvetix.Ships.Blueprints.Graphics;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;

/// <summary>
/// The redprint of a destroyed part that has a single blueprint sprite: the same sprite, drawn
/// over the part's cells by the ship's redprint renderer.
/// </summary>
internal class RedprintPartSprite : DestroyedPartComponent, IGeometryRefreshable {

	public BlueprintPartSpriteRules Rules { get; }

	private ManagedShipQuad? _quad;

	public RedprintPartSprite(BlueprintPartSpriteRules rules) : base(rules) {
		this.Rules = rules;
	}

	/// <summary>
	/// The quad is made again if the part was detached since it was last made.
	/// </summary>
	void IGeometryRefreshable.RefreshGeometry(Ship callingShip) {
		if (this._quad is null) {
			this.CreateQuad();
		}
	}

	/// <summary>
	/// A quad exists only with a redprint renderer.
	/// </summary>
	protected override void OnPartAttached() {
		if (this.Ship.OptionalRedprintRenderer is RedprintRenderer redprintRenderer) {
			this.CreateQuad();
			redprintRenderer.RegisterGeometryRefresh(this);
		}
	}

	protected override void OnPartDetaching() {
		this.Ship.OptionalRedprintRenderer?.UnregisterGeometryRefresh(this);
		if (this._quad is not null) {
			this._quad.Sprite = null;
		}
		this._quad = null;
	}

	private void CreateQuad() {
		this._quad = new ManagedShipQuad(
			this.Ship.RedprintRenderer.PartQuads,
			this.Rules.AtlasSprite,
			0,
			this.Part.FlipX,
			((Rect)this.Part.Rect).Center,
			Vector2.Zero,
			Direction.Zero,
			this.Ship.WorldUniformScale,
			Halfling.Graphics.Color.White,
			0f,
			1f,
			this.Part.Sim?.Clock
		);
	}
}
