/*
 * Presents a Ship to the object-indicator system as its on-screen marker and minimap pip. Colour,
 * icons, sort order, pulse and minimap values come from the ship's relation to the local player.
 * Where an override exists, the ship's SpecialShipIndicator supplies them instead. A local FTL
 * jump selection changes several of them when the ship is a valid jump destination. ShouldShow
 * decides visibility and sets the fade factor that Color later applies. Clicking the marker either
 * selects the ship or focuses the camera on it.
 */
using System;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Special;
using Halfling;
using static Halfling.App;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.Scene2D;

namespace Garvetix.Ships
{
	internal class ShipIndicatorSource : ObjectIndicatorSource
	{
		/// <summary>
		/// ShouldShow sets this fade factor and Color multiplies it into alpha. It stays 0 until
		/// ShouldShow first runs.
		/// </summary>
		private float _alpha;

		public Ship Ship { get; }

		public override Vector2 WorldLocation => Ship.WorldCenter;

		public override float WorldRadius => Ship.WorldBoundingRadius;

		public override bool IsPingable
		{
			get
			{
				// Only another player's significant ship inside the local radar is pingable; the
				// local player's own ship never is.
				if (!Ship.IsLocalPlayerShip && Ship.IsSignificant)
				{
					return Ship.IsWithinRadarOfLocalPlayer;
				}
				return false;
			}
		}

		public override bool IsEnemy => Ship.IsEnemiesWithLocalPlayer;

		public override bool SuppressFutureAutoSlow
		{
			get
			{
				if (base.SuppressFutureAutoSlow)
				{
					// The base suppression holds only for ships that are not landmarks.
					return (object)Landmark.GetLandmark(Ship) == null;
				}
				return false;
			}
		}

		public override Color Color
		{
			get
			{
				if (Game == null)
				{
					return Color.Zero;
				}
				// The FTL destination colour takes priority over every other colour and is not
				// faded by _alpha.
				if (Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination())
				{
					return Game.Gui.Rules.FtlPointColor;
				}
				// The special indicator's colour wins over the mode colour. Alpha is then scaled,
				// so A 0.8 with _alpha 0.5 gives 0.4.
				Color color = Ship.SpecialShipIndicator?.IndicatorColor ?? Game.Mode.GetShipIndicatorColor(Ship);
				color.A *= _alpha;
				return color;
			}
		}

		public override Direction IconRotation => Ship.SpecialShipIndicator?.IconRotation ?? Direction.Zero;

		public override Color TextColor => Extensions.Brighten(Color);

		/// <summary>
		/// With no special indicator, the default icon is used for empty blueprints or for a ship
		/// outside the local player's sight.
		/// </summary>
		public override bool HasDefaultIcon => Ship.SpecialShipIndicator?.ShowDefaultIcon ?? (IsEmptyBlueprints || !Ship.IsWithinSightOfLocalPlayer);

		public override bool HasCustomIcon => true;

		/// <summary>
		/// The ship's own icon, turned as the ship is turned on screen and tinted by the
		/// indicator's colour; nothing while the default icon stands for the ship.
		/// </summary>
		public override void DrawCustomIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale, InputState inputState)
		{
			if (HasDefaultIcon || pixelRect.Width <= 0 || pixelRect.Height <= 0)
				return;
			var resolution = new IntVector2(pixelRect.Width, pixelRect.Height);
			// The ship's rotation is taken relative to the camera so the icon matches the ship's
			// on-screen orientation.
			Ship.Renderer.DrawIcon(Rendering.ShipIconType.Normal, resolution, uiScreenRect, Ship.Rotation - Sim.Camera.WorldRotation, Color * colorScale);
		}

		public override int Sort
		{
			get
			{
				if (Game == null)
				{
					// Order, lowest to highest: no game first, then the special indicator's value
					// or 0, then the local player's ship, then a valid FTL destination at the top.
					// Ties fall back to the ship's UniqueID.
					return int.MinValue;
				}
				if (Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination())
				{
					return int.MaxValue;
				}
				if (Ship.IsLocalPlayerShip)
				{
					return int.MaxValue - 1;
				}
				return Ship.SpecialShipIndicator?.Sort ?? 0;
			}
		}

		public override ObjectID SortTiebreaker => Ship.UniqueID;

		public override bool ShowPulse
		{
			get
			{
				// During a local FTL jump selection, only valid destinations pulse; otherwise
				// ships out of sight pulse by default.
				if (Game.Gui.GetSelectionState() is LocalFtlJumpState)
				{
					return IsValidFtlDestination();
				}
				return Ship.SpecialShipIndicator?.ShowPulse ?? (!Ship.IsWithinSightOfLocalPlayer);
			}
		}

		public override bool ShowOnMinimap => Ship.ShowOnMinimap;

