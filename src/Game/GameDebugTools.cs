using System;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Quick;

namespace Garvetix.Game;

/// <summary>
/// Developer tools of one game, made only in developer mode. They add a "Game" menu to the
/// developer overlay, with the game's and the simulation's own debug menus, and hold the switches
/// the game reads: stepping one tick at a time, running as fast as frames allow, drawing the
/// ships' bounds and a point light at the cursor. The menu shows only while this game is on top.
/// </summary>
internal class GameDebugTools
{
	/// <summary>
	/// Half the side of the debug light's square, in world units.
	/// </summary>
	private const float DEBUG_LIGHT_RADIUS = 10f;

	private readonly GameRoot _game;
	private PartDebugger? _partDebugger;

	/// <summary>
	/// While set, the simulation advances one tick each time the tick key is pressed.
	/// </summary>
	public bool TickStepMode { get; set; }

	/// <summary>
	/// While set, the simulation advances one physics tick every frame, as fast as frames come.
	/// </summary>
	public bool FullThrottle { get; set; }

	public bool ShowShipBounds { get; set; }

	public bool ShowDebugPointLight { get; set; }

	public GameDebugTools(GameRoot game)
	{
		_game = game ?? throw new ArgumentNullException(nameof(game));
		// The overlay keeps its menu callbacks for good, so it holds these tools only weakly and a
		// finished game can be collected.
		var weakThis = new WeakReference<GameDebugTools>(this);
		App.Dev?.AddDebugMenus(gui =>
		{
			if (weakThis.TryGetTarget(out GameDebugTools tools))
				tools.OnDebugMenus(gui);
		});
	}

	public void OpenPartDebugger()
	{
		if (_partDebugger is null)
		{
			_partDebugger = new PartDebugger(_game);
			App.Dev.AddChild(_partDebugger);
		}
		_partDebugger.SelfActive = true;
	}

	/// <summary>
	/// Drawn after the simulation, in screen space.
	/// </summary>
	public void DrawSimulationOverlays()
	{
		if (!ShowShipBounds)
			return;
		using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics, 1f)))
		{
			App.Graphics.SetToMaterial();
			foreach (Ship ship in _game.Sim.Ships)
			{
				Circle circle = ship.DetWorldBoundingCircle;
				Color color = ship.IsLocalPlayerShip ? Settings.GetCurrentPlayerColor() : Color.Yellow;
				const int sides = 24;
				Vector2 prev = _game.Sim.Viewport.TransformScreenPointFromWorld(circle.Center + new Vector2(circle.Radius, 0f));
				for (int i = 1; i <= sides; i++)
				{
					float angle = i * 2f * (float)Math.PI / sides;
					Vector2 world = circle.Center + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * circle.Radius;
					Vector2 next = _game.Sim.Viewport.TransformScreenPointFromWorld(world);
					App.Graphics.Draw(new Seg(prev, next, color));
					prev = next;
				}
			}
		}
	}

	/// <summary>
	/// Drawn into the light buffer, in world space, so the light shows how lit sprites respond.
	/// </summary>
	public void DrawDebugPointLight()
	{
		if (!ShowDebugPointLight)
			return;
		App.Graphics.SetToMaterial();
		Vector2 center = _game.Sim.WorldMouseLoc;
		Vector2 size = new Vector2(DEBUG_LIGHT_RADIUS * 2f, DEBUG_LIGHT_RADIUS * 2f);
		App.Graphics.Draw(new Quad(Rect.CenteredOn(ref center, ref size), Color.White));
	}

	private void OnDebugMenus(QuickGui gui)
	{
		if (!ReferenceEquals(App.Director.PeekState(), _game))
			return;
		using (gui.MenuCategory("Game"))
		{
			TickStepMode = gui.MenuToggleItem(ToggleButton.Style.CheckBox, "Tick Step Mode", TickStepMode);
			FullThrottle = gui.MenuToggleItem(ToggleButton.Style.CheckBox, "Full Throttle", FullThrottle);
			ShowShipBounds = gui.MenuToggleItem(ToggleButton.Style.CheckBox, "Show Ship Bounds", ShowShipBounds);
			ShowDebugPointLight = gui.MenuToggleItem(ToggleButton.Style.CheckBox, "Debug Point Light", ShowDebugPointLight);
			if (gui.MenuItem("Part Debugger"))
				OpenPartDebugger();
			gui.MenuSeparator();
			_game.Mode.OnDebugMenus(gui);
			_game.Sim.Mode.OnDebugMenus(gui);
		}
	}
}
