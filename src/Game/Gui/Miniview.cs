/*
 * Shows a small square second view of the simulation in the top-right corner. Each frame it
 * decides whether to show and which ship to follow: the player's single selected ship, or the ship
 * the selected ships are attacking, depending on the combat and non-combat settings. It owns a
 * camera node parented to the current Sim, a viewport drawn through a render-target widget, and a
 * nested view controller that handles wheel zoom and middle-click focus inside the box. While the
 * mouse is over it, the player can aim the selected weapons at parts of the tracked ship through
 * multiplayer inputs, and targeting overlays are drawn after each viewport draw. Simulation-switch
 * events move the camera node between sims, and activation events keep the camera node's active
 * state in step with the widget.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Components.Windows;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Timing;
using System;
using System.Linq;
using Garvetix;

namespace Garvetix.Game.Gui
{
	internal partial class Miniview : SimpleBox, IViewControllerScene
	{
		/// <summary>
		/// Size bounds for the square box. The saved setting is clamped into this range at
		/// construction, and the resize controller enforces the same range while dragging.
		/// </summary>
		private const float DEFAULT_SIZE = 250;
		private const float MIN_SIZE = 250;
		private const float MAX_SIZE = 750;

		private readonly MiniviewCameraNode			_camNode;
		private readonly SceneViewport				_viewport;
		private readonly SceneViewportWidget		_viewportWidget;
		private readonly Label						_shipName;

		/// <summary>
		/// May still point at a ship that has left the current Sim; callers that need a live ship
		/// go through TrackedShip or check ExistsInSim.
		/// </summary>
		private Ship								_trackedShip;
		/// <summary>
		/// Seconds left to keep showing an enemy after it stops qualifying. OnUpdateMiniview sets
		/// it to 2 for enemies and 0 for the player ship, and HideUnlessSticky counts it down.
		/// </summary>
		private Time								_stickyTimeRemaining;
		/// <summary>
		/// Set by the nested view controller when the user wheel-zooms or presses the focus button
		/// inside the miniview.
		/// </summary>
		private bool								_hasModifiedView;

		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		/// <summary>
		/// Returns null once the ship no longer exists in the current Sim, for example after a
		/// simulation switch.
		/// </summary>
		public Ship TrackedShip => _trackedShip != null && _trackedShip.ExistsInSim(Sim) ? _trackedShip : null;
		public SceneCamera Camera => _camNode.Camera;
		/// <summary>
		/// Null while the widget itself is inactive.
		/// </summary>
		public float? CameraScale => SelfActive ? _camNode.WorldUniformScale : (float?)null;
		public Direction CameraRotation => _camNode.WorldRotation;

		public Miniview(GameRoot game, GameGui gui)
			: base(WidgetRules.Instance.MaskedSimpleBox)
		{
			if (game == null) throw new ArgumentNullException(nameof(game));
			Game = game;

			// A missing setting gives 250, and a saved 900 is clamped to 750.
			float size = Mathx.Clamp(Settings.MiniviewSize ?? DEFAULT_SIZE, MIN_SIZE, MAX_SIZE);
			Size = new Vector2(size, size);

			// With the top-right anchor, an X of minus the width puts the box flush against the
			// right edge.
			X = -Size.X;
			Y = 0;
			AnchorRect = AnchorPresets.TopRight;
			NineSlice.Flags = NineSliceFlags.WithoutTop | NineSliceFlags.WithoutRight | NineSliceFlags.WithoutTopRight;
			SelfActive = false;
			InputBlockMode = InputBlockMode.BlockInputAndEvents;
			gui.IndicatorBlockers.Add(this);

			_camNode = new MiniviewCameraNode(this);
			// Starts inactive to match SelfActive = false above; OnActivated and OnDeactivated
			// keep the two in sync from then on.
			_camNode.SelfActive = false;
			SceneCamera camera = _camNode.Camera;

			_viewport = new SceneViewport(null, camera);
			_viewport.RenderMask = 0xFFFFFFEBu;
			_viewport.ClearColor = null;
			_viewport.ClearDepth = null;
			_viewport.ClearStencil = null;
			_viewport.AspectMode = AspectMode.ShortestSide;
			_viewport.ForcePixelOrthographicLens = true;
			// The main camera's factor is divided by the global UI scale. OnBeforeViewportDraw
			// recomputes it before every draw, so later UI scale changes take effect.
			_viewport.PixelOrthographicFactor = GameApp.Rules.Simulation.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale;
			_viewport.BeforeDraw += OnBeforeViewportDraw;
			_viewport.AfterDraw += OnAfterViewportDraw;

			_viewportWidget = new SceneViewportWidget(_viewport);
			_viewportWidget.NineSlice.Flags = NineSliceFlags.Without;
			_viewportWidget.AnchorRect = AnchorPresets.Fill;
			// Viewport input is handled by MiniviewViewController and OnMouseInside instead.
			_viewportWidget.ViewportController.EnableViewportInput = false;
			_viewportWidget.ViewportController.UseRenderTarget = true;
			_viewportWidget.ViewportController.RenderTargetDepthStencil = true;
			AddChild(_viewportWidget);

			AddChild(new StaticWidget(WidgetRules.Instance.BoxInnerShadow));

			_shipName = new Label();
			_shipName.AnchorRect = AnchorPresets.Fill;
			_shipName.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
			_shipName.TextRenderer.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
			_shipName.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
			_shipName.TextRenderer.Padding = new Borders(4);
			_shipName.TextRenderer.OversizeMode = Halfling.Graphics.Text.OversizeMode.FitExactlyToHeight;
			AddChild(_shipName);

			// Resizer widget:
			Image resizer = new Image(WidgetRules.Instance.ResizerTRBLIcon);
			resizer.NineSlice.Flags = NineSliceFlags.Without;
			resizer.AnchorRect = AnchorPresets.BottomLeft;
			resizer.Rect = new Rect(5, -29, 24, 24);
			resizer.ToolTips.TextProvider = Strings.KeyString("Hud/MiniviewResizerTip");
			AddChild(resizer);

			WidgetResizeController resizeController = new WidgetResizeController(
				rectProvider: resizer,
				dragRectProvider: new PaddedRectProvider(resizer, new Borders(resizer.Width, 0, 0, resizer.Height)));
			resizeController.AllowedEdges = DragEdges.BottomRight | DragEdges.BottomLeft;
			resizeController.MinSize = new Vector2(MIN_SIZE, MIN_SIZE);
			resizeController.MaxSize = new Vector2(MAX_SIZE, MAX_SIZE);
			resizeController.BoundsProvider = gui.ScaledBoundsProvider;
			// Width equals Height here, so the ratio is 1 and resizing keeps the box square.
			resizeController.ForceAspectRatio = Width / Height;
			resizeController.ResizeTarget = this;
			resizeController.ResizeBottomLeftCursor = WindowBox.Default.ResizeController.ResizeBottomLeftCursor;
			resizeController.EdgeDragEnded += (_, __) =>
			{
				// Saves the new width, which the constructor reads back and clamps next time a
				// miniview is built.
				Settings.MiniviewSize = resizeController.ResizeTarget.Width;
			};
			resizer.Components.Add(resizeController);

			// The resize handle starts fully transparent. The mouse-over trigger fades it toward
			// white over 0.1 seconds and back out over 0.1 seconds.
			resizer.RenderSettings.ColorScale = Halfling.Graphics.Color.TransparentWhite;
			Triggers.Add(new WidgetMouseOverTweenTrigger(influence: (widget, weightFunc) =>
			{
				resizer.Animator.AddActiveInfluencer(new ColorInfluencer(
					color: Halfling.Graphics.Color.White,
					weightFunc: weightFunc,
					flags: ColorChannelMask.RGBA));
			})
			{ InTime = 0.1f, OutTime = 0.1f });

			// The camera node is detached while the simulation switches, then reattached to the
			// new Sim.
			game.SwitchingSimulation += OnSwitchingSimulation;
			game.SwitchedSimulation += OnSwitchedSimulation;

			_viewportWidget.ConfigureAltClick(Inputs.General.UIClick, OnFocusClicked);

			Activated += OnActivated;
			Deactivated += OnDeactivated;
			MouseEntered += OnMouseInside;
			MouseStayed += OnMouseInside;
			// Visibility and the tracked ship are re-evaluated once per frame, before drawing.
			BeforeFrameDraw += OnUpdateMiniview;
		}

		public RotRect GetWorldViewRect()
		{
			return _viewport.GetWorldViewRect();
		}

		public Part GetPartUnderCursor()
		{
			// The mouse location comes from this miniview's viewport transform, not the main
			// view's.
			if (_trackedShip == null || !_trackedShip.ExistsInSim(Sim)) return null;
			Part result = _trackedShip?.Parts.GetPartUnderWorldPoint(WorldMouseLoc);
			if (result != null)
			{
				// Check that this part is in line of sight of the player before we present it as a
				// valid object to interact with in the miniview.
				RotRect shipSpaceRect = RotRect.CenteredOn(result.WorldCenter, result.WorldSize, result.Ship.Rotation);
				// A part hidden from the local player yields null, so no overlay or targeting is
				// offered for it.
				if (!Sim.Ships.LocalPlayerSightCirclesIntersectWith(shipSpaceRect)) result = null;
			}
			return result;
		}
		
		Vector2 IViewControllerScene.WorldMouseLoc => _viewport.TransformScreenPointToWorld(App.Mouse.Location);
		SceneViewport IViewControllerScene.Viewport => _viewport;
		/// <summary>
		/// Full volume when the map is hidden; at a map display factor of 0.25 the volume is 0.75.
		/// </summary>
		float IViewControllerScene.ZoomSoundVolume => 1 - Game.MapDisplayFactor;

		Vector2 IViewControllerScene.ClampWorldViewLoc(Vector2 worldLoc)
		{
			// The view stays inside the tracked ship's bounding circle; a ship with no parts
			// leaves the location unclamped.
			if (_trackedShip != null && _trackedShip.Parts.Count > 0)
			{
				worldLoc = _trackedShip.WorldBoundingCircle.ClampPoint(worldLoc);
			}

			return worldLoc;
		}

		private void OnUpdateMiniview(object sender, EventArgs e)
		{
			// Map display or an open toolbox hides the miniview at once, ignoring any remaining
			// sticky time.
			if (Game.MapDisplayFactor > 0 || Game.Gui.ShipGui.HasOpenToolbox)
			{
				SelfActive = false;
				SetTrackedShip(null);
				return;
			}

			// May be null; every branch below checks it before tracking the player ship.
			Ship playerShip = Sim.PlayerInput.GetSingleSelectedShip();
			if (IsInCombat())
			{
				Ship attackTarget = GetTargetShip();
				if (attackTarget != null && !attackTarget.IsWithinSightOfLocalPlayer) attackTarget = null;

				// The 2-second value set below keeps showing the last enemy until it runs out, both
				// in combat and after combat ends.
				switch (Settings.MiniviewInCombatMode)
				{
					case MiniviewCombatMode.DontShow:
						HideUnlessSticky();
						return;
					case MiniviewCombatMode.ShowPlayer:
						// Clearing the sticky time means an earlier enemy view is not held once
						// this mode hides for lack of a player ship.
						_stickyTimeRemaining = 0;
						if (playerShip == null)
						{
							HideUnlessSticky();
							return;
						}
						SelfActive = true;
						SetTrackedShip(playerShip);
						return;
					case MiniviewCombatMode.ShowEnemy:
						if (attackTarget == null)
						{
							HideUnlessSticky();
							return;
						}
						SelfActive = true;
						SetTrackedShip(attackTarget);
						_stickyTimeRemaining = 2f;
						return;
					case MiniviewCombatMode.Auto:
						// An off-screen player ship takes priority over the enemy. This branch
						// leaves any remaining sticky time untouched.
						if (playerShip != null && !CanSeeShipInMainView(playerShip))
						{
							SelfActive = true;
							SetTrackedShip(playerShip);
						}
						else
						{
							if (attackTarget == null || CanSeeShipInMainView(attackTarget))
							{
								HideUnlessSticky();
								return;
							}
							SelfActive = true;
							SetTrackedShip(attackTarget);
							_stickyTimeRemaining = 2f;
						}
						return;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			// Each case that finds nothing to show breaks to HideUnlessSticky, so an enemy shown
			// just before combat ended stays until its sticky time runs out.
			switch (Settings.MiniviewNotInCombatMode)
			{
				case MiniviewNonCombatMode.ShowPlayer:
					if (playerShip != null)
					{
						SelfActive = true;
						SetTrackedShip(playerShip);
						_stickyTimeRemaining = 0;
						return;
					}
					break;
				case MiniviewNonCombatMode.Auto:
					if (playerShip != null && !CanSeeShipInMainView(playerShip))
					{
						SelfActive = true;
						SetTrackedShip(playerShip);
						_stickyTimeRemaining = 0;
						return;
					}
					break;
				case MiniviewNonCombatMode.DontShow:
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			HideUnlessSticky();
		}

		/// <summary>
		/// While time remains, each call subtracts one frame's delta and leaves visibility and the
		/// tracked ship unchanged. With 2 seconds at 60 frames per second, that is about 120 frames
		/// before hiding.
		/// </summary>
		private void HideUnlessSticky()
		{
			if (_stickyTimeRemaining > 0)
			{
				_stickyTimeRemaining -= App.Clock.DeltaTime;
				return;
			}

			SelfActive = false;
			SetTrackedShip(null);
		}

		/// <summary>
		/// True when any selected ship the local player can command displays an attack command with
		/// a non-null target.
		/// </summary>
		private bool IsInCombat()
		{
			return Sim.PlayerInput.SelectedShips.Any(s =>
				s.Commands.IsCommandableByLocalPlayer && s.Commands.CurDisplayedCommand is IAttackCommand a && a.Target != null);
		}

		/// <summary>
		/// Returns the one target shared by every selected ship that displays an attack command;
		/// ships without one are skipped. A null target, two different targets, a target in another
		/// Sim or one outside the local player's sight makes the result null.
		/// </summary>
		private Ship GetTargetShip()
		{
			Ship target = null;
			foreach (Ship ship in Sim.PlayerInput.SelectedShips)
			{
				if (!(ship.Commands.CurDisplayedCommand is IAttackCommand attack)) continue;
				if (attack.Target == null) return null;
				if (target != null && attack.Target != target) return null;
				if (attack.Target.Sim != Sim) return null;
				if (!attack.Target.IsWithinSightOfLocalPlayer) return null;
				target = attack.Target;
			}

			return target;
		}

		/// <summary>
		/// This is true if the player can see a specific ship in the main view.
		/// </summary>
		private bool CanSeeShipInMainView(Ship ship)
		{
			// A ship counts as visible when the GUI shows no indicator for it and its bounding
			// circle meets the main Sim view rect.
			return !Game.Gui.HasIndicatorFor(ship.IndicatorSource) &&
				   Sim.WorldViewRect.IntersectsWith(ship.WorldBoundingCircle);
		}

		private void OnActivated(object sender, EventArgs e)
		{
			_camNode.SelfActive = true;
		}

		private void OnDeactivated(object sender, EventArgs e)
		{
			_camNode.SelfActive = false;
		}

		private void OnSwitchingSimulation(object sender, EventArgs e)
		{
			_camNode.Parent = null;
		}

		private void OnSwitchedSimulation(object sender, EventArgs e)
		{
			_camNode.Parent = Sim;
		}

		private void OnBeforeViewportDraw(object sender, DrawEventArgs e)
		{
			// IsRenderingMiniview is true only between this handler and OnAfterViewportDraw, and
			// the overlays are drawn before it is cleared.
			Sim.Rendering.IsRenderingMiniview = true;
			_viewport.PixelOrthographicFactor = GameApp.Rules.Simulation.Camera.PixelOrthographicFactor / GuiRoot.GlobalUIScale;
		}

		private void OnAfterViewportDraw(object sender, DrawEventArgs e)
		{
			DrawMiniviewOverlays();
			Sim.Rendering.IsRenderingMiniview = false;
		}

		private void DrawMiniviewOverlays()
		{
			// A selection state that disallows standard interaction draws its own overlay instead
			// of the part highlight below.
			if (!IsMouseOver) return;

			ISelectionState state = Game.Gui.GetSelectionState();
			if (state is {AllowStandardMiniviewInteraction: false})
			{
				state.DrawMiniviewOverlay();
				return;
			}

			Part partTarget = GetPartUnderCursor();
			// A part is highlighted when at least one selected ship can take local commands, has
			// ship-wide targetable weapons, and is attacking or hostile to the part's ship.
			if (partTarget != null && Sim.PlayerInput.SelectedShips.Any(s =>
				    s.Commands.CanExecuteCommandsFromLocalPlayer &&
				    s.Weapons.GetShipWideTargetableWeapons(false).Any() &&
				    (s.Commands.IsAttackingDisplayed(partTarget.Ship) || s.IsEnemiesWith(partTarget.Ship))))
			{
				Rect rect = Rect.CenteredOn(partTarget.WorldCenter, partTarget.WorldSize);
				GameApp.Rules.Commands.WeaponTarget.TentativeTargetNineSlice.Draw(rect, partTarget.Ship.Rotation, Settings.GetCurrentEnemyColor(), 0f,
					partTarget.Ship.UniformScale);

				Sim.Overlays.DrawStatusBarsFor(partTarget, false, true, _viewport);
				Game.Cursor = Game.Gui.Rules.TargetCursor;
				if (Settings.PartToolTips) Game.Gui.SetGameObjectForToolTip(partTarget, _viewport);
			}
		}

		/// <summary>
		/// Runs both on mouse enter and on every frame the mouse stays inside. A Command release
		/// over a visible part turns into weapon targeting.
		/// </summary>
		private void OnMouseInside(object sender, EventArgs e)
		{
			ISelectionState state = Game.Gui.GetSelectionState();
			if (state is {AllowStandardMiniviewInteraction: false})
			{
				state.InputMiniview();
				return;
			}

			if (Inputs.Game.Command.WasReleased)
			{
				Part partTarget = GetPartUnderCursor();
				if (partTarget != null)
				{
					// The pooled list is released when the using block ends.
					using (TempList<Weapon> eligibleWeapons = TempList<Weapon>.Alloc())
					{
						// Selected parts take precedence: only their weapons that accept explicit
						// targets are used. Otherwise the selected ships' ship-wide targetable
						// weapons are used, skipping those whose rules suppress targeting this
						// part.
						if (Sim.PlayerInput.SelectedParts.Count > 0)
						{
							foreach (Part part in Sim.PlayerInput.SelectedParts)
							foreach (Weapon weapon in Weapon.GetAllOnPart(part))
								if (weapon.Rules.CanBeGivenExplicitTarget)
									eligibleWeapons.Add(weapon);
						}
						else
						{
							foreach (Ship ship in Sim.PlayerInput.SelectedShips)
							foreach (Weapon weapon in ship.Weapons.GetShipWideTargetableWeapons(false))
								if (!weapon.Rules.IsShipWideExplicitTargetingSuppressed(weapon.Ship, partTarget))
									eligibleWeapons.Add(weapon);
						}

						if (eligibleWeapons.Count > 0)
						{
							// With append held and every eligible weapon already targeting this
							// part, the click removes those targets, acting as a toggle.
							if (Inputs.Game.AppendSelection.Active &&
							    eligibleWeapons.All(w => w.ExplicitTargets.HasTarget(partTarget)))
							{
								var removeInput = new MPRemoveTargetsInput();
								foreach (Weapon weapon in eligibleWeapons)
								{
									WeaponTarget target = weapon.ExplicitTargets.GetWeaponTarget(partTarget);
									removeInput.Targets.Add((weapon, target.UniqueID));
								}

								Game.NetManager.EnqueueInput(removeInput);
							}
							else
							{
								// The first argument appends to existing targets when append is
								// held; otherwise the new targets are enqueued without appending.
								var enqueueInput = new MPEnqueueTargetsInput(
									Inputs.Game.AppendSelection.Active,
									true);
								foreach (Weapon weapon in eligibleWeapons)
								if (weapon.Ship.Commands.IsAttackingDisplayed(partTarget.Ship) || weapon.Ship.IsEnemiesWith(partTarget.Ship))
								{
									var weaponTarget = new WeaponTarget(weapon, partTarget,
										weapon.Ship.Weapons.AllocLocalTargetID());
									enqueueInput.Targets.Add((weapon, weaponTarget));
								}

								Game.NetManager.EnqueueInput(enqueueInput);
							}
						}
					}
				}
			}
		}

		private void OnFocusClicked(object sender, EventArgs e)
		{
			// The main camera is focused on the tracked ship unless the current selection state
			// disables click-to-focus.
			if (_trackedShip == null)
				return;

			ISelectionState state = Game.Gui.GetSelectionState();
			if (state is {DisableMiniviewClickToFocus: true})
				return;

			Sim.Camera.ViewController.FocusOn(_trackedShip, Inputs.Game.AppendSelection.Active,
				true, false, true, Inputs.View.FocusCursorMode.Active,
				true, false, true);
		}

		/// <summary>
		/// Holds the miniview camera and its view controller as components; the node's parent
		/// follows the simulation-switch events.
		/// </summary>
		private class MiniviewCameraNode : SceneNode
		{
			public SceneCamera Camera { get; }
			public MiniviewViewController ViewController { get; }

			public MiniviewCameraNode(Miniview miniview)
			{
				Camera = new SceneCamera();
				Components.Add(Camera);
				Components.Add(ViewController = new MiniviewViewController(miniview));
			}
		}

		private partial class MiniviewViewController : BaseViewController
		{
			private readonly Miniview _miniview;
			private IntVector2? _middleClickStartScreenLoc;
			private Vector2? _prevFRMouseLoc;

			public MiniviewViewController(Miniview miniview)
				: base(miniview, GameApp.Rules.Simulation.Camera)
			{
				_miniview = miniview;
				InputBucket = 1;
			}

			/// <summary>
			/// Input continues while a middle-click is pending, even with the mouse outside the
			/// box, so a drag that leaves the widget is still tracked.
			/// </summary>
			protected override void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root)
			{
				if (_miniview.IsMouseOver || _middleClickStartScreenLoc != null)
				{
					ZoomByMouseWheel();
					FocusWithMiddleMouseButton();
					PanByMouseDrag();
				}
			}

			private void ZoomByMouseWheel()
			{
				if (!Settings.EnableMouseWheelZoom)
					return;
				float wheelZoom = (float)Inputs.View.UIWheelZoom;
				if (!wheelZoom.Equals(0f))
				{
					// The scale is divided or multiplied by the squared wheel speed depending on
					// the wheel's sign; a speed of 1.1 gives a factor of 1.21, and the result is
					// then clamped.
					FRTargetZoomScale *= Mathx.Pow(Settings.MouseWheelZoomSpeed.Squared(), -Mathx.Sign(wheelZoom));
					FRTargetZoomScale = Mathx.Clamp(FRTargetZoomScale, FRMinZoomScale, FRMaxZoomScale);
					_miniview._hasModifiedView = true;
				}
			}

			/// <summary>
			/// A press records the start point. A release without dragging focuses on the tracked
			/// ship's part under the cursor. On any other frame with the button up, the start point
			/// is cleared.
			/// </summary>
			private void FocusWithMiddleMouseButton()
			{
				if (Inputs.General.UIFocusClick.WasPressed)
				{
					_middleClickStartScreenLoc = (IntVector2)App.Mouse.Location;
					_miniview._hasModifiedView = true;
				}
				else if (Inputs.General.UIFocusClick.WasReleased && !HasMiddleDragged())
				{
					Vector2 loc = _miniview._viewport.TransformScreenPointToWorld(App.Mouse.Location);
					Part part = _miniview._trackedShip?.Parts.GetPartUnderWorldPoint(loc);
					if (part != null)
					{
						FocusOn(part, Inputs.Game.AppendSelection.Active, true, false, false, false, false, false, false);
					}
					_middleClickStartScreenLoc = null;
				}
				else if (!Inputs.General.UIFocusClick.Active)
				{
					_middleClickStartScreenLoc = null;
				}
			}

			private bool HasMiddleDragged()
			{
				if (_middleClickStartScreenLoc == null) return false;

				float dragDistanceSqr = ((Vector2)_middleClickStartScreenLoc.Value).DistanceSquaredTo(App.Mouse.Location);
				// The threshold is 4 pixels times the UI scale, compared squared. At a scale of
				// 1.5 that is 6 pixels, or 36 squared.
				return dragDistanceSqr > (4f * GuiRoot.GlobalUIScale).Squared();
			}

			protected override Vector2 GetFRZoomLocation()
			{
				// Zooming centers on the cursor only when nothing is focused and the setting
				// allows it; otherwise the base controller chooses the location.
				bool useCursor = FocusTargets.Count == 0 && Settings.MouseWheelZoomAtCursor;
				if (useCursor)
				{
					Vector2 loc = _miniview.WorldMouseLoc;
					return TransformWorldPointToFrame(loc);
				}

				return base.GetFRZoomLocation();
			}

			protected override bool AllowBreakFrameOfReference() => false;
			protected override bool AllowBreakFrameOfRotation() => false;
		}
	}
}
