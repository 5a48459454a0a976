/*
 * Shows a top-centered window while a confirmed map destination exists and any human player's
 * significant ship is preparing an FTL gate jump. It holds one status tile per such ship, a jump
 * button, a cancel button and a multiplayer waiting label. Each frame before input,
 * OnUpdatingUIState decides visibility, recomputes fuel cost and jump availability, and keeps the
 * tile dictionary matched to the current ship set. Each ShipStatus tile refreshes its own fuel and
 * readiness text on its own per-frame event. Jumping and cancelling enqueue multiplayer inputs
 * through the net manager rather than acting on ships directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.GalaxyMap;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Gui.Triggers;

namespace Garvetix.Game.Gui;

internal class FtlJumpGui : WindowBox
{
	/// <summary>
	/// A 74 by 109 tile that stacks, top to bottom, a fuel cost label, a clickable ship icon and a
	/// status label; each element is placed from the previous one's Bottom.
	/// </summary>
	private class ShipStatus : Widget
	{
		private readonly GameRoot _game;

		private readonly Ship _ship;

		private readonly Label _statusLbl;

		private readonly Label _costLbl;

		public ShipStatus(GameRoot game, Ship ship)
		{
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			if (ship == null)
			{
				throw new ArgumentNullException("ship");
			}
			_game = game;
			_ship = ship;
			base.Width = 74f;
			base.Height = 109f;
			_costLbl = new Label();
			_costLbl.Rect = new Rect(0f, 0f, base.Width, 24f);
			_costLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
			_costLbl.TextRenderer.XmlFormatting = true;
			_costLbl.TextRenderer.VAlignment = VAlignment.Top;
			_costLbl.TextRenderer.FontSize = 16;
			_costLbl.TextRenderer.OversizeMode = OversizeMode.ConstrainedFontSize;
			((CollectionBase<WidgetComponent>)base.Components).Add((WidgetComponent)new WidgetSingleChild<Label>((IRectProvider)this, _costLbl));
			ShipIconButton shipIconButton = new ShipIconButton(game, ship, () => ship.GetAllegianceColor());
			// The icon is 64 wide at x 5, so 5 + 64 + 5 = 74 centers it in the tile width.
			shipIconButton.Rect = new Rect(5f, _costLbl.Bottom, 64f, 64f);
			shipIconButton.StateNormalNineSlice.Flags = NineSliceFlags.None;
			shipIconButton.StateHighlightedNineSlice.Flags = NineSliceFlags.None;
			shipIconButton.StatePressedNineSlice.Flags = NineSliceFlags.None;
			shipIconButton.StateDisabledNineSlice.Flags = NineSliceFlags.None;
			shipIconButton.Clicked += OnShipLogoClicked;
			((CollectionBase<WidgetComponent>)base.Components).Add((WidgetComponent)new WidgetSingleChild<ShipIconButton>((IRectProvider)this, shipIconButton));
			_statusLbl = new Label();
			_statusLbl.Rect = new Rect(0f, shipIconButton.Bottom + 4f, base.Width, 20f);
			_statusLbl.TextRenderer.Font = WidgetRules.Instance.ShadowFont;
			_statusLbl.TextRenderer.XmlFormatting = true;
			_statusLbl.TextRenderer.VAlignment = VAlignment.Middle;
			_statusLbl.TextRenderer.FontStyle = FontStyle.Bold;
			((CollectionBase<WidgetComponent>)base.Components).Add((WidgetComponent)new WidgetSingleChild<Label>((IRectProvider)this, _statusLbl));
			base.BeforeFrameInput += OnUpdateStatus;
			// Runs once immediately so the tile has text before its first frame of input.
			OnUpdateStatus(null, null);
		}

		/// <summary>
		/// Cost and available fuel stay 0 unless a destination is confirmed and the ship has
		/// drives, so the fuel shortage branch below can only fire in that case.
		/// </summary>
		private void OnUpdateStatus(object sender, EventArgs e)
		{
			// Once the ship has left the sim, both labels keep their last text.
			if (!_ship.ExistsInSim(_game.Sim))
			{
				return;
			}
			int fuelCost = 0;
			int availableFuel = 0;
			// With no confirmed destination the cost label's visibility and text are left as they
			// were.
			if (_game.DestinationMapNode.Confirmed != null)
			{
				if (_ship.Ftl.HasFtlDrives)
				{
					using TempList<MapNode> path = TempList<MapNode>.Alloc();
					_game.Map.Nodes.FindPathTo(_game.DestinationMapNode.Confirmed, path);
					// A path of fewer than two nodes gives a cost of 0 without calling the cost
					// method.
					fuelCost = ((path.Count >= 2) ? _ship.Ftl.GetTotalFtlMapJumpFuelCost(path) : 0);
					availableFuel = _ship.Ftl.GetTotalFuel();
					_costLbl.SelfActive = true;
					_costLbl.Text = fuelCost.ToXmlFuelCostAndAvailableString(availableFuel);
				}
				else
				{
					_costLbl.SelfActive = false;
				}
			}
			// The checks run in priority order: no drives or commands blocked, then fuel shortage,
			// then whether the displayed command is still a gate jump; otherwise the jump counts
			// as canceled.
			if (!_ship.Ftl.HasFtlDrives || !_ship.Commands.CanExecuteCommands)
			{
				_statusLbl.Text = Strings.GetText("Hud/FtlStatusNoFtl");
			}
			else if (fuelCost > availableFuel)
			{
				_statusLbl.Text = Strings.GetText("Hud/FtlStatusNeedFuel");
			}
			else if (_ship.Commands.CurDisplayedCommand is FtlGateJumpCommand)
			{
				if (_ship.Ftl.IsReadyToJump)
				{
					_statusLbl.Text = Strings.GetText("Hud/FtlStatusReady");
				}
				else
				{
					// Progress is truncated, not rounded: 0.456 gives 45.
					_statusLbl.Text = Strings.FormatText("Hud/FtlStatusPercentFmt", (int)(_ship.Ftl.FtlReadinessProgress * 100f));
				}
			}
			else
			{
				_statusLbl.Text = Strings.GetText("Hud/FtlStatusCanceled");
			}
		}

		/// <summary>
		/// With the append modifier held, the ship is added to the selection and the select sound
		/// is played here instead of by the selection call. Otherwise only this ship is selected
		/// and the camera focuses on it.
		/// </summary>
		private void OnShipLogoClicked(object sender, EventArgs e)
		{
			if (Inputs.Game.AppendSelection)
			{
				_game.Sim.PlayerInput.SelectShip(_ship, playSound: false);
				App.Audio.Play(_game.Sim.Rules.SimGui.ShipSelectSound, AudioGroups.Interface);
			}
			else
			{
				_game.Sim.PlayerInput.SelectSingleShip(_ship, playSound: true);
				_game.Sim.Camera.ViewController.FocusOn(_ship, false, false, false, true, Inputs.View.FocusCursorMode, true, false, true);
			}
		}
	}

	private readonly Button _jumpBtn;

	private readonly Label _waitingLbl;

	/// <summary>
	/// Maps each ship to its tile. While rendering, the keys match HumanPlayerSignificantShips;
	/// when not rendering, the dictionary is emptied.
	/// </summary>
	private readonly Dictionary<Ship, ShipStatus> _ships = new Dictionary<Ship, ShipStatus>();

	/// <summary>
	/// Last frame's all-ready result, so the ready sound plays only on the change from not all
	/// ready to all ready.
	/// </summary>
	private bool _wereAllShipsReadyToJump;

	public GameRoot Game { get; }

	public SimRoot Sim => Game.Sim;

	/// <summary>
	/// Starts inactive. It fills the game GUI bounds padded by the given borders, with a minimum
	/// height of 155. A 140-wide left column holds the jump button (70 high) and cancel button (30
	/// high), and the waiting label is docked at the bottom.
	/// </summary>
	public FtlJumpGui(GameRoot game, GameGui gameGui)
		: base(WidgetRules.Instance.FixedWindowBox)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		if (gameGui == null)
		{
			throw new ArgumentNullException("gameGui");
		}
		Game = game;
		base.SelfActive = false;
		base.Name = "FtlJumpGui";
		base.AnchorRect = AnchorPresets.TopCenter;
		base.Height = 155f;
		base.AutoSize.AutoWidthMode = AutoSizeMode.Fill;
		base.AutoSize.AutoHeightMode = AutoSizeMode.Fill;
		base.AutoSize.MinHeight = base.Height;
		base.AutoSize.Anchor = new Vector2(0.5f, 0f);
		base.AutoSize.Bounds = new PaddedRectProvider(gameGui.ScaledBoundsProvider, new Borders(150f, 0f, 150f, 0f));
		base.ResizeController.SelfActive = false;
		base.DragController.SelfActive = false;
		base.TitleBox.NineSlice.Flags = NineSliceFlags.None;
		base.CloseButton.SelfActive = false;
		base.TitleLabel.TextProvider = (ITextProvider)Strings.KeyString("Hud/FtlGuiTitle");
		base.TitleLabel.TextRenderer.OversizeMode = OversizeMode.FontSize;
		base.TitleLabel.AutoSize.AutoHeightMode = AutoSizeMode.Fill;
		base.TitleLabel.AutoSize.MinHeight = base.TitleBox.Height;
		base.TitleBox.AutoSize.AutoHeightMode = AutoSizeMode.Fill;
		base.TitleBox.AutoSize.MinHeight = base.TitleBox.Height;
		base.Children.BorderPadding = new Borders(0f, 0f, 0f, 10f);
		base.Children.ClipPadding = new Borders(10f, 0f, 10f, 0f);
		base.Children.WidgetPadding = new Vector2(10f, 10f);
		base.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
		_waitingLbl = new Label();
		_waitingLbl.TextRenderer.HAlignment = HAlignment.Center;
		_waitingLbl.TextRenderer.OversizeMode = OversizeMode.FontSize;
		_waitingLbl.AutoSize.AutoHeightMode = AutoSizeMode.Fill;
		_waitingLbl.AutoSize.HeightPadding = 10f;
		_waitingLbl.DockMode = DockMode.Bottom;
		base.DockedChildren.Add(_waitingLbl);
		LayoutBox layoutBox = new LayoutBox();
		layoutBox.DockMode = DockMode.Left;
		layoutBox.Width = 140f;
		layoutBox.NineSlice.Flags = NineSliceFlags.None;
		layoutBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		layoutBox.Children.BorderPadding = new Borders(0f, 0f, 10f, 10f);
		layoutBox.Children.WidgetPadding = new Vector2(10f, 10f);
		base.DockedChildren.Add(layoutBox);
		_jumpBtn = new Button();
		_jumpBtn.Height = 70f;
		_jumpBtn.ToolTips.TextProvider = (ITextProvider)Strings.KeyString("Hud/FtlDoJumpTip");
		_jumpBtn.Hotkey = Inputs.Game.DoFtlJump;
		_jumpBtn.StateNormalTextRenderer.XmlFormatting = true;
		_jumpBtn.StateHighlightedTextRenderer.XmlFormatting = true;
		_jumpBtn.StatePressedTextRenderer.XmlFormatting = true;
		_jumpBtn.StateDisabledTextRenderer.XmlFormatting = true;
		_jumpBtn.Clicked += OnJumpClicked;
		layoutBox.AddChild(_jumpBtn);
		Button button = new Button(WidgetRules.Instance.BadButton);
		button.Height = 30f;
		button.TextProvider = (ITextProvider)Strings.KeyString("Hud/FtlCancelJump");
		button.ToolTips.TextProvider = (ITextProvider)Strings.KeyString("Hud/FtlCancelJumpTip");
		button.Hotkey = Inputs.Game.CancelFtlJump;
		button.Clicked += OnCancelClicked;
		layoutBox.AddChild(button);
		// As the tween weight rises from 0 to 1, both influences drop from full to none. The
		// window fades in from transparent white and slides from 50 units up into place over 0.3
		// seconds, and reverses when hidden.
		base.Triggers.Add((IWidgetTrigger)new WidgetSelfActiveTweenTrigger((Widget widget, InfluencerWeightFunc weightFunc) =>
		{
			widget.Animator.AddActiveInfluencer((IAnimInfluencer)new ColorInfluencer(Color.TransparentWhite, () => 1f - weightFunc(), forceFullInfluence: true));
			widget.Animator.AddActiveInfluencer((IAnimInfluencer)new OffsetInfluencer(new Vector2(0f, -50f), () => 1f - weightFunc(), forceFullInfluence: true));
		})
		{
			InTime = 0.3f,
			OutTime = 0.3f,
			DontAnimateAtFull = true
		});
		base.RenderingActivated += OnRenderingActivated;
		base.BeforeFrameInput += OnUpdatingUIState;
		WidgetRules.AddBlur(this);
	}

	/// <summary>
	/// Each time rendering starts, a one-time callback given int.MaxValue as its order zeroes Left
	/// and Right.
	/// </summary>
	private void OnRenderingActivated(object sender, EventArgs e)
	{
		base.Root.AddOneTimePreInputOrDrawCallback(delegate
		{
			base.Left = 0f;
			base.Right = 0f;
		}, int.MaxValue);
	}

	/// <summary>
	/// Visible only when no node jump is running, the galaxy map is fully hidden, a destination is
	/// confirmed and any human player's significant ship is preparing a gate jump.
	/// </summary>
	private void OnUpdatingUIState(object sender, EventArgs e)
	{
		base.SelfActive = !Game.IsDoingNodeJump && Game.MapDisplayFactor <= 0f && Game.DestinationMapNode.Confirmed != null && Sim.Ships.HumanPlayerSignificantShips.Any((Ship s) => s.Ftl.IsPreparingToGateJump);
		if (!base.SelfActive)
		{
			return;
		}
		// Sits 10 units below the paused label when it shows, otherwise 10 below the game speed
		// bar.
		if (Game.Gui.PausedLabel.IsActive)
		{
			base.Y = Game.Gui.PausedLabel.Bottom + 10f;
		}
		else
		{
			base.Y = Game.Gui.GameSpeedBar.Bottom + 10f;
		}
		// Only the local player's ships that are already ready feed the fuel cost, and the map
		// reports through canGateJump whether the jump is possible.
		IEnumerable<Ship> source = from s in Sim.Ships.LocalPlayerSignificantShips
			where s.Ftl.IsReadyToJump
			select s;
		bool canGateJump = false;
		int fuelCost;
		if (Game.DestinationMapNode.Confirmed != null)
		{
			fuelCost = Game.Map.GetTotalFtlJumpFuelCost(source, Game.DestinationMapNode.Confirmed, out canGateJump, out var _);
		}
		else
		{
			fuelCost = 0;
		}
		// Enabled only when saving is not blocked, the local player has not already readied, the
		// map allows the gate jump and any human player's significant ship is ready.
		_jumpBtn.SelfInputActive = !Game.IsGameSavingBlocked && !Game.PlayersReadyToJump.Contains(Game.NetManager.LocalPlayerID) && canGateJump && Sim.Ships.HumanPlayerSignificantShips.Any((Ship s) => s.Ftl.IsReadyToJump);
		_jumpBtn.Text = Strings.FormatText("Hud/FtlDoJumpFmt", fuelCost.ToXmlFuelCostString(canGateJump));
		// The waiting label is shown only with more than one human player.
		_waitingLbl.SelfActive = Game.HumanPlayerCount > 1;
		if (_waitingLbl.SelfActive)
		{
			// With two humans and only the local player not ready, the count is 1 and the label
			// addresses the local player instead of showing a count.
			int notReadyCount = Game.HumanPlayersByID.Keys.Count((MessengerID id) => !Game.PlayersReadyToJump.Contains(id));
			if (notReadyCount == 1 && !Game.PlayersReadyToJump.Contains(Game.NetManager.LocalPlayerID))
			{
				_waitingLbl.Text = Strings.GetText("Hud/FtlWaitingYou");
			}
			else
			{
				_waitingLbl.Text = Strings.FormatText("Hud/FtlWaitingCountFmt", notReadyCount);
			}
		}
		// Not rendering, for example while faded out, drops every tile; they are rebuilt on the
		// next rendered frame.
		if (!base.IsRenderingActive)
		{
			foreach (ShipStatus status in _ships.Values)
			{
				base.Children.Remove(status);
			}
			_ships.Clear();
			return;
		}
		using TempHashSet<Ship> significantShips = TempHashSet<Ship>.Alloc();
		foreach (Ship humanPlayerSignificantShip in Sim.Ships.HumanPlayerSignificantShips)
		{
			significantShips.Add(humanPlayerSignificantShip);
		}
		using TempList<Ship> staleShips = TempList<Ship>.Alloc();
		foreach (Ship key in _ships.Keys)
		{
			if (!significantShips.Contains(key))
			{
				staleShips.Add(key);
			}
		}
		foreach (Ship ship in staleShips)
		{
			base.Children.Remove(_ships[ship]);
			_ships.Remove(ship);
		}
		foreach (Ship ship in significantShips)
		{
			if (!_ships.ContainsKey(ship))
			{
				ShipStatus shipStatus = new ShipStatus(Game, ship);
				base.Children.Add(shipStatus);
				_ships.Add(ship, shipStatus);
			}
		}
		// Passing true ignores ships whose displayed command is no longer a gate jump, so canceled
		// ships don't block the ready sound.
		bool allReady = AreAllShipsReadyToJump(onlyWithCommands: true);
		if (allReady && !Game.IsDoingNodeJump && _jumpBtn.SelfInputActive && !_wereAllShipsReadyToJump)
		{
			App.Audio.Play(Sim.Rules.SimGui.FtlReadySound, AudioGroups.Interface);
		}
		_wereAllShipsReadyToJump = allReady;
	}

	/// <summary>
	/// Async void event handler. The confirmation dialog is awaited only when some local ship is
	/// not ready, and choosing Cancel aborts. Otherwise the local player's readiness is enqueued as
	/// a multiplayer input.
	/// </summary>
	private async void OnJumpClicked(object sender, EventArgs e)
	{
		if (!AreAllShipsReadyToJump(onlyWithCommands: false) && await TwoButtonDialog.Show(Strings.GetText("Hud/FtlShipsNotReady")) == TwoButtonDialog.DialogResponse.Cancel)
		{
			return;
		}
		Game.NetManager.EnqueueInput(new MPReadyFtlJumpInput());
	}

	/// <summary>
	/// Clearing the destination is sent as a multiplayer input with a null node, and nothing is
	/// sent when no destination is confirmed.
	/// </summary>
	private void OnCancelClicked(object sender, EventArgs e)
	{
		if (Game.DestinationMapNode.Confirmed != null)
		{
			Game.NetManager.EnqueueInput(new MPSetDestinationMapNodeInput(null, false));
		}
	}

	/// <summary>
	/// Returns false with no confirmed destination. With no local significant ships, All returns
	/// true.
	/// </summary>
	private bool AreAllShipsReadyToJump(bool onlyWithCommands)
	{
		if (Game.DestinationMapNode.Confirmed == null)
		{
			return false;
		}
		if (onlyWithCommands)
		{
			return Sim.Ships.LocalPlayerSignificantShips.All((Ship s) => s.Ftl.IsReadyToJump || !(s.Commands.CurDisplayedCommand is FtlGateJumpCommand));
		}
		return Sim.Ships.LocalPlayerSignificantShips.All((Ship s) => s.Ftl.IsReadyToJump);
	}
}
