/*
 * Builds and runs the galaxy map scene: a camera node with a view controller, a viewport, a
 * background renderer, the map node manager and a faction border renderer. The game calls Input,
 * Update and Draw. Input refreshes WorldMouseLoc around the viewport input and the game mode's map
 * input, and Draw applies a zoom factor only for the duration of one draw. Saving writes the
 * background seed and the nodes. The generic constructor reads them back, taking the GameRoot from
 * the current serial operation and exposing itself to the node reader through a nested operation.
 * The two GetTotalFtlJumpFuelCost overloads sum per-ship FTL fuel costs.
 */
using System.Reflection;
using Garvetix.Backgrounds;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// The root of the galaxy map scene.
	/// </summary>
	class MapRoot : SceneRoot, IBackgroundScene, IViewControllerScene, IGenericSerializable
	{
		[Editable]
		public MapRules Rules => GameApp.Rules.GalaxyMap;
		
		[Editable]
		public GameRoot Game { get; }

		public SceneViewport Viewport { get; }
		public BackgroundRenderer Background { get; }
		public SceneCamera Camera { get; }
		public ViewController ViewController { get; }

		public MapNodeManager Nodes { get; }

		/// <summary>
		/// Gets the mouse location in the world. Updated before input, and after input.
		/// </summary>
		public Vector2 WorldMouseLoc { get; private set; }

		/// <summary>
		/// Gets the rendered world view rect. In AABB form.
		/// </summary>
		public RotRect WorldViewRect { get; private set; }

		/// <summary>
		/// Gets the conversion factor between pixels on the screen, and world distance at the current camera position.
		/// </summary>
		public float PixelToWorldScale => Viewport.TransformScreenOffsetToWorld(new Vector2(1f, 0f)).Length;

		float IBackgroundScene.BackgroundDimOpacity => 0f;

		SceneNode IBackgroundScene.CameraNode => Camera.Node;
		
		float IBackgroundScene.MinCameraScale => Rules.Camera.MinScale;
		
		bool IBackgroundScene.IsRenderingMiniview => false;

		/// <summary>
		/// The zoom sound volume follows how far the map is displayed, from Game.MapDisplayFactor.
		/// </summary>
		float IViewControllerScene.ZoomSoundVolume => Game.MapDisplayFactor;

		public MapRoot(GameRoot game, ulong? bgSeed = null) : base("MapRoot")
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			Game = game;

			SceneNode nd = new SceneNode("Camera");
			nd.Parent = this;

			Camera = new SceneCamera();
			nd.Components.Add(Camera);
			nd.Components.Add(ViewController = new ViewController(this, Rules.Camera));
			
			Viewport = new SceneViewport(default, null);
			Viewport.ClearColor = null;
			Viewport.ClearDepth = null;
			Viewport.ClearStencil = null;
			Viewport.AspectMode = AspectMode.Stretch;
			Viewport.ForcePixelOrthographicLens = true;
			// The factor is divided by the UI scale, so rules 2 at UI scale 1.25 gives 1.6. Draw
			// recomputes it every frame so that UI scale changes take effect.
			Viewport.PixelOrthographicFactor = Rules.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale;
			Viewport.Camera = Camera;
			Viewport.AfterDraw += OnAfterDrawViewport;

			{
				MapRoot _this = this;
				var bgStyle = GameApp.Rules.Game.Backgrounds.GetStyleByID(Rules.BackgroundStyleID);
				// With no seed given, a random one is drawn. WriteTo saves it, so a reload
				// reproduces the same background.
				Background = new BackgroundRenderer(_this, bgStyle, bgSeed ?? App.Rand.UInt64(), -1070);
				Components.Add(Background);
				Nodes = new MapNodeManager(this);
				Components.Add(new FactionBordersRenderer(Nodes));
			}
		}

		/// <summary>
		/// The GameRoot must already be set as a custom object on the current serial operation. A
		/// missing BackgroundSeed reads as null, which gives a random background.
		/// </summary>
		[GenericConstructor]
		private MapRoot(GenericSerialReader reader)
			: this(
				SerialState.CurrentOperation.GetCustomObject<GameRoot>(),
				reader.ReadOptionalFromPath<ulong?>("BackgroundSeed"))
		{
			// The nested operation makes this MapRoot the custom object while the nodes are read.
			// Nodes already exists at this point because the chained constructor built it.
			using (var state = SerialState.BeginOperation())
			{
				state.SetCustomObject(this);
				Nodes.ReadFrom(reader.GetReaderAtPath("Nodes"));
			}
		}

		/// <summary>
		/// Only the nodes feed the integrity hash. Camera and background state do not.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			Nodes.GetIntegrityHash(iHash);
		}

		public void Input(bool allowWorldInput)
		{
			// The mouse location is computed before the viewport input so handlers see the current
			// point, then recomputed after because input may move the camera. World mouse input is
			// turned off for the call and restored afterwards.
			WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);
			if (!allowWorldInput)
				Inputs.WorldMouseInputEnabled = false;
			Viewport.Input();
			Game.Mode.InputMap();
			WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);
			WorldViewRect = Viewport.GetWorldViewRect();
			if (!allowWorldInput)
				Inputs.WorldMouseInputEnabled = true;

			// The focus key recenters on the current node unless a node jump is in progress.
			if (!Game.IsDoingNodeJump && Inputs.View.FocusSelected.WasPressed)
				ViewController.FocusOn(Game.CurrentMapNode);
		}

		public override void Update()
		{
			base.Update();
			WorldMouseLoc = Viewport.TransformScreenPointToWorld(App.Mouse.Location);
		}

		public void Draw(bool allowWorldInput, float zoomScale = 1)
		{
			if (!allowWorldInput)
				Inputs.WorldMouseInputEnabled = false;
			Viewport.PixelOrthographicFactor = Rules.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale;
			
			// The zoom is saved, scaled, drawn and restored, so zoomScale affects only this draw
			// and the zoom sound. For example, 2 × 0.5 draws at 1, then the zoom is set back to 2.
			float prevZoomVal = ViewController.FRZoomScale;
			ViewController.FRZoomScale *= zoomScale;
			Viewport.Draw();
			ViewController.UpdateZoomSound();
			ViewController.FRZoomScale = prevZoomVal;
			
			if (!allowWorldInput)
				Inputs.WorldMouseInputEnabled = true;
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			writer.WriteToPath("BackgroundSeed", Background.Key.Seed);
			Nodes.WriteTo(writer.GetWriterAtPath("Nodes"));
		}

		Vector2 IViewControllerScene.ClampWorldViewLoc(Vector2 worldLoc)
		{
			// This keeps the camera's view location inside the node bounds.
			return Nodes.Bounds.ClampPoint(ref worldLoc);
		}

		/// <summary>
		/// Gets the approximate total cost for the given ships to jump to the given destination node, optionally also getting the individual costs per ship.
		/// </summary>
		public int GetTotalFtlJumpFuelCost(IEnumerable<Ship> ships, MapNode destNode, out bool canAfford, out float totalDistance, Dictionary<Ship, int>? fuelCostPerShip = null)
		{
			if (ships == null)
				throw new ArgumentNullException(nameof(ships));
			if (destNode == null)
				throw new ArgumentNullException(nameof(destNode));

			// The pooled list is returned when the method exits. The distance sums consecutive
			// segments along the found path: segments of 3 and 4 give 7, and a path of one or zero
			// nodes gives 0.
			using var path = TempList<MapNode>.Alloc();
			Game.Map.Nodes.FindPathTo(destNode, path);
			
			totalDistance = 0;
			for (int i = 0; i < path.Count - 1; i++)
				totalDistance += path[i].Location.DistanceTo(path[i + 1].Location);

			int totalCost = 0;
			
			canAfford = true;
			foreach (Ship ship in ships)
			{
				// Ships without FTL drives add no cost and never affect canAfford.
				if (!ship.Ftl.HasFtlDrives)
					continue;

				int cost = ship.Ftl.GetTotalFtlMapJumpFuelCost(path);
				totalCost += cost;
				// Dictionary.Add throws if the same ship appears twice in ships.
				fuelCostPerShip?.Add(ship, cost);
				
				// Affordability is checked per ship against its own fuel, not pooled. Ship A
				// costing 10 with 20 fuel and ship B costing 5 with 3 fuel give false, even though
				// the total of 15 is below the 23 fuel combined.
				if (cost > ship.Ftl.GetTotalFuel())
					canAfford = false;
			}

			return totalCost;
		}

		/// <summary>
		/// Gets the approximate total cost for the given ships to jump the given map distance, optionally also getting the individual costs per ship.
		/// </summary>
		public int GetTotalFtlJumpFuelCost(IEnumerable<Ship> ships, float mapDistance, out bool canAfford, Dictionary<Ship, int>? fuelCostPerShip = null)
		{
			if (ships == null)
				throw new ArgumentNullException(nameof(ships));
			
			int totalCost = 0;
			
			canAfford = true;
			foreach (Ship ship in ships)
			{
				if (!ship.Ftl.HasFtlDrives)
					continue;

				// This overload charges each ship for a straight map distance instead of a node
				// path, and gives no totalDistance.
				int cost = ship.Ftl.GetFtlMapJumpFuelCost(mapDistance);
				totalCost += cost;
				fuelCostPerShip?.Add(ship, cost);
				
				if (cost > ship.Ftl.GetTotalFuel())
					canAfford = false;
			}

			return totalCost;
		}

		private void OnAfterDrawViewport(object? sender, DrawEventArgs e)
		{
			// After the viewport draws, the game mode draws its map layer on top.
			Game.Mode.DrawMap();
		}
	}
}
