/*
 * Runs a single floating window per game for moving crew between two ships. The constructor builds
 * two ship selectors and a signed transfer widget. Each input tick, OnUpdatingUIState rebuilds the
 * sender and receiver lists and refreshes the widget bounds and button states. OpenWindow records
 * the window in a weak table keyed by the game, so a second call raises the existing window, and
 * unparenting clears that entry. A transfer click turns the widget delta into a direction and
 * amount. DoTransfer then picks the crew, selected crew first, and enqueues one network input that
 * sets their home ship.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Crew;
using Garvetix.Simulation;
using Halfling;
using static Halfling.App;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Dialogs;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Crew
{
	internal partial class CrewTransferWindow : WindowBox
	{
		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		public CrewGuiRules Rules => Game.Rules.GameGui.Crew;
		/// <summary>
		/// Keyed weakly by game, so only one window per game is tracked and the table entry does
		/// not keep the game alive.
		/// </summary>
		private static readonly ConditionalWeakTable<GameRoot, CrewTransferWindow> s_openWindows = new();
		private readonly SelectCrewState _selectCrewState;
		private readonly ShipSelector _ship1, _ship2;
		private readonly TransferWidget<object> _transfer;
		private readonly Button _doTransferBtn;
		private readonly Label _tooFarLbl;
		private readonly Button _resetBtn;

		private CrewTransferWindow(GameRoot game, SelectCrewState selectCrewState, Ship defaultShip, Ship defaultShip2 = null)
		{
			if (game == null)
			{
				throw new System.ArgumentNullException(nameof(game));
			}
			Game = game;
			_selectCrewState = selectCrewState;

			TitleTextProvider = Strings.KeyString("CrewTransfer/Title");
			Size = new Vector2(700, 268);
			ResizeController.SelfActive = false;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2(10);

			var main = new SimpleBox();
			main.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			main.DockMode = DockMode.Top;
			main.NineSlice.Flags = NineSliceFlags.NoBottom;
			main.Height = 71;
			main.Children.BorderPadding = new Borders(65, 10, 10, 10);

			DockedChildren.InsertAbove(TitleBox, main);

			_ship1 = new ShipSelector();
			_ship1.PercentileRect = new Rect(0, 0, 50, 100);
			_ship1.Right = -25;
			main.AddChild(_ship1);

			_ship2 = new ShipSelector();
			_ship2.PercentileRect = new Rect(50, 0, 50, 100);
			_ship2.Left = 25;
			main.AddChild(_ship2);

			var arrowLbl = new Label();
			arrowLbl.PercentileRect = new Rect(50, 0, 0, 100);
			arrowLbl.Left = -25;
			arrowLbl.Right = 25;
			arrowLbl.Text = "⇄";
			arrowLbl.TextRenderer.FontSize = 40;
			main.AddChild(arrowLbl);

			_transfer = new TransferWidget<object>(
				null,
				Strings.KeyString("CrewTransfer/Crew"),
				Rules.TransferCrewIcon,
				1, 10
			);
			// A positive delta moves crew from the first ship to the second. It is preloaded with
			// the size of the current crew selection.
			_transfer.Delta = _selectCrewState?.SelectedCrew.Count ?? 0;
			AddChild(_transfer);

			var bottom = new LayoutBox();
			bottom.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
			bottom.DockMode = DockMode.Bottom;
			bottom.AutoSize.AutoHeightMode = AutoSizeMode.Shrink;
			bottom.NineSlice.Flags = NineSliceFlags.NoTop;
			bottom.Children.BorderPadding = new Borders(10);
			bottom.Children.WidgetPadding = new Vector2(10);
			bottom.Children.LayoutAlgorithm = LayoutAlgorithms.CenterBottom;
			DockedChildren.InsertAbove(main, bottom);

			_doTransferBtn = new Button(WidgetRules.Instance.GoodButton);
			_doTransferBtn.Height = 50;
			_doTransferBtn.TextProvider = Strings.KeyString("CrewTransfer/InitiateTransfer");
			_doTransferBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			_doTransferBtn.AutoSize.WidthPadding = 40;
			_doTransferBtn.Clicked += OnDoTransferClicked;
			bottom.AddChild(_doTransferBtn);

			_tooFarLbl = new Label();
			_tooFarLbl.SelfActive = false;
			_tooFarLbl.Height = 50;
			_tooFarLbl.TextProvider = Strings.KeyString("CrewTransfer/ShipsTooFar");
			_tooFarLbl.TextRenderer.Color = WidgetRules.Instance.BadTextColor;
			_tooFarLbl.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			_tooFarLbl.AutoSize.WidthPadding = 40;
			bottom.AddChild(_tooFarLbl);

			_resetBtn = new Button();
			_resetBtn.Height = 50;
			_resetBtn.TextProvider = Strings.KeyString("CrewTransfer/Reset");
			_resetBtn.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
			_resetBtn.AutoSize.WidthPadding = 40;
			_resetBtn.Clicked += OnResetClicked;
			bottom.AddChild(_resetBtn);

			Parented += OnParented;
			Unparenting += OnUnparenting;
			this.BeforeInputWhileActive(OnUpdatingUIState);
			WidgetRules.AddDialogTweens(this);
			WidgetRules.AddBlur(this);

			// The first update runs before the defaults are assigned, so the selectors already
			// hold their lists. The defaults then replace its automatic pick, and a null default
			// is refilled with the first eligible ship on the next update.
			OnUpdatingUIState(null, null);
			_ship1.SelectedShip = defaultShip;
			_ship2.SelectedShip = defaultShip2;

			if (_selectCrewState != null)
			{
				// Only when a selection state exists do later crew selections retarget the delta
				// through OnCrewSelected.
				WeakEventHandler.Subscribe<SelectCrewState, CrewSoul>(_selectCrewState, nameof(SelectCrewState.CrewSelected), OnCrewSelected);
			}
		}

		public static void OpenWindow(GameRoot game, SelectCrewState selectCrewState, Ship defaultShip, Ship defaultShip2 = null)
		{
			if (game == null)
			{
				throw new System.ArgumentNullException(nameof(game));
			}

			// An existing window is raised and the new arguments, including the default ships, are
			// ignored.
			if (s_openWindows.TryGetValue(game, out var existingWindow))
			{
				game.Gui.FloatingWindows.Children.RaiseToFront(existingWindow);
				return;
			}

			var window = new CrewTransferWindow(game, selectCrewState, defaultShip, defaultShip2);
			game.Gui.FloatingWindows.AddChild(window);
			// CloseAny only deactivates the window. The actual removal happens here once rendering
			// stops, and that removal is what runs OnUnparenting to drop the table entry.
			window.SelfRenderingDeactivated += (_, _) => game.Gui.FloatingWindows.Children.Remove(window);
			s_openWindows.Add(game, window);
		}

		public static void CloseAny(GameRoot game)
		{
			if (game == null)
			{
				throw new System.ArgumentNullException(nameof(game));
			}

			if (s_openWindows.TryGetValue(game, out var w))
			{
				w.SelfActive = false;
			}
		}

		/// <summary>
		/// True once two distinct ships are found: one that can send, and one that can receive with
		/// no distance limit. A single ship valid for both roles alone gives false.
		/// </summary>
		public static bool HasValidShips(SimRoot sim)
		{
			if (sim == null)
			{
				throw new System.ArgumentNullException(nameof(sim));
			}

			Ship ship1 = null, ship2 = null;
			foreach (Ship ship in sim.Ships)
			{
				// The ship != ship2 check stops a ship already taken as receiver from also
				// becoming the sender.
				if (ship1 == null && ship != ship2 && IsValidSendShip(ship))
				{
					ship1 = ship;
				}
				if (ship2 == null && ship != ship1 && IsValidReceiveShip(ship, null))
				{
					ship2 = ship;
				}
				if (ship1 != null && ship2 != null)
				{
					return true;
				}
			}
			return false;
		}

		private void OnUpdatingUIState(object sender, System.EventArgs e)
		{
			using (var shipsPooled = TempList<Ship>.Alloc())
			{
				var ships = shipsPooled;
				GetEligibleSendShips(ships);
				// Senders are listed alphabetically by plain name, using the current culture.
				ships.Sort((s1, s2) => string.Compare(s1.Metadata.PlainShipName, s2.Metadata.PlainShipName, System.StringComparison.CurrentCulture));
				_ship1.Update(ships);
				// A user's existing choice is kept; the first eligible ship is taken only when
				// nothing is selected.
				if (_ship1.SelectedShip == null)
				{
					_ship1.SelectedShip = ships.FirstOrDefault();
				}
				_ship1.SelfInputActive = ships.Count > 0;
				Ship ship1 = _ship1.SelectedShip;

				ships.Clear();
				GetEligibleReceiveShips(ships, _ship1.SelectedShip);
				if (ship1 != null)
				{
					// Receivers are ordered nearest-first to the sender, so the default receiver
					// is the closest ship.
					ships.Sort((s1, s2) => s1.DetWorldBoundingCircle.DistanceTo(ship1.DetWorldBoundingCircle).CompareTo(s2.DetWorldBoundingCircle.DistanceTo(ship1.DetWorldBoundingCircle)));
				}
				else
				{
					ships.Sort((s1, s2) => string.Compare(s1.Metadata.PlainShipName, s2.Metadata.PlainShipName, System.StringComparison.CurrentCulture));
				}
				_ship2.Update(ships);
				if (_ship2.SelectedShip == null)
				{
					_ship2.SelectedShip = ships.FirstOrDefault();
				}
				_ship2.SelfInputActive = ships.Count > 0;
				Ship ship2 = _ship2.SelectedShip;

				// For each ship the widget gets its assigned crew count, the same count only if
				// the local player can issue crew commands on it (else 0), the count again, and
				// its capacity when receiving from the other ship. A missing ship passes zeros.
				_transfer.Update(
					ship1?.Crew.Assigned.Count ?? 0,
					ship1?.Commands.CanExecuteCrewCommandsFromLocalPlayer ?? false ? (ship1.Crew.Assigned.Count) : 0,
					ship1?.Crew.Assigned.Count ?? 0,
					ship1 != null ? GetCrewCapacityWithCrewLimitWhenReceivingFrom(ship1, ship2) : 0,
					ship2?.Crew.Assigned.Count ?? 0,
					ship2?.Commands.CanExecuteCrewCommandsFromLocalPlayer ?? false ? (ship2.Crew.Assigned.Count) : 0,
					ship2?.Crew.Assigned.Count ?? 0,
					ship2 != null ? GetCrewCapacityWithCrewLimitWhenReceivingFrom(ship2, ship1) : 0,
					0, int.MaxValue
				);
				_transfer.SelfInputActive = ship1 != null && ship2 != null;

				// The button shows when either ship is missing or the two are within the warning
				// distance. Otherwise the too-far label takes its place.
				_doTransferBtn.SelfActive = ship1 == null || ship2 == null || (ship1.DetWorldBoundingCircle.DistanceTo(ship2.DetWorldBoundingCircle) <= GameApp.Rules.Crew.LoseHomeShipWarningDistance);
				// Clickable only with a nonzero delta and both ships chosen.
				_doTransferBtn.SelfInputActive = _transfer.Delta != 0 && ship1 != null && ship2 != null;
				_tooFarLbl.SelfActive = ! _doTransferBtn.SelfActive;
				_resetBtn.SelfInputActive = _transfer.Delta != 0;
			}
		}

		private void GetEligibleSendShips(ICollection<Ship> ships)
		{
			foreach (Ship ship in Sim.Ships)
			{
				if (IsValidSendShip(ship))
				{
					ships.Add(ship);
				}
			}
		}

		private void GetEligibleReceiveShips(ICollection<Ship> ships, Ship selected)
		{
			foreach (Ship ship in Sim.Ships)
			{
				if (ship != selected && IsValidReceiveShip(ship, selected))
				{
					ships.Add(ship);
				}
			}
		}

		/// <summary>
		/// A sender must be commandable by the local player, in sight, and have at least one
		/// assigned crew member.
		/// </summary>
		private static bool IsValidSendShip(Ship ship)
		{
			return ship.Commands.CanExecuteCrewCommandsFromLocalPlayer && ship.IsWithinSightOfLocalPlayer && ship.Crew.Assigned.Count > 0;
		}

		private static bool IsValidReceiveShip(Ship ship, Ship selected)
		{
			// With a sender given, the receiver must lie within the warning distance of it.
			if (selected != null && !(ship.DetWorldBoundingCircle.DistanceTo(selected.DetWorldBoundingCircle) <= GameApp.Rules.Crew.LoseHomeShipWarningDistance))
			{
				return false;
			}
			// Accepted if the local player commands it, is allied with it, or it is junk whose
			// assigned crew all belong to the local player. Junk with no crew passes, because All
			// is true on an empty set.
			if (!ship.Commands.CanExecuteCrewCommandsFromLocalPlayer && !ship.IsAlliesWithLocalPlayer
				&& !(ship.IsJunk && ship.Crew.Assigned.All(c => c.PlayerIndex == ship.Game.LocalPlayerIndex)))
			{
				return false;
			}
			if (!ship.IsWithinSightOfLocalPlayer)
			{
				return false;
			}
			// Finally requires a positive capacity, computed against the sender's owner.
			return GetCrewCapacityWithCrewLimitWhenReceivingFrom(ship, selected) > 0;
		}

		private void OnUnparenting(object sender, ParentEventArgs e)
		{
			// Dropping the table entry lets the next OpenWindow build a fresh window.
			BoundsProvider = null;
			s_openWindows.Remove(Game);
		}

		private void OnDoTransferClicked(object sender, System.EventArgs e)
		{
			if (_ship1.SelectedShip == null || _ship2.SelectedShip == null) return;
			bool success;
			// The sign of the delta picks the direction. For example, a delta of -3 moves 3 crew
			// from the second ship to the first.
			if (_transfer.Delta > 0)
			{
				success = DoTransfer(_ship1.SelectedShip, _ship2.SelectedShip, _transfer.Delta);
			}
			else if (_transfer.Delta < 0)
			{
				success = DoTransfer(_ship2.SelectedShip, _ship1.SelectedShip, -_transfer.Delta);
			}
			else
			{
				success = true;
			}
			if (success)
			{
				App.Audio.Play(Rules.AssignToSquadSound, AudioGroups.Interface);
			}
			else
			{
				App.Audio.Play(GameApp.Rules.Game.GameGui.ErrorSound, AudioGroups.Interface);
				OneButtonDialog.Show(Strings.GetText("CrewTransfer/Failure"));
			}
			// The delta is cleared whether or not the transfer succeeded.
			OnResetClicked(null, null);
		}

		private bool DoTransfer(Ship fromShip, Ship toShip, int amount)
		{
			// Crew not in ShipCrew form pass. Crew in ShipCrew form must stand in a cell connected
			// to an airlock.
			static bool CanReachAirlock(CrewSoul c)
			{
				return c.Form is not ShipCrew s || Airlock.HasContiguousWith(s.CurrentPart, s.CurrentCell);
			}
			// Sorts ascending by job priority. Crew with no job count as int.MinValue, so they are
			// taken first.
			int _CompareCrew(CrewSoul c1, CrewSoul c2)
			{
				int priority1 = c1.Job?.GetPriority(c1) ?? int.MinValue;
				int priority2 = c2.Job?.GetPriority(c2) ?? int.MinValue;
				return priority1.CompareTo(priority2);
			}
			// Both ships need an airlock; otherwise the transfer fails with nothing enqueued.
			if (!Airlock.HasOnShip(fromShip) || !Airlock.HasOnShip(toShip))
			{
				return false;
			}
			// Unselected crew may be taken only when the request exceeds the selected crew living
			// on the sender. For example, 2 selected crew and an amount of 5 allows up to 3 more
			// from the rest. Selected crew that cannot reach an airlock still count here.
			bool allowDrastic = amount > (_selectCrewState?.SelectedCrew.Count(c => c.HomeShip == fromShip) ?? 0);
			var crewToTransfer = new List<CrewSoul>();
			if (_selectCrewState != null)
			{
				var crew = new List<CrewSoul>(_selectCrewState.SelectedCrew.Where(c => c.HomeShip == fromShip && CanReachAirlock(c)));
				crew.Sort(_CompareCrew);
				// Takes from the front of the sorted list until the amount is met or the list runs
				// out.
				for (; amount > 0 && crew.Count > 0; --amount)
				{
					CrewSoul crew2 = crew[0];
					crew.RemoveAt(0);
					crewToTransfer.Add(crew2);
				}
			}
			if (amount > 0 && allowDrastic)
			{
				// The fallback pool is the sender's assigned crew who are not selected and can
				// reach an airlock.
				var crew =
					new List<CrewSoul>(
						from c in fromShip.Crew.Assigned
						where (_selectCrewState == null || !_selectCrewState.SelectedCrew.Contains(c)) && CanReachAirlock(c)
						select c
					);
				crew.Sort(_CompareCrew);
				for (; amount > 0 && crew.Count > 0; --amount)
				{
					CrewSoul crew2 = crew[0];
					crew.RemoveAt(0);
					crewToTransfer.Add(crew2);
				}
			}
			// All chosen crew go in one input, even if fewer than requested were found.
			if (crewToTransfer.Count > 0)
			{
				Game.NetManager.EnqueueInput(new MPSetCrewHomeShipInput(crewToTransfer, toShip));
			}
			// Reports success only when every requested crew member was found. A partial transfer
			// is still enqueued but returns false.
			return amount == 0;
		}

		private void OnResetClicked(object sender, System.EventArgs e)
		{
			_transfer.Delta = 0;
		}

		/// <summary>
		/// Selecting a crew member whose home is one of the two ships sets the delta to the whole
		/// selection size. The sign depends on which side that ship is; crew on other ships are
		/// ignored.
		/// </summary>
		private void OnCrewSelected(object sender, CrewSoul c)
		{
			if (_ship1.SelectedShip == c.HomeShip)
			{
				_transfer.Delta = _selectCrewState.SelectedCrew.Count;
			}
			else if (_ship2.SelectedShip == c.HomeShip)
			{
				_transfer.Delta = -_selectCrewState.SelectedCrew.Count;
			}
		}

		/// <summary>
		/// Capacity is the assigned crew plus the remaining room. When the sender has a different
		/// owner, the remaining room is capped by the mode's extra-crew limit. For example, 4
		/// assigned, 6 remaining and a limit of 2 gives 6. A null sender counts as the same owner.
		/// </summary>
		private static int GetCrewCapacityWithCrewLimitWhenReceivingFrom(Ship ship, Ship fromShip)
		{
			int remainingCapacity = ship.Crew.RemainingCrewCapacity;
			int fromPlayerIndex = fromShip?.Metadata.PlayerIndex ?? ship.Metadata.PlayerIndex;
			if (fromPlayerIndex == ship.Metadata.PlayerIndex)
			{
				return ship.Crew.Assigned.Count + remainingCapacity;
			}
			int crewLimit = ship.Sim.Mode.GetMaxAdditionalPlayerCrew(ship.Metadata.PlayerIndex);
			return ship.Crew.Assigned.Count + System.Math.Min(remainingCapacity, crewLimit);
		}
	}
}
