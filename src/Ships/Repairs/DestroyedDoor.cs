/*
 * Represents a destroyed ship door that, when the ship has a redprint renderer, is drawn as a
 * blueprint-atlas sprite quad at the door's center. Attaching builds the quad. Detaching clears
 * its sprite and drops it. A geometry refresh runs detach and then attach to rebuild it.
 */
namespace Garvetix.Ships.Repairs;

using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Repairs.Graphics;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Halfling.Geometry;

internal class DestroyedDoor : CommonBaseDoor, IGeometryRefreshable {

	/// <summary>
	/// Null when the door is on no ship; otherwise it is whatever live door the ship's door manager
	/// matches to this one.
	/// </summary>
	public Door? MatchingPhysicalDoor {
		get => this.Ship?.Doors.GetMatchingDoor(this);
	}

	public BlueprintDoor? MatchingBlueprintDoor {
		get => this.Ship?.BlueprintDoors.GetMatchingDoor(this);
	}

	private ManagedShipQuad? _quad;

	public DestroyedDoor(DoorRules rules, DoorLocation loc) : base(rules, loc) {
	}

	/// <summary>
	/// Detach has to run first. In the other order the new quad would replace the reference, the
	/// old quad would keep its sprite, and the new one would lose it.
	/// </summary>
	void IGeometryRefreshable.RefreshGeometry(Ship callingShip) {
		this.OnDetaching();
		this.OnAttached();
	}

	protected sealed override void OnAttached() {
		// With no redprint renderer no quad is made, so _quad stays null and detaching does
		// nothing.
		if (this.Ship.OptionalRedprintRenderer is RedprintRenderer rr) {
			this._quad = new(
				quads: rr.DoorQuads,
				sprite: this.Rules.GetBlueprintAtlasSprite(this.Location.Orientation),
				uvRotation: 0,
				flipX: false,
				location: this.Location.Center,
				offset: Vector2.Zero,
				rotation: Direction.Zero,
				scale: this.Ship.WorldUniformScale,
				color: Halfling.Graphics.Color.White,
				inflate: 0f,
				animationSpeedFactor: 1f,
				this.Ship.Root?.Clock
			);
		}
	}

	protected sealed override void OnDetaching() {
		if (this._quad is not null) {
			this._quad.Sprite = null;
			this._quad = null;
		}
	}
}