		public override float? MinimapRadius
		{
			get
			{
				// This returns null when the special indicator opts out. Otherwise other ships
				// count with radius 0 and the local ship counts with its sight radius.
				if (Ship.SpecialShipIndicator?.IncludeInMinimapBounds ?? true)
				{
					if (!Ship.IsLocalPlayerShip)
					{
						return 0f;
					}
					return Ship.Sensors.SightRadius;
				}
				return null;
			}
		}

		public override ISprite MinimapSprite
		{
			get
			{
				if (Ship.IsAlliesWithLocalPlayer)
				{
					return GameApp.Rules.Game.GameGui.Minimap.FriendlyPipSprite;
				}
				if (Ship.IsEnemiesWithLocalPlayer)
				{
					return GameApp.Rules.Game.GameGui.Minimap.EnemyPipSprite;
				}
				return GameApp.Rules.Game.GameGui.Minimap.NeutralPipSprite;
			}
		}

		public override Color MinimapSpriteColor => Ship.SpecialShipIndicator?.IndicatorColor ?? Game.Mode.GetShipIndicatorColor(Ship);

		public override Direction MinimapSpriteRot
		{
			get
			{
				if (Ship.IsAlliesWithLocalPlayer)
				{
					// Allied pips point along the flight direction, which is added to the ship's
					// rotation.
					return Ship.Rotation + (float)Ship.FlightDirection;
				}
				return base.MinimapSpriteRot;
			}
		}

		public override CommandContext CommandContext { get; }

		public bool IsEmptyBlueprints
		{
			get
			{
				// Covers a local player's ship that has no built parts but either has blueprint
				// parts or cannot be culled by the mode. It counts as empty blueprints only while
				// the toolbox is closed.
				if (Ship.Parts.Count == 0 && (Ship.BlueprintParts.Count > 0 || !Sim.Mode.AllowCullShip(Ship)) && Ship.IsLocalPlayerShip)
				{
					return !Game.Gui.ShipGui.HasOpenToolbox;
				}
				return false;
			}
		}

		public ShipIndicatorSource(Ship ship)
		{
			if ((object)ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			Ship = ship;
			CommandContext = new CommandContext.ShipContext(ship);
			ship.Components.Add(this);
		}

		public override bool ShouldShow(bool isCenterOnScreen, out bool allowOffScreen)
		{
			allowOffScreen = false;
			// A ship in its FTL animation is hidden regardless of any other rule.
			if (Ship.Renderer.IsDoingFtlAnimation)
			{
				return false;
			}
			ISpecialShipIndicator specialShipIndicator = Ship.SpecialShipIndicator;
			bool? isVisible = specialShipIndicator?.IsVisible;
			// When the special indicator sets IsVisible, that value replaces the empty-blueprint
			// and radar checks below, and false hides the indicator.
			if (isVisible.HasValue)
			{
				if (!isVisible.Value)
				{
					return false;
				}
			}
			else
			{
				// Empty blueprints in sight are always shown at full alpha, may appear off-screen,
				// and skip the zoom fade.
				if (IsEmptyBlueprints && Ship.IsWithinSightOfLocalPlayer)
				{
					allowOffScreen = true;
					_alpha = 1f;
					return true;
				}
				if (!Ship.IsSignificant || !Ship.IsWithinRadarOfLocalPlayer)
				{
					return false;
				}
			}
			bool isFtlDestination = Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination();
			// Off-screen display is allowed for valid FTL destinations. Otherwise the special
			// indicator's choice applies, or radar range when it has none.
			allowOffScreen = isFtlDestination || (specialShipIndicator?.AllowOffScreen ?? Ship.IsWithinRadarOfLocalPlayer);
			if (isCenterOnScreen && Ship.IsWithinSightOfLocalPlayer)
			{
				float shipRadius = (specialShipIndicator?.ShipRadius).GetValueOrDefault(Ship.WorldBoundingRadius);
				// Screen radius is world radius divided by camera scale. Alpha falls as it grows
				// through the threshold range, so a radius at the middle of the range gives alpha
				// 0.5.
				float screenRadius = shipRadius / Sim.Camera.UniformScale;
				_alpha = 1f - Mathx.InverseLerp(Game.Gui.Rules.ObjectIndicators.ShipSizeThresholdRange, screenRadius);
				// _alpha is already set here, so a hidden blip still leaves the computed fade in
				// place.
				if (!isFtlDestination && !Settings.ShowZoomedOutBlips)
				{
					return false;
				}
				// The blip hides once the ship is drawn larger than the threshold's maximum or
				// while the toolbox is open. It also hides when the select tool has the ship
				// selected.
				if (screenRadius > Game.Gui.Rules.ObjectIndicators.ShipSizeThresholdRange.Max || Game.Gui.ShipGui.HasOpenToolbox)
				{
					return false;
				}
				return !Ship.IsSelectedBySelectTool;
			}
			// A ship that is out of sight, or whose indicator is not at screen centre, is drawn
			// fully opaque.
			_alpha = 1f;
			return true;
		}

		public override void GetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed)
		{
			// Icons from the special indicator take priority when it supplies them. Otherwise dot
			// sprites are picked by relation, with ally checked before enemy.
			if (Ship.SpecialShipIndicator is ISpecialShipIndicator specialShipIndicator && specialShipIndicator.TryGetIcons(out normal, out highlighted, out pressed))
			{
				return;
			}
			ObjectIndicatorRules objectIndicators = GameApp.Rules.Game.GameGui.ObjectIndicators;
			if (Ship.IsAlliesWithLocalPlayer)
			{
				normal = objectIndicators.FriendlyShipDotNormalSprite;
				highlighted = objectIndicators.FriendlyShipDotHighlightedSprite;
				pressed = objectIndicators.FriendlyShipDotPressedSprite;
			}
			else if (Ship.IsEnemiesWithLocalPlayer)
			{
				normal = objectIndicators.EnemyShipDotNormalSprite;
				highlighted = objectIndicators.EnemyShipDotHighlightedSprite;
				pressed = objectIndicators.EnemyShipDotPressedSprite;
			}
			else
			{
				normal = objectIndicators.NeutralShipDotNormalSprite;
				highlighted = objectIndicators.NeutralShipDotHighlightedSprite;
				pressed = objectIndicators.NeutralShipDotPressedSprite;
			}
		}

