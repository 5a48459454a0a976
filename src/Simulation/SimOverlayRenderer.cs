/*
 * Draws the simulation's selection, command, crew, part, blueprint and context cues around the
 * ship rendering on every frame. The constructor hooks a before-draw event, three render-stage
 * hooks and a CustomDrawProxy, so that OnBeforeDraw eases the background dim, OnDrawUnderlays and
 * OnDrawCrewUnderlays draw cues below the ships, OnDrawBlueprints draws the blueprint layers and
 * OnDrawOverlays draws the top layer. Each Show flag drives an opacity that MoveToward eases by
 * clock delta over a rules duration, so toggling a flag fades the layer instead of snapping it.
 * OnDrawUnderlays refills _shipsUnderCursor, and the crew and part-box code reads whatever that
 * refill left. Four counters are bumped at fixed points of the underlay and overlay passes so that
 * async callers can wait on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Async;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
	partial class SimOverlayRenderer : SimComponent
	{
		/// <summary>
		/// Read from Sim on every access rather than cached, so a change to Sim.Rules takes effect
		/// on the next draw.
		/// </summary>
		public SimGuiRules Rules
		{
			get
			{
				return Sim.Rules.SimGui;
			}
		}

		/// <summary>
		/// Raised by OnDrawOverlays outside miniview rendering, after the built-in overlays and
		/// before the ship mouseover overlays, so subscribers draw in the overlay layer.
		/// </summary>
		public event EventHandler<EventArgs> DrawingCustomOverlays;

		/// <summary>
		/// Each queue's Value goes up by one at its matching point in a draw pass. The Until*
		/// methods below pass their count to UntilDelta on these queues.
		/// </summary>
		private readonly UntilValueTaskQueue<int> _beforeDrawUnderlaysTasks = new UntilValueTaskQueue<int>();
		private readonly UntilValueTaskQueue<int> _afterDrawUnderlaysTasks = new UntilValueTaskQueue<int>();
		private readonly UntilValueTaskQueue<int> _beforeDrawOverlaysTasks = new UntilValueTaskQueue<int>();
		private readonly UntilValueTaskQueue<int> _afterDrawOverlaysTasks = new UntilValueTaskQueue<int>();
		/// <summary>
		/// Refilled by OnDrawUnderlays only when not rendering the miniview. Miniview passes leave
		/// the previous contents for the crew and part-box code to read.
		/// </summary>
		private readonly List<Ship> _shipsUnderCursor = new List<Ship>();

		/// <summary>
		/// In Delta mode, prohibited zones are drawn in the underlay pass and selected ships lose
		/// their darkening. In Normal mode, the zones are drawn in OnDrawBlueprints and the grid
		/// colour follows BlueprintOpacity.
		/// </summary>
		public BlueprintGraphicsMode BlueprintGraphicsMode { get; set; } = BlueprintGraphicsMode.Delta;
		public bool ShowProhibitedZones { get; set; }
		/// <summary>
		/// These opacities stay in the 0..1 range and are stepped by the draw handlers toward 1 or
		/// 0, depending on the matching Show flag.
		/// </summary>
		public float ProhibitedZoneOpacity { get; private set; }
		public bool ShowBlueprints { get; set; }
		public float BlueprintOpacity { get; private set; }
		public bool ShowRedprints { get; set; }
		public float RedprintOpacity { get; private set; }
		public bool ShowShipGrid { get; set; }
		public float ShipGridOpacity { get; private set; }
		public bool DimBackground { get; set; }
		/// <summary>
		/// Lerps from 0 to the rules' dim opacity. For example, with _backgroundDimT 0.5 and a
		/// rules value of 0.6, the result is 0.3.
		/// </summary>
		public float BackgroundDimOpacity => Mathx.Lerp(0, Rules.BackgroundDimOpacity, _backgroundDimT);
		/// <summary>
		/// Eased between 0 and 1 by OnBeforeDraw. GetShipColorFactor also uses it as a floor on the
		/// ship darkening.
		/// </summary>
		private float _backgroundDimT;

		/// <summary>
		/// Cleared at the start of every underlay pass that runs with the GUI active, so it only
		/// holds ships added during the current frame.
		/// </summary>
		public HashSet<Ship> FollowCirclesRendered { get; } = new HashSet<Ship>();

		public SimOverlayRenderer(SimRoot sim)
			: base(sim)
		{
			// Ship names use the label font size and colour from the widget rules, with
			// orthographic transforms and XML formatting enabled.
			_shipNameText = new TextRenderer("", IntRect.Zero, PerformanceMode.Dynamic) {
				Font = WidgetRules.Instance.ShadowFont,
				HAlignment = HAlignment.Center,
				VAlignment = VAlignment.Top,
				Clip = false,
				UseOrthographicTransforms = true,
				XmlFormatting = true,
				FontSize = WidgetRules.Instance.Label.TextRenderer.FontSize,
				Color = WidgetRules.Instance.Label.TextRenderer.Color
			};

			_partControlGroupsText = new TextRenderer("", IntRect.Zero, PerformanceMode.Dynamic) {
				HAlignment = HAlignment.Center,
				VAlignment = VAlignment.Bottom,
				Clip = false,
				UseOrthographicTransforms = false,
				BackgroundColor = new Color(0, 0, 0, 0.5f)
			};

			// These subscriptions and the two component registrations tie this object's drawing to
			// the sim's render stages for its whole lifetime.
			sim.BeforeDraw += OnBeforeDraw;
			sim.Rendering.UnderlayHook.AfterDraw += OnDrawUnderlays;
			sim.Rendering.ShipUpperStage.AfterDraw += OnDrawCrewUnderlays;
			sim.Rendering.OverlayHook.AfterDraw += OnDrawOverlays;

			sim.Components.Add(this);
			// Blueprint drawing goes through a CustomDrawProxy rather than a render hook, so it
			// draws at the position set by its first argument.
			sim.Components.Add(new CustomDrawProxy(3100, OnDrawBlueprints));
		}

		public void DrawO2BarFor(SpaceCrew sc)
		{
			if(sc == null)
			{
				throw new ArgumentNullException(nameof(sc));
			}
			// The fourth root softens zoom changes. At a world uniform scale of 16, the pan scale
			// is 1/16^0.25 = 0.5, so the bar is 16 by 3 px before the global UI scale is applied.
			float o2BarPanScale = Mathx.Pow(1 / Sim.Camera.WorldUniformScale, 0.25f);
			float o2BarWidth = 32 * o2BarPanScale * GuiRoot.GlobalUIScale;
			float o2BarHeight = 6 * o2BarPanScale * GuiRoot.GlobalUIScale;
			float o2BarFrameInflate = 1;
			Circle crewScreenCircle = Sim.Viewport.TransformScreenShapeFromWorld(sc.WorldCircle);
			// Placed centred above the crew's screen circle, with a 4 px gap between the bar's
			// bottom and the circle's top.
			Rect o2BarRect = new Rect(
				x: crewScreenCircle.Center.X - o2BarWidth / 2,
				y: crewScreenCircle.Center.Y - crewScreenCircle.Radius - o2BarHeight - 4,
				width: o2BarWidth,
				height: o2BarHeight);

			// An orthographic projection at scale 1 makes the rect coordinates screen pixels.
			using(App.Graphics.PushTransform(Matrix.ProjectionOrthographic(App.Graphics, uniformScale: 1)))
			{
				App.Graphics.SetToMaterial((IMaterial)null);
				App.Graphics.Draw(new Quad(o2BarRect, Color.Gray));
				// The frame is inset by 1 px on each side and the fill width is multiplied by
				// Oxygen. A 16 px bar gives a 14 px inner rect, which Oxygen 0.5 turns into a 7 px
				// cyan fill.
				var o2BarInnerRect = o2BarRect.Inflate(-o2BarFrameInflate, -o2BarFrameInflate);
				o2BarInnerRect.Width *= sc.Oxygen;
				App.Graphics.Draw(new Quad(o2BarInnerRect, Color.Cyan));
			}
		}

		public Color GetShipColorFactor(Ship ship)
		{
			// An entry in ForceShowRoofs overrides selection: roofs shown means overlays are not
			// hidden. Without an entry, a selected ship hides overlays.
			bool hideOverlays = Sim.Rendering.ForceShowRoofs.TryGetValue(ship, out var roofsAreShown) ? !roofsAreShown : ship.IsSelected;
			var opacity = BlueprintOpacity;

			if(!hideOverlays)
			{
				// When overlays are visible, the dim progress acts as a floor. With
				// BlueprintOpacity 0.2 and _backgroundDimT 0.7, the ship is lerped 70% toward
				// ShipDarkenColor.
				opacity = Mathx.Max(opacity, _backgroundDimT);
			}
			else if(BlueprintGraphicsMode == BlueprintGraphicsMode.Delta)
			{
				// In Delta mode, a ship with hidden overlays keeps plain white, meaning no
				// darkening.
				opacity = 0;
			}

			return Color.Lerp(Color.White, Rules.ShipDarkenColor, opacity);
		}

		/// <summary>
		/// All four methods return tasks from UntilDelta on their queue. Those queues only advance
		/// when the matching pass runs with an active GUI.
		/// </summary>
		public Task UntilBeforeDrawUnderlays(int count = 1)
		{
			return _beforeDrawUnderlaysTasks.UntilDelta(count);
		}
		public Task UntilAfterDrawUnderlays(int count = 1)
		{
			return _afterDrawUnderlaysTasks.UntilDelta(count);
		}
		public Task UntilBeforeDrawOverlays(int count = 1)
		{
			return _beforeDrawOverlaysTasks.UntilDelta(count);
		}
		public Task UntilAfterDrawOverlays(int count = 1)
		{
			return _afterDrawOverlaysTasks.UntilDelta(count);
		}

		public void DrawWeaponTargetContextOverlay(Part targetPart, bool setCursor = true, bool showStatusBars = true, bool showTooltip = true)
		{
			if(targetPart == null)
			{
				throw new ArgumentNullException(nameof(targetPart));
			}
			// With weapons selected, at least one must belong to a ship, accept an explicit
			// target, and be one the target ship defaults to attack from. Otherwise, a selected
			// ship qualifies if it has ship-wide targetable weapons and either defaults to
			// attacking the target or is displaying an attack command on that ship.
			if(Sim.PlayerInput.HasSelectedWeapons() ?
				Sim.PlayerInput.HasSelectedWeapons(w => w.Ship != null && w.Rules.CanBeGivenExplicitTarget && targetPart.Ship.DefaultToAttackFrom(w.Ship)) :
				Sim.PlayerInput.SelectedShips.Any(s =>
					s.Weapons.GetShipWideTargetableWeapons(false).Any() &&
					(targetPart.Ship.DefaultToAttackFrom(s) || s.Commands.CurDisplayedCommand is AttackCommand ac && ac.Target == targetPart.Ship)))
			{
				var targetRect = Rect.CenteredOn(targetPart.WorldCenter, targetPart.WorldSize);
				// The nine-slice takes the ship's rotation so the box lines up with the rotated
				// part, and it is tinted in the current enemy colour.
				GameApp.Rules.Commands.WeaponTarget.TentativeTargetNineSlice.Draw(targetRect, targetPart.Ship.Rotation, Settings.GetCurrentEnemyColor());
				
				if(setCursor)
				{
					Game.Cursor = Game.Gui.Rules.TargetCursor;
				}

				if(showStatusBars)
				{
					DrawStatusBarsFor(targetPart);
				}

				if(showTooltip && Settings.PartToolTips)
				{
					Game.Gui.SetGameObjectForToolTip(targetPart);
				}
			}
		}

		public void DrawSalvageContextOverlay(Part salvagePart, bool setCursor = true, bool showStatusBars = true, bool showTooltip = true)
		{
			if(salvagePart == null)
			{
				throw new ArgumentNullException(nameof(salvagePart));
			}
			// Nothing is drawn, and the cursor is not touched, for ships the local player cannot
			// attack.
			if(!salvagePart.Ship.CanBeAttackedByLocalPlayer)
			{
				return;
			}

			// The part itself must be salvageable by the local player, with the own-ship allowance
			// taken from the current input. Beyond that, either the part's rules allow crew
			// salvage or a selected crew-commandable ship has operational salvage weapons.
			var canSalvage = salvagePart.CanBeSalvagedByLocalPlayer((bool)Inputs.Game.AllowSalvageOwnShip) && ((salvagePart.Rules.IsCrewSalvageable) || Sim.PlayerInput.SelectedCrewCommandableShips.Any(s => s.Weapons.HasOperationalSalvageWeapons));
			if(canSalvage)
			{
				var salvageRect = Rect.CenteredOn(salvagePart.WorldCenter, salvagePart.WorldSize);
				Rules.TentativeSalvageNineSlice.Draw(salvageRect, salvagePart.Ship.Rotation, Color.White);
			}

			if(setCursor)
			{
				// Unlike the weapon-target overlay, this sets the invalid cursor when salvage is
				// not possible, so the player sees why a click would fail.
				Game.Cursor = canSalvage ? Rules.SalvageCursor : WidgetRules.Instance.InvalidCursor;
			}

			if(showStatusBars)
			{
				DrawStatusBarsFor(salvagePart);
			}

			if(showTooltip && Settings.PartToolTips)
			{
				Game.Gui.SetGameObjectForToolTip(salvagePart);
			}
		}

		public void DrawCancelSalvageContextOverlay(Part salvagePart, bool setCursor = true, bool showStatusBars = true, bool showTooltip = true)
		{
			if(salvagePart == null)
			{
				throw new ArgumentNullException(nameof(salvagePart));
			}
			// Drawn only if a selected crew-commandable ship is salvaging this part according to
			// its displayed multiplayer value.
			if(!Sim.PlayerInput.SelectedCrewCommandableShips.Any(s => s.Resources.IsSalvaging(salvagePart, MPValueType.Displayed)))
			{
				return;
			}

			var salvageRect = Rect.CenteredOn(salvagePart.WorldCenter, salvagePart.WorldSize);
			Rules.CancelSalvageNineSlice.Draw(salvageRect, salvagePart.Ship.Rotation, Color.White);
			if(setCursor)
			{
				Game.Cursor = Rules.CancelSalvageCollectCursor;
			}

			if(showStatusBars)
			{
				DrawStatusBarsFor(salvagePart);
			}

			if(showTooltip && Settings.PartToolTips)
			{
				Game.Gui.SetGameObjectForToolTip(salvagePart);
			}
		}

		void OnBeforeDraw(object sender, DrawEventArgs e)
		{
			if(DimBackground)
			{
				// The step per frame is delta over the transition duration. With a duration of
				// 0.25 s at 60 fps, each step is about 0.067, so a full fade takes about 15
				// frames.
				_backgroundDimT = Mathx.MoveToward(_backgroundDimT, 1, App.Clock.DeltaTime / Rules.BackgroundTransitionDuration);
			}
			else
			{
				_backgroundDimT = Mathx.MoveToward(_backgroundDimT, 0, App.Clock.DeltaTime / Rules.BackgroundTransitionDuration);
			}
		}

		void OnDrawUnderlays(object sender, DrawEventArgs e)
		{
			// An early return here also skips the counter increments, so tasks from
			// UntilBeforeDrawUnderlays and UntilAfterDrawUnderlays do not advance while the GUI is
			// inactive.
			if(Game == null || !Game.Gui.RootWidget.SelfActive)
			{
				return;
			}
			FollowCirclesRendered.Clear();

			if(ShowShipGrid)
			{
				ShipGridOpacity = Mathx.MoveToward(ShipGridOpacity, 1, App.Clock.DeltaTime / Rules.GridTransitionDuration);
			}
			else
			{
				ShipGridOpacity = Mathx.MoveToward(ShipGridOpacity, 0, App.Clock.DeltaTime / Rules.GridTransitionDuration);
			}
			if(ShipGridOpacity > 0)
			{
				// Drawn first in the pass, so the grid sits under every later underlay.
				DrawSelectedShipGrid();
			}

			// Bumped after the grid and before any selection or command underlays.
			_beforeDrawUnderlaysTasks.Value++;

			// Miniview rendering skips all interactive cues and the _shipsUnderCursor refill.
			if(!Sim.Rendering.IsRenderingMiniview)
			{
				// UI state indications
				var selState = Game.Gui.GetSelectionState(false);
				if(selState != null)
				{
					selState.DrawUnderlay();
				}

				Sim.PlayerInput.GetPlayerInputState(out var currentSelection, out var appendMode, out var widgetMode, out var focusMode, out var partsMode);
				// Cleared before refilling so ships from the previous frame never linger. Outside
				// focus mode only selectable ships count, the player's own first; focus mode
				// prefers significant ships over junk.
				_shipsUnderCursor.Clear();
				Sim.PlayerInput.GetShipsInSelectionRect(_shipsUnderCursor, onlySelectable: !focusMode, preferLocalPlayerShips: !focusMode, preferSignificantShips: focusMode);
				// Control indications
				if(Sim.PlayerInput.IsPlayerControlEnabled || Settings.ShowAllCommands && !Game.Gui.ShipGui.HasOpenToolbox)
				{
					// Reached when player control is enabled, or when ShowAllCommands is set and
					// no toolbox is open, because && binds before ||.
					DrawCommandUnderlays(currentSelection, appendMode, widgetMode, focusMode);
				}
				if(selState == null || !selState.DisableSelectionOverlays)
				{
					DrawShipSelectionUnderlays(currentSelection, focusMode, partsMode);
				}
				if(Sim.PlayerInput.IsPlayerControlEnabled)
				{
					DrawPartComponentUnderlays(e.Camera.Node.WorldUniformScale);
				}
				if(!focusMode && !Game.Gui.Reacted && Sim.PlayerInput.IsPlayerControlEnabled)
				{
					DrawContextUnderlays(partsMode);
				}
			}

			// Prohibited zones are handled here only in Delta mode. OnDrawBlueprints handles
			// Normal mode, so ProhibitedZoneOpacity is stepped once per frame in either mode.
			if(BlueprintGraphicsMode == BlueprintGraphicsMode.Delta)
			{
				if(ShowProhibitedZones)
				{
					ProhibitedZoneOpacity = Mathx.MoveToward(ProhibitedZoneOpacity, 1, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
				}
				else
				{
					ProhibitedZoneOpacity = Mathx.MoveToward(ProhibitedZoneOpacity, 0, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
				}
				if(ProhibitedZoneOpacity > 0)
				{
					var selectedShip = Sim.PlayerInput.GetSingleSelectedShip(allowSelectedParts: true);
					selectedShip?.BlueprintRenderer.DrawProhibitedZones(ProhibitedZoneOpacity);
				}
			}

			// Bumped even on miniview passes, since only the missing GUI returns early.
			_afterDrawUnderlaysTasks.Value++;
		}

		private void OnDrawCrewUnderlays(object sender, DrawEventArgs e)
		{
			if(Game == null || !Game.Gui.RootWidget.SelfActive)
			{
				return;
			}
			// Crew cues are interactive, so miniview rendering draws none of them.
			if(Sim.Rendering.IsRenderingMiniview)
			{
				return;
			}
			
			// UI state indications
			Sim.PlayerInput.GetPlayerInputState(out var currentSelection, out var appendMode, out var widgetMode, out var focusMode, out var partsMode);

			if(currentSelection)
			{
				// These cues fade out as the ship grid fades in. With ShipGridOpacity 0.25, they
				// draw at alpha 0.75. They are hidden entirely while parts are selected.
				if(ShipGridOpacity < 1 && Sim.PlayerInput.SelectedParts.Count == 0)
				{
					var scheduledColor = new Color(1, 1, 1, 1 - ShipGridOpacity);
					DrawScheduledSalvageCircles(Sim.PlayerInput.SelectedCrewCommandableShips, Rules.ScheduledSalvageNineSlice, Rules.ScheduledSalvageReticleSprite, scheduledColor);
					DrawScheduledMicroNuggetCollectCircles(Sim.PlayerInput.SelectedCrewCommandableShips, Rules.SelectedScheduledNuggetCollectSprite, scheduledColor);
				}
			}

			if(!focusMode && partsMode != PartInputMode.On)
			{
				// Hover cues are skipped in focus mode and when the parts mode is On. In the
				// remaining parts mode they are also skipped when the single hovered ship is the
				// single selected ship, because its selection cues already cover it.
				if(partsMode == PartInputMode.Off || _shipsUnderCursor.Count != 1 || _shipsUnderCursor[0] != Sim.PlayerInput.GetSingleSelectedShip(true))
				{
					DrawScheduledSalvageCircles(_shipsUnderCursor.Where(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer), Rules.TentativeScheduledSalvageNineSlice, Rules.TentativeScheduledSalvageReticleSprite, Color.White);
					DrawScheduledMicroNuggetCollectCircles(_shipsUnderCursor.Where(s => s.Commands.CanExecuteCrewCommandsFromLocalPlayer), Rules.TentativeScheduledNuggetCollectSprite, Color.White);
				}
			}

			if(currentSelection)
			{
				if(ShipGridOpacity < 1 && Sim.PlayerInput.SelectedParts.Count == 0)
				{
					var linkColor = new Color(1, 1, 1, 1 - ShipGridOpacity);
					// All lines are drawn before any circles so that every crew circle lies above
					// every connection line.
					foreach(var s in Sim.PlayerInput.SelectedShips)
					{
						if(s.IsLocalPlayerShip)
						{
							DrawFreeCrewConnectionLines(s, Rules.SelectedShipCrewLine, linkColor);
						}
					}
					foreach(var s in Sim.PlayerInput.SelectedShips)
					{
						if(s.IsLocalPlayerShip)
						{
							DrawFreeCrewConnectionCircles(s, Rules.SelectedShipCrewCircle, Rules.ShipCrewWarningCircle, linkColor);
						}
					}
				}
			}

			if(!focusMode && partsMode != PartInputMode.On)
			{
				if(partsMode == PartInputMode.Off || _shipsUnderCursor.Count != 1 || _shipsUnderCursor[0] != Sim.PlayerInput.GetSingleSelectedShip(true))
				{
					foreach(var s in _shipsUnderCursor)
					{
						if(s.IsLocalPlayerShip)
						{
							DrawFreeCrewConnectionLines(s, Rules.TentativeShipCrewLine, Color.White);
						}
					}
					foreach(var s in _shipsUnderCursor)
					{
						if(s.IsLocalPlayerShip)
						{
							DrawFreeCrewConnectionCircles(s, Rules.TentativeShipCrewCircle, Rules.ShipCrewWarningCircle, Color.White);
						}
					}
				}
			}
		}

		/// <summary>
		/// Draws one line per integer coordinate from Left to Right and from Top to Bottom
		/// inclusive, in ship space via the pushed world transform. Borders of -2 to 2 give 5
		/// vertical lines.
		/// </summary>
		void DrawSelectedShipGrid()
		{
			var selectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
			if(selectedShip == null)
			{
				return;
			}
			var borders = selectedShip.Rules.MaxBorders;
			// Only Normal mode shifts the colour toward the blueprint grid colour by
			// BlueprintOpacity, and alpha is then scaled by the fading ShipGridOpacity.
			var gridColor = Color.Lerp(Rules.ShipGridLiveModeColor, Rules.ShipGridBlueprintModeColor, BlueprintGraphicsMode == BlueprintGraphicsMode.Normal ? BlueprintOpacity : 0);
			gridColor.A *= ShipGridOpacity;
			using(App.Graphics.PushTransformMultiply(selectedShip.WorldTransform))
			{
				App.Graphics.SetToMaterial((IMaterial)null);
				for(int x = borders.Left; x <= borders.Right; ++x)
				{
					Vector2 p1 = new Vector2(x, borders.Top);
					Vector2 p2 = new Vector2(x, borders.Bottom);
					App.Graphics.Draw(new Seg(new Segment(ref p1, ref p2), gridColor));
				}
				for(int y = borders.Top; y <= borders.Bottom; ++y)
				{
					Vector2 p1 = new Vector2(borders.Left, y);
					Vector2 p2 = new Vector2(borders.Right, y);
					App.Graphics.Draw(new Seg(new Segment(ref p1, ref p2), gridColor));
				}
			}
		}

		/// <summary>
		/// Runs two phases. Hovered commandable ships come first, skipped in focus or show-all mode
		/// and when a single selected ship has parts in the rect. Selected, or all
		/// local-player-commandable, ships come second.
		/// </summary>
		void DrawCommandUnderlays(bool showSelected, bool appendMode, bool widgetMode, bool focusMode)
		{
			float uniformScale = Sim.Camera.UniformScale;
			float pixelScale = Sim.PixelToWorldScale;

			if(!focusMode && !Settings.ShowAllCommands)
			{
				if(Sim.PlayerInput.SelectedShips.Count != 1 ||
					!Sim.PlayerInput.HasPartsInSelectionRect(Sim.PlayerInput.SelectedShips.GetAnyItem()))
				{
					using(var ships = TempList<Ship>.Alloc())
					{
						Sim.PlayerInput.GetCommandableShipsInSelectionRect(ships);
						foreach(Ship ship in ships)
						{
							// Selected ships are left out of the hover phase when showSelected is
							// set, because the second phase draws them.
							if(!showSelected || !Sim.PlayerInput.IsShipSelected(ship))
							{
								ship.Commands.DrawCommandUnderlays(Sim.WorldMouseLoc, uniformScale, pixelScale, false);
							}
						}
					}
				}
			}

			if(Settings.ShowAllCommands || showSelected && Sim.PlayerInput.SelectedShips.Count > 0 && Sim.PlayerInput.SelectedParts.Count == 0)
			{
				var ships = Settings.ShowAllCommands ?
					Sim.Ships.Where(s => s.Commands.CanExecuteCommandsFromLocalPlayer) :
					Sim.PlayerInput.SelectedCommandExecutableShips;
				foreach(Ship s in ships)
				{
					Command pending;
					if(Sim.PlayerInput.PendingCommands.TryGetValue(s, out pending) && pending.IsValid())
					{
						// In append mode the existing command queue is drawn and the pending
						// command starts from the queue's next origin. Otherwise the pending
						// command replaces the queue and is drawn from the ship centre.
						if(appendMode)
						{
							s.Commands.DrawCommandUnderlays(Sim.WorldMouseLoc, uniformScale, pixelScale, widgetMode && s.IsSelected);
							pending.DrawUnderlay(s.Commands.NextDisplayedCommandOrigin, Sim.WorldMouseLoc, uniformScale, pixelScale, false, true);
						}
						else
						{
							pending.DrawUnderlay(s.WorldCenter, Sim.WorldMouseLoc, uniformScale, pixelScale, widgetMode, true);
						}
					}
					else
					{
						s.Commands.DrawCommandUnderlays(Sim.WorldMouseLoc, uniformScale, pixelScale, widgetMode && s.IsSelected);
					}
				}
			}
		}
		void DrawPartSelectionBoxes(bool showSelected, bool appendMode, bool focusMode, PartInputMode partsMode)
		{
			// Selected boxes are hidden while the selection button is held, unless appending, and
			// they vanish once the ship grid is fully shown.
			if(showSelected && ShipGridOpacity < 1 && (!Inputs.Game.Selection.IsDown || appendMode))
			{
				DrawSelectedPartBoxes();
				DrawSelectedPartStatusBars();
			}

			if(focusMode)
			{
				if(_shipsUnderCursor.Count == 1)
				{
					// Focus mode boxes parts only when the camera follows the hovered ship or sits
					// inside its bounding circle. Otherwise it falls back to a tooltip for the
					// part under the cursor on a selected ship.
					if(Sim.Camera.ViewController.FrameOfReference == _shipsUnderCursor[0] || _shipsUnderCursor[0].WorldBoundingCircle.Contains(Sim.Camera.WorldLocation))
					{
						using(var parts = TempList<Part>.Alloc())
						{
							Sim.PlayerInput.GetPartsInSelectionRect(_shipsUnderCursor[0], parts);
							foreach(var p in parts)
							{
								Rect rangeRect = Rect.CenteredOn(p.WorldCenter, p.WorldSize);
								Rules.FocusPartNineSlice.Draw(rangeRect, p.Ship.Rotation, Color.White);
							}

							if(!Inputs.Game.Selection.IsDown && parts.Count == 1)
							{
								DrawStatusBarsFor(parts[0]);
								if(Settings.PartToolTips && Game != null)
								{
									Game.Gui.SetGameObjectForToolTip(parts[0]);
								}
							}
						}
					}
					else if(!Inputs.Game.Selection.IsDown && _shipsUnderCursor[0].IsSelected)
					{
						var part = Sim.PlayerInput.GetPartUnderCursor(_shipsUnderCursor[0]);
						if(part != null && Settings.PartToolTips && Game != null)
						{
							Game.Gui.SetGameObjectForToolTip(part);
							return;
						}
					}
				}
			}
			else
			{
				using(var parts = TempList<Part>.Alloc())
				{
					// With parts mode On, parts come from every hovered ship. Otherwise they come
					// only when the single hovered ship is also the single selected ship.
					if(partsMode == PartInputMode.On)
					{
						foreach(var ship in _shipsUnderCursor)
						{
							Sim.PlayerInput.GetPartsInSelectionRect(ship, parts);
						}
					}
					else if(_shipsUnderCursor.Count == 1)
					{
						var selectedShip = Sim.PlayerInput.GetSingleSelectedShip(true);
						if(selectedShip == _shipsUnderCursor[0])
						{
							Sim.PlayerInput.GetPartsInSelectionRect(selectedShip, parts);
						}
					}

					if(partsMode != PartInputMode.Off)
					{
						foreach(var p in parts)
						{
							if(!showSelected || !Sim.PlayerInput.IsPartSelected(p))
							{
								var inputColor = p.Ship.Commands.CanExecuteCommandsFromLocalPlayer ? Settings.GetCurrentPlayerColor() : Settings.GetCurrentNeutralColor();
								Rect rangeRect = Rect.CenteredOn(p.WorldCenter, p.WorldSize);
								Rules.TentativePartNineSlice.Draw(rangeRect, p.Ship.Rotation, inputColor);
							}
						}
					}

					// When nothing was collected and parts mode is not On, the selected ships'
					// parts in the rect are gathered. This runs after the box loop, so they only
					// feed the single-part status bars and tooltip below.
					if(partsMode != PartInputMode.On && parts.Count == 0)
					{
						foreach(var ship in Sim.PlayerInput.SelectedShips)
						{
							Sim.PlayerInput.GetPartsInSelectionRect(ship, parts);
						}
					}

					// Single tooltip when hovering
					if(!Inputs.Game.Selection.IsDown && parts.Count == 1)
					{
						DrawStatusBarsFor(parts[0], showNuggetCounts: true);
						
						if(Settings.PartToolTips && Game != null)
						{
							Game.Gui.SetGameObjectForToolTip(parts[0]);
						}
					}
				}
			}
		}

		void DrawSelectedPartBoxes()
		{
			foreach(var p in Sim.PlayerInput.SelectedParts)
			{
				// Parts whose ship is null or no longer in this sim are skipped. That covers
				// selections that outlived their ship.
				if(p.Ship?.ExistsInSim(Sim) == true)
				{
					var inputColor = p.Ship.Commands.CanExecuteCommandsFromLocalPlayer ? Settings.GetCurrentPlayerColor() : Settings.GetCurrentNeutralColor();
					// Alpha fades against the grid, the same way as the crew cues.
					inputColor.A *= 1 - ShipGridOpacity;
					var rangeRect = Rect.CenteredOn(p.WorldCenter, p.WorldSize);
					Rules.SelectedPartNineSlice.Draw(rangeRect, p.Ship.Rotation, inputColor);
				}
			}
		}

		void DrawSelectedPartStatusBars()
		{
			if(!Settings.ShowSelectedPartStatusBars)
			{
				return;
			}

			foreach(var p in Sim.PlayerInput.SelectedParts)
			{
				if(p.Ship?.ExistsInSim(Sim) == true)
				{
					DrawStatusBarsFor(p, showNuggetCounts: true);
				}
			}
		}

		void DrawCrewO2Bars()
		{
			using(var crew = TempList<Crew.SpaceCrew>.Alloc())
			{
				// Only local-player crew intersecting the mouse position get an oxygen bar.
				Sim.Crew.FindSpaceCrewIntersectingWith(Sim.WorldMouseLoc, crew, c => c.Soul.IsLocalPlayerCrew);
				foreach(var c in crew)
				{
					DrawO2BarFor(c);
				}
			}
		}

		void DrawContextUnderlays(PartInputMode partMode)
		{
			bool currentSelection = Sim.PlayerInput.SelectedParts.Count > 0;
			// The first argument is true only with no parts selected and parts mode not On. The
			// third is true only with no parts selected.
			var context = Sim.PlayerInput.GetCommandContext(!currentSelection && partMode != PartInputMode.On, true, !currentSelection, false);
			if(context is CommandContext.ShipContext sc)
			{
				Ship ship = sc.Ship;
				if(!ship.IsWithinSightOfLocalPlayer)
				{
					return;
				}
				// Context may manage their own circles
				if(ship.SpecialCommandContext?.DrawContextCircle(ship) ?? false)
				{
					return;
				}
				if(ship.DefaultToAttack)
				{
					// Both circles use the bounding radius inflated by SELECTION_CIRCLE_INFLATE,
					// differing only in renderer and colour.
					float r = ship.GetWorldBoundingRadius(SELECTION_CIRCLE_INFLATE);
					CircleRendererCache.Draw(
						Rules.TentativeAttackCommandCircle, ship.WorldCenter, r, Sim.Camera.UniformScale, Settings.GetCurrentEnemyColor());
				}
				else
				{
					float r = ship.GetWorldBoundingRadius(SELECTION_CIRCLE_INFLATE);
					CircleRendererCache.Draw(
						Sim.Rules.SimGui.TentativeFollowCommandCircle, ship.WorldCenter, r, Sim.Camera.UniformScale, Settings.GetCurrentPlayerColor());
				}
			}
		}

		void DrawContextOverlays(PartInputMode partMode)
		{
			bool currentSelection = Sim.PlayerInput.SelectedParts.Count > 0;
			var context = Sim.PlayerInput.GetCommandContext(!currentSelection && partMode != PartInputMode.On, true, !currentSelection, false);
			if(context is CommandContext.PartContext pc)
			{
				// Checked in order: an attack default or a selected ship already attacking the
				// part's ship gives a target overlay. Junk with no parts selected gives salvage.
				// Parts mode On falls back to targeting.
				if(pc.Part.Ship.DefaultToAttack || Sim.PlayerInput.SelectedShips.Any(
					s => s.Commands.CurDisplayedCommand is AttackCommand ac && ac.Target == pc.Part.Ship))
				{
					DrawWeaponTargetContextOverlay(pc.Part);
				}
				else if(!currentSelection && pc.Part.Ship.IsJunk)
				{
					DrawSalvageContextOverlay(pc.Part);
				}
				else if(partMode == PartInputMode.On)
				{
					DrawWeaponTargetContextOverlay(pc.Part);
				}
			}
			else if(context is CommandContext.NuggetContext nc)
			{
				var nugget = nc.Nugget;
				DrawNuggetContextOverlay(nugget);
			}
		}

		void DrawPartComponentUnderlays(float camScale)
		{
			// One pooled list serves every part or ship. It is cleared after each so that overlays
			// already drawn are not drawn again.
			using(var overlays = TempList<PartOverlay>.Alloc())
			{
				if(Sim.PlayerInput.SelectedParts.Count > 0)
				{
					foreach(var p in Sim.PlayerInput.SelectedParts)
					{
						PartOverlay.GetAllOnPart(p, overlays);
						for(int i = 0; i < overlays.Count; ++i)
						{
							overlays[i].DrawUnderlay(camScale);
						}
						overlays.Clear();
					}
				}
				else
				{
					foreach(var s in Sim.PlayerInput.SelectedShips)
					{
						PartOverlay.GetAllOnShip(s, overlays);
						for(int i = 0; i < overlays.Count; ++i)
						{
							overlays[i].DrawUnderlay(camScale);
						}
						overlays.Clear();
					}
				}
			}
		}

		/// <summary>
		/// The blueprint opacity stepped here also feeds GetShipColorFactor and the grid colour.
		/// Blueprints are drawn only for a single selected ship, while redprints are drawn for
		/// every selected commandable ship.
		/// </summary>
		void OnDrawBlueprints(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			if(BlueprintGraphicsMode == BlueprintGraphicsMode.Normal)
			{
				if(ShowProhibitedZones)
				{
					ProhibitedZoneOpacity = Mathx.MoveToward(ProhibitedZoneOpacity, 1, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
				}
				else
				{
					ProhibitedZoneOpacity = Mathx.MoveToward(ProhibitedZoneOpacity, 0, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
				}
				if(ProhibitedZoneOpacity > 0)
				{
					var selectedShip = Sim.PlayerInput.GetSingleSelectedShip(allowSelectedParts: true);
					selectedShip?.BlueprintRenderer.DrawProhibitedZones(ProhibitedZoneOpacity);
				}
			}

			if(ShowBlueprints)
			{
				BlueprintOpacity = Mathx.MoveToward(BlueprintOpacity, 1, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
			}
			else
			{
				BlueprintOpacity = Mathx.MoveToward(BlueprintOpacity, 0, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
			}
			if(BlueprintOpacity > 0)
			{
				var selectedShip = Sim.PlayerInput.GetSingleSelectedShip(allowSelectedParts: true);
				selectedShip?.BlueprintRenderer.DrawBlueprints(BlueprintGraphicsMode, BlueprintOpacity);
			}

			if(ShowRedprints)
			{
				RedprintOpacity = Mathx.MoveToward(RedprintOpacity, 1, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
			}
			else
			{
				RedprintOpacity = Mathx.MoveToward(RedprintOpacity, 0, App.Clock.DeltaTime / Rules.BlueprintTransitionDuration);
			}
			if(RedprintOpacity > 0)
			{
				foreach(var ship in Sim.PlayerInput.SelectedCommandableShips)
				{
					ship.RedprintRenderer.DrawRedprints(RedprintOpacity);
				}
			}
		}

		void OnDrawOverlays(object sender, DrawEventArgs e)
		{
			if(Game == null || !Game.Gui.RootWidget.SelfActive)
			{
				return;
			}

			// Bumped before any overlay drawing, and after the same GUI check that gates the
			// underlay counters.
			_beforeDrawOverlaysTasks.Value++;
			var selState = Game.Gui.GetSelectionState(false);
			
			Sim.PlayerInput.GetPlayerInputState(out var currentSelection, out var appendMode, out var widgetMode, out var focusMode, out var partsMode);

			// Miniview passes still draw part-component and weapon-target overlays. With control
			// disabled and no miniview, only the selected part boxes and status bars are drawn.
			if(Sim.PlayerInput.IsPlayerControlEnabled || Sim.Rendering.IsRenderingMiniview)
			{
				float selectedScale = e.Camera.Node.WorldUniformScale;
				DrawPartComponentOverlays(selectedScale);

				if(currentSelection || appendMode)
				{
					DrawWeaponTargetOverlays(selectedScale);
				}

				if(!Sim.Rendering.IsRenderingMiniview)
				{
					DrawCrewO2Bars();

					DrawCommandOverlays(currentSelection, appendMode, widgetMode, focusMode);

					if(selState == null || !selState.DisableSelectionOverlays)
					{
						DrawPartSelectionBoxes(currentSelection, appendMode, focusMode, partsMode);
					}

					if(!focusMode && !Game.Gui.Reacted && Sim.PlayerInput.IsPlayerControlEnabled)
					{
						DrawContextOverlays(partsMode);
					}
					
					DrawSelectionRect(focusMode);
				}
			}
			else
			{
				DrawSelectedPartBoxes();
				DrawSelectedPartStatusBars();
			}

			if(!Sim.Rendering.IsRenderingMiniview)
			{
				DrawingCustomOverlays?.Invoke(this, EventArgs.Empty);
				
				if(!Game.Gui.Reacted)
				{
					DrawShipMouseoverOverlays();
				}
			}

			// Bumped before the selection state's overlay, so awaiting code resumes relative to a
			// point that excludes it.
			_afterDrawOverlaysTasks.Value++;

			if(!Sim.Rendering.IsRenderingMiniview)
			{
				selState?.DrawOverlay();
			}
		}

		void DrawPartComponentOverlays(float camScale)
		{
			using(var overlays = TempList<PartOverlay>.Alloc())
			{
				if(Sim.PlayerInput.SelectedParts.Count > 0)
				{
					foreach(var p in Sim.PlayerInput.SelectedParts)
					{
						PartOverlay.GetAllOnPart(p, overlays);
						for(int i = 0; i < overlays.Count; ++i)
						{
							overlays[i].DrawOverlay(camScale);
						}
						overlays.Clear();
					}
				}
				else
				{
					foreach(var s in Sim.PlayerInput.SelectedShips)
					{
						PartOverlay.GetAllOnShip(s, overlays);
						for(int i = 0; i < overlays.Count; ++i)
						{
							overlays[i].DrawOverlay(camScale);
						}
						overlays.Clear();
					}
				}
			}
		}

		void DrawCommandOverlays(bool showSelected, bool appendMode, bool widgetMode, bool focusMode)
		{
			float uniformScale = Sim.Camera.UniformScale;
			float pixelScale = Sim.PixelToWorldScale;

			// The set is pushed onto DataStack for the whole block, so command overlay code called
			// inside can share it. The pooled set is released when the block ends.
			using(var drawnParts = TempHashSet<Part>.Alloc())
			using(DataStack.PushStackFrame(drawnParts))
			{
				if(!focusMode && !Settings.ShowAllCommands)
				{
					if(Sim.PlayerInput.SelectedShips.Count != 1 ||
						!Sim.PlayerInput.HasPartsInSelectionRect(Sim.PlayerInput.SelectedShips.GetAnyItem()))
					{
						using(var ships = TempList<Ship>.Alloc())
						{
							Sim.PlayerInput.GetCommandableShipsInSelectionRect(ships);
							foreach(Ship ship in ships)
							{
								if(!showSelected || !Sim.PlayerInput.IsShipSelected(ship))
								{
									ship.Commands.DrawCommandOverlays(Sim.WorldMouseLoc, uniformScale, pixelScale, false);
								}
							}
						}
					}
				}

				if(Settings.ShowAllCommands || showSelected && Sim.PlayerInput.SelectedShips.Count > 0 && Sim.PlayerInput.SelectedParts.Count == 0)
				{
					var ships = Settings.ShowAllCommands ?
						Sim.Ships.Where(s => s.Commands.CanExecuteCommandsFromLocalPlayer) :
						Sim.PlayerInput.SelectedCommandExecutableShips;
					foreach(Ship s in ships)
					{
						Command pending;
						if(Sim.PlayerInput.PendingCommands.TryGetValue(s, out pending) && pending.IsValid())
						{
							if(appendMode)
							{
								s.Commands.DrawCommandOverlays(Sim.WorldMouseLoc, uniformScale, pixelScale, widgetMode && s.IsSelected);
								pending.DrawOverlay(s.Commands.NextDisplayedCommandOrigin, Sim.WorldMouseLoc, Sim.Camera.UniformScale, pixelScale, false, true);
							}
							else
							{
								pending.DrawOverlay(s.WorldCenter, Sim.WorldMouseLoc, Sim.Camera.UniformScale, pixelScale, widgetMode, true);
							}
						}
						else
						{
							s.Commands.DrawCommandOverlays(Sim.WorldMouseLoc, uniformScale, pixelScale, widgetMode && s.IsSelected);
						}
					}
				}
			}
		}

		private bool DrawWallAttackUnderlaysAndOverlays(Weapon w)
		{
			// Only reports whether the weapon's part is currently selected.
			return Sim.PlayerInput.IsPartSelected(w.Part);
		}

		void DrawFreeCrewConnectionLines(Ship ship, CappedLine line, Color color)
		{
			// The ship circle is inflated by SELECTION_CIRCLE_INFLATE so that lines start outside
			// the selection ring.
			var shipCircle = ship.GetWorldBoundingCircle(SELECTION_CIRCLE_INFLATE);
			foreach(var c in ship.Crew.OffShipAssigned)
			{
				if(c.HasDistanceWarning || Settings.ShowSpaceCrewLines)
				{
					var crewCircle = new Circle(c.Form.WorldVisualLocation, c.Rules.Radius);
					// No line is drawn while the crew circle overlaps the ship circle. Otherwise
					// both ends are clamped onto the facing edges of the two circles.
					if(!shipCircle.IntersectsWith(ref crewCircle))
					{
						var shipPos = shipCircle.ClampPoint(crewCircle.Center);
						var crewPos = crewCircle.ClampPoint(shipCircle.Center);

						if(c.HasDistanceWarning)
						{
							// A distance warning takes precedence over the normal line. endFade is
							// the square root of the camera scale, for example 2 at scale 4.
							Rules.ShipCrewWarningLine.Draw(shipPos, crewPos, color, endFade: Mathx.Sqrt(Sim.Camera.UniformScale));
						}
						else if(Settings.ShowSpaceCrewLines)
						{
							line.Draw(shipPos, crewPos, color);
						}
					}
				}
				if(Settings.ShowInteriors)
				{
					var shipCrewShip = c.ShipCrew?.Ship;
					if(shipCrewShip != null)
					{
						// Forcing roofs off here makes GetShipColorFactor treat that crew ship's
						// overlays as hidden on later calls.
						Sim.Rendering.ForceShowRoofs[shipCrewShip] = false;
					}
				}
			}
		}

		void DrawFreeCrewConnectionCircles(Ship ship, CircleRenderer cr, CircleRenderer warningCR, Color color)
		{
			foreach(var c in ship.Crew.OffShipAssigned)
			{
				bool warning = c.HasDistanceWarning;
				var circleRenderer = warning ? warningCR : cr;

				var col = color;

				// The circle centre is set as a shader constant before each draw so that the
				// circle renderer's shader receives it.
				App.Graphics.SetVector2(ShaderConstantIDs.CircleCenter, c.Form.WorldVisualLocation);
				CircleRendererCache.Draw(circleRenderer, c.Form.WorldVisualLocation, c.Rules.Radius, Sim.Camera.UniformScale, col);
			}
		}

		/// <summary>
		/// Both text renderers are created once in the constructor with empty text and a zero rect.
		/// </summary>
		readonly TextRenderer _shipNameText;
		readonly TextRenderer _partControlGroupsText;
		/// <summary>
		/// Passed to the bounding radius and circle queries for selection, context and crew-line
		/// drawing.
		/// </summary>
		public const float SELECTION_CIRCLE_INFLATE = 1.5f;
		public const float TARGET_CIRCLE_INFLATE = 0.5f;
	}
}
