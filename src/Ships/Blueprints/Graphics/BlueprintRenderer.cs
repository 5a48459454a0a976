using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Blueprints.Graphics;

/// <summary>
/// Draws a ship's blueprint overlay: the sprites of its blueprint parts, doors and external walls,
/// valid ones with the blueprint material and invalid ones with the invalid material, its
/// prohibited zones, and the flashes that point out what blocks a placement. The ship creates it
/// on first use (Ship.BlueprintRenderer); graphics components then build their quads in its
/// layers, deferring the work through RegisterGeometryRefresh.
/// </summary>
internal class BlueprintRenderer : IDisposable
{
	/// <summary>
	/// A part or door that is flashing, and whether its turn is on.
	/// </summary>
	private sealed class Flash
	{
		public bool IsOn;
		public bool IncludeProhibitedZone;
	}

	private static readonly Dictionary<CommonBasePart, Flash> s_flashingParts = new Dictionary<CommonBasePart, Flash>();
	private static readonly Dictionary<CommonBaseDoor, Flash> s_flashingDoors = new Dictionary<CommonBaseDoor, Flash>();

	private readonly HashSet<IGeometryRefreshable> _geometryRefreshes = new HashSet<IGeometryRefreshable>();
	private readonly List<RulesRenderedCustomBlueprint> _customBlueprints = new List<RulesRenderedCustomBlueprint>();
	private readonly ExternalBlueprintWallsManager _externalWalls;
	private BlueprintGraphicsMode? _mode;

	public Ship Ship { get; }

	public ShipBlueprintRules Rules => Ship.Rules.Blueprints;

	/// <summary>
	/// The sprites of valid blueprint parts and of the external blueprint walls.
	/// </summary>
	public AtlasQuadManager PartQuads { get; }

	public AtlasQuadManager InvalidPartQuads { get; }

	public AtlasQuadManager DoorQuads { get; }

	public AtlasQuadManager InvalidDoorQuads { get; }

	public BlueprintRenderer(Ship ship)
	{
		Ship = ship ?? throw new ArgumentNullException(nameof(ship));
		PartQuads = new AtlasQuadManager(ship, PerformanceMode.Static);
		InvalidPartQuads = new AtlasQuadManager(ship, PerformanceMode.Static);
		DoorQuads = new AtlasQuadManager(ship, PerformanceMode.Static);
		InvalidDoorQuads = new AtlasQuadManager(ship, PerformanceMode.Static);
		_externalWalls = new ExternalBlueprintWallsManager(ship);
	}

	public void Dispose()
	{
		PartQuads.Dispose();
		InvalidPartQuads.Dispose();
		DoorQuads.Dispose();
		InvalidDoorQuads.Dispose();
		_geometryRefreshes.Clear();
	}

	/// <summary>
	/// Blueprint components whose rules draw them are drawn with the blueprint while added.
	/// </summary>
	public void AddCustomBlueprint(RulesRenderedCustomBlueprint customBlueprint) => _customBlueprints.Add(customBlueprint);

	public void RemoveCustomBlueprint(RulesRenderedCustomBlueprint customBlueprint) => _customBlueprints.Remove(customBlueprint);

	/// <summary>
	/// Returns false when the item is already pending, so duplicates refresh only once.
	/// </summary>
	public bool RegisterGeometryRefresh(IGeometryRefreshable toRefresh) => _geometryRefreshes.Add(toRefresh);

	public bool UnregisterGeometryRefresh(IGeometryRefreshable toRefresh) => _geometryRefreshes.Remove(toRefresh);

	/// <summary>
	/// Registrations are one-shot: each refreshable is refreshed once and then forgotten until it
	/// registers again. A refresh may register others, which are refreshed in the same call.
	/// </summary>
	public void RefreshGeometry()
	{
		while (_geometryRefreshes.Count > 0)
		{
			var pending = new List<IGeometryRefreshable>(_geometryRefreshes);
			_geometryRefreshes.Clear();
			foreach (var r in pending)
				r.RefreshGeometry(Ship);
		}
	}

