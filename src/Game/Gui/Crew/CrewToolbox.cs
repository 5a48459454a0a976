using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui.Crew
{
	/// <summary>
	/// Window of the crew of the selected ship, by squad: each squad (role) with its colour, its
	/// name, which can be edited, and how many crew it has of how many places. Squads can be added
	/// and removed. In squad assignment mode, clicking crew quarters picks them (and puts them in
	/// the chosen squad), and clicking other parts makes the picked quarters' crew man them or stop
	/// manning them (a part that crew cannot man is refused). Crew members can also be picked and
	/// moved to another ship in the crew transfer window. It closes when the selection changes or
	/// the ship can no longer be given crew commands.
	/// </summary>
	internal class CrewToolbox : WindowBox, IShipToolbox
	{
		private readonly Dictionary<int, SquadRow> _rows = new Dictionary<int, SquadRow>();
		private readonly ToggledImageButton _assignBtn;
		private readonly ToggledImageButton _selectCrewBtn;
		private readonly ImageButton _removeSquadBtn;
		private readonly SelectCrewState _selectCrewState;
		private Ship _ship;
		private int? _selectedRoleID;

		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		public CrewGuiRules Rules => Game.Rules.GameGui.Crew;

		/// <summary>
		/// True while squad assignment mode is on.
		/// </summary>
		public bool IsInTargetMode => _assignBtn.IsSelected && SelfActive;

		Widget IShipToolbox.PrimaryWidget => this;
		bool IShipToolbox.ShowShipCardWhenVisible => true;

		public CrewToolbox(GameRoot game, GameGui gameGui) : base(WidgetRules.Instance.FixedWindowBox)
		{
			Game = game ?? throw new ArgumentNullException(nameof(game));
			if (gameGui == null)
				throw new ArgumentNullException(nameof(gameGui));

			TitleTextProvider = Strings.KeyString("CrewBox/Title");
			AnchorRect = AnchorPresets.BottomLeft;
			X = 10;
			Width = 450;
			Height = 300;
			Y = -129 - Height;
			ResizeController.SelfActive = false;
			DragController.SelfActive = false;
			RaiseController.SelfActive = false;
			ScrollBarController.ShowVertical = ScrollBarShowMode.SizeBased;
			ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
			CloseButton.Hotkey = Inputs.Crew.OpenClose;
			ToolTipDisplay = gameGui.ToolTipLabelAbove;
			base.SelfActive = false;

			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2(6);

			var buttons = new LayoutBox();
			buttons.NineSlice.Flags = NineSliceFlags.None;
			buttons.DockMode = DockMode.Bottom;
			buttons.Height = 60;
			buttons.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
			buttons.Children.BorderPadding = new Borders(10, 0, 10, 10);
			buttons.Children.WidgetPadding = new Vector2(10);
			DockedChildren.Add(buttons);

			var addSquadBtn = new ImageButton(Rules.AddSquadIcon, ShipGui.SHIP_COMMAND_BUTTON);
			addSquadBtn.ToolTips.TextProvider = Strings.KeyString("CrewBox/AddSquadTip");
			addSquadBtn.Clicked += OnAddSquadClicked;
			buttons.AddChild(addSquadBtn);

			_removeSquadBtn = new ImageButton(Rules.RemoveSquadIcon, ShipGui.SHIP_COMMAND_BUTTON);
			_removeSquadBtn.ToolTips.TextProvider = Strings.KeyString("CrewBox/RemoveSquadTip");
			_removeSquadBtn.Clicked += OnRemoveSquadClicked;
			_removeSquadBtn.Hotkey = Inputs.Crew.RemoveSelected;
			buttons.AddChild(_removeSquadBtn);

			_assignBtn = new ToggledImageButton(Rules.AssignSquadsIcon, ShipGui.SHIP_COMMAND_SWITCH);
			_assignBtn.ToolTips.TextProvider = Strings.KeyString("CrewBox/AssignSquadsTip");
			_assignBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			_assignBtn.SelectionController.EnableDeselect = true;
			_assignBtn.SelectionController.DeselectWhenDeactivated = true;
			_assignBtn.Hotkey = Inputs.Crew.TargetTool;
			buttons.AddChild(_assignBtn);
			gameGui.SelectionStates.Add(_assignBtn, new CrewAssignState(this));

			_selectCrewBtn = new ToggledImageButton(Rules.TransferCrewIcon, ShipGui.SHIP_COMMAND_SWITCH);
			_selectCrewBtn.ToolTips.TextProvider = Strings.KeyString("CrewBox/TransferCrewTip");
			_selectCrewBtn.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			_selectCrewBtn.SelectionController.EnableDeselect = true;
			_selectCrewBtn.SelectionController.DeselectWhenDeactivated = true;
			buttons.AddChild(_selectCrewBtn);
			_selectCrewState = new SelectCrewState(game);
			gameGui.SelectionStates.Add(_selectCrewBtn, _selectCrewState);
			// Picking crew opens the transfer window, which follows the picked crew from then on.
			_selectCrewBtn.Selected += (_, _) => CrewTransferWindow.OpenWindow(Game, _selectCrewState, _ship);

			WidgetRules.AddDialogTweens(this);
			WidgetRules.AddBlur(this);

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
		}

		private void OnSelfActivated(object sender, EventArgs e)
		{
			_ship = Sim.PlayerInput.GetSingleSelectedShip();
			// The view turns with the ship (while it is over the ship, as a ship's frame of rotation holds).
			if (Settings.CrewAutoRotate && _ship != null)
				Sim.Camera.ViewController.SetFrameOfRotation(_ship);
			_selectedRoleID = null;
			BeforeFrameInput += OnUpdatingUIState;
		}

		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			BeforeFrameInput -= OnUpdatingUIState;
			_assignBtn.IsSelected = false;
			_selectCrewBtn.IsSelected = false;
			_ship = null;
			Children.Clear();
			_rows.Clear();
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			if (Sim.PlayerInput.GetSingleSelectedShip() != _ship || _ship == null ||
				!(_ship.Commands.CanExecuteCrewCommandsFromLocalPlayer || _ship.IsConstructionLegal))
			{
				SelfActive = false;
				return;
			}

			// Select all, while crew are being picked, picks the whole crew of the ship.
			if (Inputs.Crew.SelectAll.WasPressed && _selectCrewBtn.IsSelected)
				_selectCrewState.SelectAll(_ship);

			bool canCommand = _ship.Commands.CanExecuteCrewCommandsFromLocalPlayer;
			IReadOnlyList<CrewSource> sources = CrewSource.GetAllOnShip(_ship);
			var keep = new HashSet<int>();
			foreach (Role role in _ship.Roles)
			{
				keep.Add(role.ID);
				if (!_rows.TryGetValue(role.ID, out SquadRow row))
				{
					row = new SquadRow(this, role.ID);
					_rows.Add(role.ID, row);
					AddChild(row);
				}
				int crew = 0, places = 0;
				foreach (CrewSource source in sources)
				{
					if (source.Role == role)
					{
						crew += source.AssignedCrew.Count;
						places += source.Rules.Crew;
					}
				}
				row.Update(role, crew, places, role.ID == _selectedRoleID, canCommand);
			}
			foreach (int id in _rows.Keys.Where(id => !keep.Contains(id)).ToList())
			{
				Children.Remove(_rows[id]);
				_rows.Remove(id);
				if (_selectedRoleID == id)
					_selectedRoleID = null;
			}

			// A ship keeps at least one squad.
			_removeSquadBtn.SelfInputActive = canCommand && _selectedRoleID != null && _ship.Roles.Count > 1;
			_assignBtn.SelfInputActive = canCommand;
			_selectCrewBtn.SelfInputActive = CrewTransferWindow.HasValidShips(Sim);
		}

		private void SendRoleUpdate(Action<RoleUpdateInfo> change)
		{
			using (var rui = RoleUpdateInfo.Alloc(_ship))
			{
				change(rui);
				if (rui.HasModifications)
				{
					Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
					App.Audio.Play(Rules.AssignToSquadSound, AudioGroups.Interface);
				}
			}
		}

		private void OnAddSquadClicked(object sender, EventArgs e)
		{
			string name = Strings.FormatText("CrewBox/NewSquadFmt", _ship.Roles.Count + 1);
			Color color = Color.FromHSV(App.Rand.Single(0f, 360f), 0.6f, 0.9f);
			SendRoleUpdate(rui => rui.AddRole(name, color, App.Rand));
		}

		private void OnRemoveSquadClicked(object sender, EventArgs e)
		{
			Role role = _selectedRoleID is int id ? _ship.Roles.GetRoleByID(id) : null;
			if (role == null)
				return;
			SendRoleUpdate(rui => rui.RemoveRole(role));
			_selectedRoleID = null;
		}

		/// <summary>
		/// One squad: colour, editable name, and its crew against its places.
		/// </summary>
		private class SquadRow : SimpleBox
		{
			private readonly CrewToolbox _toolbox;
			private readonly int _roleID;
			private readonly ListItem _selectItem;
			private readonly TextEditField _nameField;
			private readonly Label _countLbl;

			public SquadRow(CrewToolbox toolbox, int roleID)
			{
				_toolbox = toolbox;
				_roleID = roleID;
				Height = 32;
				NineSlice.Flags = NineSliceFlags.None;

				_selectItem = new ListItem();
				_selectItem.PercentileRect = new Rect(0, 0, 100, 100);
				_selectItem.Clicked += (_, _) => _toolbox._selectedRoleID = _roleID;
				AddChild(_selectItem);

				_nameField = new TextEditField();
				_nameField.PercentileRect = new Rect(0, 0, 60, 100);
				_nameField.Left = 8;
				_nameField.FocusController.Defocused += OnNameDefocused;
				AddChild(_nameField);

				_countLbl = new Label();
				_countLbl.TextRenderer.HAlignment = HAlignment.Right;
				_countLbl.PercentileRect = new Rect(60, 0, 40, 100);
				_countLbl.Right = -8;
				AddChild(_countLbl);
			}

			public void Update(Role role, int crew, int places, bool isSelected, bool canCommand)
			{
				_selectItem.IsSelected = isSelected;
				_selectItem.StateNormalNineSlice.Color = role.Color.Displayed;
				if (!_nameField.FocusController.IsFocused)
					_nameField.Text = role.Name;
				_nameField.SelfInputActive = canCommand;
				_countLbl.Text = Strings.FormatText("CrewBox/SquadCrewFmt", crew, places);
			}

			private void OnNameDefocused(object sender, EventArgs e)
			{
				Role role = _toolbox._ship?.Roles.GetRoleByID(_roleID);
				string name = _nameField.Text.Trim();
				if (role == null || name.Length == 0 || name == role.Name)
					return;
				_toolbox.SendRoleUpdate(rui => rui.SetRoleName(role, name));
			}
		}

		/// <summary>
		/// Squad assignment mode: picks crew quarters, puts them in the chosen squad, and sets the
		/// parts their crew man.
		/// </summary>
		private class CrewAssignState : BaseSelectionState
		{
			private readonly CrewToolbox _toolbox;
			private CrewSource _source;

			public override bool ClearOnRightClick => true;

			public CrewAssignState(CrewToolbox toolbox) : base(toolbox.Game)
			{
				_toolbox = toolbox;
			}

			public override void OnDeselected()
			{
				_source = null;
			}

			public override bool TryReset()
			{
				if (_source == null)
					return false;
				_source = null;
				return true;
			}

			public override void Input()
			{
				Ship ship = _toolbox._ship;
				if (ship == null || !Inputs.General.UIClick.WasReleased)
					return;
				Part part = Sim.PlayerInput.GetPartUnderCursor(ship);
				if (part == null)
					return;
				CrewSource clickedSource = CrewSource.GetOnPart(part);
				if (clickedSource != null)
				{
					_source = clickedSource;
					Role role = _toolbox._selectedRoleID is int id ? ship.Roles.GetRoleByID(id) : null;
					if (role != null)
						_toolbox.SendRoleUpdate(rui => rui.SetCrewSourceRole(clickedSource, role));
					return;
				}
				if (_source == null || !part.Rules.CanBeCrewSourceTarget)
				{
					PlayErrorSound();
					return;
				}
				CrewSource source = _source;
				if (source.IsTargetingPart(part))
					_toolbox.SendRoleUpdate(rui => rui.RemoveTarget(source, part));
				else
					_toolbox.SendRoleUpdate(rui => rui.AddTarget(source, part));
			}

			public override void DrawOverlay()
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				// The settings may show the other crew quarters' squads and targets too, fainter.
				if (Settings.ShowUnselectedCrewAssignment)
				{
					foreach (CrewSource source in CrewSource.GetAllOnShip(ship))
					{
						if (source != _source)
							DrawAssignment(source, 0.4f);
					}
				}
				if (_source != null && _source.Ship == ship)
					DrawAssignment(_source, 1f);
			}

			/// <summary>
			/// The crew quarters in their squad's colour, and the parts their crew man.
			/// </summary>
			private static void DrawAssignment(CrewSource source, float alpha)
			{
				Color color = source.Role.Color.Displayed;
				color = new Color(color.R, color.G, color.B, color.A * alpha);
				Color fill = new Color(color.R, color.G, color.B, color.A * 0.25f);
				Part sourcePart = source.Part;
				DrawRect(Rect.CenteredOn(sourcePart.WorldCenter, sourcePart.WorldSize), color, fill);
				// A source that targets no part has no targets collection.
				if (source.TargetedParts == null)
					return;
				App.Graphics.SetToMaterial();
				foreach (Part target in source.TargetedParts)
				{
					DrawRect(Rect.CenteredOn(target.WorldCenter, target.WorldSize), color, Color.Zero);
					App.Graphics.Draw(new Seg(sourcePart.WorldCenter, target.WorldCenter, color));
				}
			}
		}
	}
}