		public override string GetMouseoverText()
		{
			Color? ftlPointColor = default(Color?);
			if (Game.Gui.GetSelectionState() is LocalFtlJumpState && IsValidFtlDestination())
			{
				ftlPointColor = Game.Gui.Rules.FtlPointColor;
			}
			string shipMouseOverText = Sim.Mode.GetShipMouseOverText(Ship, ftlPointColor);
			string nonMouseoverText = GetNonMouseoverText();
			// Any non-mouseover text, such as the FTL fuel cost, goes on its own line above the
			// mode's text.
			if (nonMouseoverText != null)
			{
				return nonMouseoverText + "\n" + shipMouseOverText;
			}
			return shipMouseOverText;
		}

		public override string GetNonMouseoverText()
		{
			LocalFtlJumpState localFtlJumpState = Game.Gui.GetSelectionState() as LocalFtlJumpState;
			if (localFtlJumpState != null && IsValidFtlDestination())
			{
				// The fuel cost is for the selected jumping ships travelling to this ship's
				// deterministic centre.
				int totalFtlJumpFuelCost = Sim.GetTotalFtlJumpFuelCost(localFtlJumpState.GetJumpingShips(Ship.DetWorldCenter), Ship, out var jumpGlobal);
				return Extensions.ToXmlFuelCostString(totalFtlJumpFuelCost, jumpGlobal);
			}
			return base.GetNonMouseoverText();
		}

		public override void OnClicked()
		{
			// The camera is focused instead of changing selection when focus-cursor mode is held,
			// the ship is already the single selection, or the ship cannot be selected.
			if ((bool)Inputs.View.FocusCursorMode || Sim.PlayerInput.GetSingleSelectedShip(true) == Ship || !Ship.IsSelectable)
			{
				Sim.Camera.ViewController.FocusOn(Ship, (bool)Inputs.Game.AppendSelection, true, false, true, false, false, false, true);
				return;
			}
			// Without append the selection is replaced; with append, clicking toggles this ship in
			// or out of it.
			if (!(bool)Inputs.Game.AppendSelection)
			{
				Sim.PlayerInput.ClearSelectedShips();
			}
			if ((bool)Inputs.Game.AppendSelection && Sim.PlayerInput.IsShipSelected(Ship))
			{
				Sim.PlayerInput.DeselectShip(Ship);
			}
			else
			{
				Sim.PlayerInput.SelectShip(Ship);
			}
			// The sound plays for both selecting and deselecting, but not on the camera-focus
			// path.
			Halfling.App.Audio.Play(Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
		}

		public override void OnFocusClicked()
		{
			Sim.Camera.ViewController.FocusOn(Ship, false, true, false, true, (bool)Inputs.View.FocusCursorMode, true, false, true);
		}

		public virtual bool IsValidFtlDestination()
		{
			if (Game == null)
			{
				return false;
			}
			// The ship must be a usable FTL point, and at least one selected command-executable
			// ship must be far enough away to jump to it.
			bool isValid = Ship.IsUsableFtlPointForLocalPlayer;
			if (isValid)
			{
				isValid = Sim.PlayerInput.SelectedCommandExecutableShips.Any(IsFarEnoughForLocalJump);
			}
			return isValid;
		}

		private bool IsFarEnoughForLocalJump(Ship s)
		{
			if (s.Ftl.HasFtlDrives)
			{
				Circle detWorldBoundingCircle = s.DetWorldBoundingCircle;
				Vector2 point = Ship.DetWorldCenter;
				// The distance from the jumping ship's bounding circle to this ship's centre must
				// reach that ship's LocalJumpMinDistance. Ships without FTL drives never qualify.
				return detWorldBoundingCircle.DistanceTo(point) >= s.Rules.LocalJumpMinDistance;
			}
			return false;
		}
	}
}