	/// <summary>
	/// Draws the blueprint over the ship, faded by opacity, after its graphics are shown or hidden
	/// for the mode.
	/// </summary>
	public void DrawBlueprints(BlueprintGraphicsMode mode, float opacity)
	{
		RefreshVisibility(mode);
		RefreshGeometry();

		using (App.Graphics.PushTransformMultiply(Ship.WorldTransform))
		{
			DrawLayers(opacity);
			DrawFlashes(opacity);
		}
	}

	/// <summary>
	/// Shows or hides the graphics of every blueprint part, door and wall for the mode, when it
	/// differs from the last one (or nothing was shown yet).
	/// </summary>
	private void RefreshVisibility(BlueprintGraphicsMode mode)
	{
		if (mode != _mode)
		{
			_mode = mode;
			foreach (var part in Ship.BlueprintParts)
			{
				foreach (var component in part.Components)
				{
					if (component is BaseBlueprintPartGraphicsComponent graphics)
						graphics.RefreshVisibility(mode);
				}
			}
			foreach (var door in Ship.BlueprintDoors)
				door.RefreshVisibility(mode);
			_externalWalls.RefreshVisibility(mode);
		}
	}

	/// <summary>
	/// Draws the cells where the ship's blueprint parts keep other parts from standing, for the
	/// categories the blueprint rules name.
	/// </summary>
	public void DrawProhibitedZones(float opacity)
	{
		using (App.Graphics.PushTransformMultiply(Ship.WorldTransform))
		{
			App.Graphics.SetToMaterial(Rules.InvalidMaterial);
			var color = Color.White * opacity;
			foreach (var (category, cell) in Ship.BlueprintParts.GetProhibitedCells())
			{
				if (Rules.DrawProhibitedZoneCategories.Contains(category))
					App.Graphics.Draw(new Quad(new Rect(cell.X, cell.Y, 1, 1), color));
			}
		}
	}

