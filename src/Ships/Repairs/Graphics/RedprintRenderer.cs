namespace Garvetix.Ships.Repairs.Graphics;

using System;
using System.Collections.Generic;
using Garvetix.Ships.Construction;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

/// <summary>
/// Draws a ship's redprints: the outlines of its destroyed parts, doors and walls, and over each
/// destroyed part an indicator that it awaits repair, or is being repaired once its rebuild is
/// queued. The ship creates it on first use (Ship.RedprintRenderer); destroyed graphics then
/// build their quads in its layers, deferring the work through RegisterGeometryRefresh.
/// </summary>
internal class RedprintRenderer : IDisposable {

	private readonly HashSet<IGeometryRefreshable> _geometryRefreshes = [];
	private readonly Dictionary<DestroyedPart, ManagedShipQuad> _indicators = [];
	private ConstructionManager? _constructionManager;

	public Ship Ship { get; }

	public ShipRedprintRules Rules => this.Ship.Rules.Redprints;

	/// <summary>
	/// The redprint sprites of destroyed parts and of the external redprint walls.
	/// </summary>
	public AtlasQuadManager PartQuads { get; }

	public AtlasQuadManager DoorQuads { get; }

	/// <summary>
	/// The repair indicators, drawn from the indicators atlas.
	/// </summary>
	public AtlasQuadManager IndicatorQuads { get; }

	public RedprintRenderer(Ship ship) {
		this.Ship = ship ?? throw new ArgumentNullException(nameof(ship));
		this.PartQuads = new AtlasQuadManager(ship, PerformanceMode.Static);
		this.DoorQuads = new AtlasQuadManager(ship, PerformanceMode.Static);
		this.IndicatorQuads = new AtlasQuadManager(ship, PerformanceMode.Static);
		// The walls manager queues the parts already destroyed, but cannot register for their
		// refresh while the ship's renderer is still being made, so it is registered here.
		this.RegisterGeometryRefresh(new ExternalRedprintWallsManager(ship));

		// Destroyed graphics attached before the renderer existed made no quads; a refresh makes
		// them.
		foreach (var part in ship.DestroyedParts) {
			foreach (var component in part.Components) {
				if (component is IGeometryRefreshable refreshable) {
					this.RegisterGeometryRefresh(refreshable);
				}
			}
			this.AddIndicator(part);
		}
		foreach (var door in ship.DestroyedDoors) {
			this.RegisterGeometryRefresh(door);
		}
		ship.DestroyedParts.PartAdded += this.AddIndicator;
		ship.DestroyedParts.PartRemoved += this.RemoveIndicator;
	}

	public void Dispose() {
		this.Ship.DestroyedParts.PartAdded -= this.AddIndicator;
		this.Ship.DestroyedParts.PartRemoved -= this.RemoveIndicator;
		if (this._constructionManager is not null) {
			this._constructionManager.PartConstructionQueued -= this.OnPartConstructionQueuedOrUnqueued;
			this._constructionManager.PartConstructionUnqueued -= this.OnPartConstructionQueuedOrUnqueued;
		}
		this._indicators.Clear();
		this.PartQuads.Dispose();
		this.DoorQuads.Dispose();
		this.IndicatorQuads.Dispose();
		this._geometryRefreshes.Clear();
	}

	/// <summary>
	/// A queued rebuild turns a destroyed part's indicator from "repair" to "repairing".
	/// </summary>
	public void OnConstructionManagerCreated(ConstructionManager cm) {
		this._constructionManager = cm ?? throw new ArgumentNullException(nameof(cm));
		cm.PartConstructionQueued += this.OnPartConstructionQueuedOrUnqueued;
		cm.PartConstructionUnqueued += this.OnPartConstructionQueuedOrUnqueued;
		foreach (var part in this._indicators.Keys) {
			this.UpdateIndicator(part);
		}
	}

	/// <summary>
	/// Returns false when the item is already pending, so duplicates refresh only once.
	/// </summary>
	public bool RegisterGeometryRefresh(IGeometryRefreshable toRefresh) {
		return this._geometryRefreshes.Add(toRefresh);
	}

	public bool UnregisterGeometryRefresh(IGeometryRefreshable toRefresh) {
		return this._geometryRefreshes.Remove(toRefresh);
	}

	/// <summary>
	/// Registrations are one-shot; a refresh may register others, which are refreshed in the same
	/// call.
	/// </summary>
	public void RefreshGeometry() {
		while (this._geometryRefreshes.Count > 0) {
			var pending = new List<IGeometryRefreshable>(this._geometryRefreshes);
			this._geometryRefreshes.Clear();
			foreach (var r in pending) {
				r.RefreshGeometry(this.Ship);
			}
		}
	}

	/// <summary>
	/// Draws the redprints over the ship, faded by opacity: the outlines with the redprint
	/// material, then the indicators with the indicators material.
	/// </summary>
	public void DrawRedprints(float opacity) {
		this.RefreshGeometry();
		var color = Color.White * opacity;
		using (App.Graphics.PushTransformMultiply(this.Ship.WorldTransform)) {
			App.Graphics.SetToMaterial(this.Rules.Material);
			App.Graphics.Color = color;
			this.PartQuads.DrawForEachTexture(this.Rules.AtlasTextures);
			this.DoorQuads.DrawForEachTexture(this.Rules.AtlasTextures);

			App.Graphics.SetToMaterial(this.Rules.IndicatorsMaterial);
			App.Graphics.Color = color;
			this.IndicatorQuads.DrawForEachTexture(this.Rules.IndicatorsAtlasTextures);
		}
	}

	private void AddIndicator(DestroyedPart part) {
		var quad = new ManagedShipQuad(
			quads: this.IndicatorQuads,
			sprite: this.GetIndicatorSprite(part),
			uvRotation: 0,
			flipX: false,
			location: ((Rect)part.Rect).Center,
			offset: Vector2.Zero,
			rotation: Direction.Zero,
			scale: this.Ship.WorldUniformScale,
			color: Color.White,
			inflate: 0f,
			animationSpeedFactor: 1f,
			clock: this.Ship.Root?.Clock
		);
		this._indicators.Add(part, quad);
	}

	private void RemoveIndicator(DestroyedPart part) {
		if (this._indicators.Remove(part, out var quad)) {
			quad.Sprite = null;
		}
	}

	private void UpdateIndicator(DestroyedPart part) {
		if (this._indicators.TryGetValue(part, out var quad)) {
			quad.SetSprite(this.GetIndicatorSprite(part), this.Ship.Root?.Clock);
		}
	}

	private AtlasSprite GetIndicatorSprite(DestroyedPart part) {
		return this._constructionManager?.IsConstructionQueued(part) == true
			? this.Rules.RepairingIndicatorSprite
			: this.Rules.RepairIndicatorSprite;
	}

	private void OnPartConstructionQueuedOrUnqueued(QueuedPartConstruction qpc) {
		if (this.Ship.DestroyedParts.GetExactPart(qpc.Part, PartRectType.Normal) is DestroyedPart part) {
			this.UpdateIndicator(part);
		}
	}
}