	/// <summary>
	/// Draws the whole blueprint into a new texture at the resolution of its atlas art, one cell
	/// of the ship taking as many pixels as a cell of the art. An empty blueprint gives a 1x1
	/// texture.
	/// </summary>
	public Texture CaptureFullSizeScreenShot()
	{
		RefreshVisibility(_mode ?? BlueprintGraphicsMode.Full);
		RefreshGeometry();

		IntRect bounds = Ship.BlueprintParts.BoundingRect ?? new IntRect(0, 0, 1, 1);
		float pixelsPerCell = GetPixelsPerCell();
		var size = new IntVector2(Math.Max(1, (int)Math.Ceiling(bounds.Width * pixelsPerCell)), Math.Max(1, (int)Math.Ceiling(bounds.Height * pixelsPerCell)));
		var target = App.Graphics.CreateRenderTarget(size);

		using (App.Graphics.PushRenderTarget(target))
		using (App.Graphics.PushViewport(null))
		using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(size.X, size.Y)))
		using (App.Graphics.PushTransformMultiply(Matrix.Scaling(pixelsPerCell, pixelsPerCell)))
		using (App.Graphics.PushTransformMultiply(Matrix.Translation(-bounds.Left, -bounds.Top)))
		{
			App.Graphics.Clear(Color.Zero);
			DrawLayers(1f);
		}
		return target;
	}

	/// <summary>
	/// Flashes the part's cells (and, with flashProhibitedZone, the cells it prohibits) on its
	/// ship's blueprint, count times, each turn on and then off for interval seconds.
	/// </summary>
	public static async Task FlashInvalidPart(CommonBasePart part, int count, float interval, bool flashProhibitedZone)
	{
		if (part is null)
			throw new ArgumentNullException(nameof(part));

		var flash = new Flash { IncludeProhibitedZone = flashProhibitedZone };
		s_flashingParts[part] = flash;
		try
		{
			for (int i = 0; i < count; i++)
			{
				flash.IsOn = true;
				await App.Clock.UntilElapsed(interval);
				flash.IsOn = false;
				await App.Clock.UntilElapsed(interval);
			}
		}
		finally
		{
			if (s_flashingParts.TryGetValue(part, out var current) && current == flash)
				s_flashingParts.Remove(part);
		}
	}

	/// <summary>
	/// Flashes the door on its ship's blueprint, count times, each turn on and then off for
	/// interval seconds.
	/// </summary>
	public static async Task FlashInvalidDoor(CommonBaseDoor door, int count, float interval)
	{
		if (door is null)
			throw new ArgumentNullException(nameof(door));

		var flash = new Flash();
		s_flashingDoors[door] = flash;
		try
		{
			for (int i = 0; i < count; i++)
			{
				flash.IsOn = true;
				await App.Clock.UntilElapsed(interval);
				flash.IsOn = false;
				await App.Clock.UntilElapsed(interval);
			}
		}
		finally
		{
			if (s_flashingDoors.TryGetValue(door, out var current) && current == flash)
				s_flashingDoors.Remove(door);
		}
	}

	/// <summary>
	/// Draws the blueprint's layers in ship space: the valid sprites with the blueprint material,
	/// then the invalid ones over them with the invalid material.
	/// </summary>
	private void DrawLayers(float opacity)
	{
		var color = Color.White * opacity;

		App.Graphics.SetToMaterial(Rules.Material);
		App.Graphics.Color = color;
		PartQuads.DrawForEachTexture(Rules.AtlasTextures);
		DoorQuads.DrawForEachTexture(Rules.AtlasTextures);

		App.Graphics.SetToMaterial(Rules.InvalidMaterial);
		App.Graphics.Color = color;
		InvalidPartQuads.DrawForEachTexture(Rules.AtlasTextures);
		InvalidDoorQuads.DrawForEachTexture(Rules.AtlasTextures);

		// Rules that draw themselves set their own material.
		foreach (var customBlueprint in _customBlueprints)
		{
			App.Graphics.Color = color;
			customBlueprint.DrawBlueprint();
		}
	}

	/// <summary>
	/// Draws the flashes that are on for parts and doors of this ship, in ship space.
	/// </summary>
	private void DrawFlashes(float opacity)
	{
		var color = Color.White * opacity;
		App.Graphics.SetToMaterial(Rules.InvalidMaterial);

		foreach (var (part, flash) in s_flashingParts)
		{
			if (!flash.IsOn || part.Ship != Ship)
				continue;
			App.Graphics.Draw(new Quad((Rect)part.PhysicalRect, color));
			if (flash.IncludeProhibitedZone)
			{
				foreach (var (_, cell) in part.GetProhibitedCells())
					App.Graphics.Draw(new Quad(new Rect(cell.X, cell.Y, 1, 1), color));
			}
		}

		foreach (var (door, flash) in s_flashingDoors)
		{
			if (!flash.IsOn || door.Ship != Ship)
				continue;
			// A door is drawn as a thin bar across the edge it stands on.
			var center = door.Location.Center;
			var rect = door.Location.Orientation == DoorOrientation.Horizontal
				? new Rect(center.X - 0.5f, center.Y - 0.125f, 1f, 0.25f)
				: new Rect(center.X - 0.125f, center.Y - 0.5f, 0.25f, 1f);
			App.Graphics.Draw(new Quad(rect, color));
		}
	}

	/// <summary>
	/// How many pixels of the blueprint atlas one cell of the ship takes, read off the first
	/// blueprint sprite placed on the ship; 1 when none is.
	/// </summary>
	private float GetPixelsPerCell()
	{
		var textures = Rules.AtlasTextures;
		if (textures is null)
			return 1f;
		foreach (var part in Ship.BlueprintParts)
		{
			foreach (var component in part.Components)
			{
				if (component is BlueprintPartSprite sprite && sprite.Rules.AtlasSprite is AtlasSprite atlasSprite
					&& atlasSprite.Size.X > 0 && atlasSprite.SubLayerIndex < textures.Length)
					return atlasSprite.UVRect.Width * textures[atlasSprite.SubLayerIndex].PixelSize.X / atlasSprite.Size.X;
			}
		}
		return 1f;
	}
}
