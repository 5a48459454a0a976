using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Resources
{
	/// <summary>
	/// Window of the resources of the selected ship: one row per resource type with what the ship
	/// holds against its room for it, and a switch of whether its crew may take that type in.
	/// Picking a row takes up the tool that sets cargo hold tiles to that type; the clear tool
	/// clears their type, the move tool has the crew move resources between tiles or eject them,
	/// and the supply tool switches storages' supply. From it the resource transfer window and the
	/// resource limits window are opened. It closes when the selection changes or the ship can no
	/// longer be given crew commands.
	/// </summary>
	internal class ResourcesToolbox : WindowBox, IShipToolbox
	{
		private readonly Dictionary<ID<ResourceRules>, ResourceRow> _rows = new Dictionary<ID<ResourceRules>, ResourceRow>();
		private readonly ImageButton _transferBtn;
		private readonly List<ImageListItem> _toolItems = new List<ImageListItem>();
		private Ship _ship;

		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		public ResourceGuiRules Rules => Game.Rules.GameGui.Resources;

		Widget IShipToolbox.PrimaryWidget => this;
		bool IShipToolbox.ShowShipCardWhenVisible => true;

		public ResourcesToolbox(GameRoot game, GameGui gameGui) : base(WidgetRules.Instance.FixedWindowBox)
		{
			Game = game ?? throw new ArgumentNullException(nameof(game));
			if (gameGui == null)
				throw new ArgumentNullException(nameof(gameGui));

			TitleTextProvider = Strings.KeyString("ResourcesBox/Title");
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
			CloseButton.Hotkey = Inputs.Resources.OpenClose;
			ToolTipDisplay = gameGui.ToolTipLabelAbove;
			base.SelfActive = false;

			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2(6);

			var buttons = new LayoutBox();
			buttons.NineSlice.Flags = NineSliceFlags.None;
			buttons.DockMode = DockMode.Bottom;
			buttons.Height = 50;
			buttons.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
			buttons.Children.BorderPadding = new Borders(10, 0, 10, 10);
			buttons.Children.WidgetPadding = new Vector2(10);
			DockedChildren.Add(buttons);

			_transferBtn = new ImageButton(Rules.TransferResourcesIcon);
			_transferBtn.TextProvider = Strings.KeyString("ResourcesBox/Transfer");
			_transferBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/TransferTip");
			_transferBtn.AutoSize.AutoWidthMode = AutoSizeMode.Immediate;
			_transferBtn.AutoSize.WidthPadding = 20;
			_transferBtn.Clicked += (_, _) => ResourceTransferWindow.OpenWindow(Game, _ship);
			buttons.AddChild(_transferBtn);

			var limitsBtn = new ImageButton(Rules.ResourceLimitsIcon);
			limitsBtn.TextProvider = Strings.KeyString("ResourcesBox/SetResourceLimits");
			limitsBtn.AutoSize.AutoWidthMode = AutoSizeMode.Immediate;
			limitsBtn.AutoSize.WidthPadding = 20;
			limitsBtn.Clicked += (_, _) => ShowResourceLimitsWindow();
			buttons.AddChild(limitsBtn);

			AddToolItem(buttons, gameGui, "ResourcesBox/ClearTool", Inputs.Resources.ClearTool, new SetResourceTypeState(this, null));
			AddToolItem(buttons, gameGui, "ResourcesBox/GrabTool", Inputs.Resources.GrabTool, new GrabResourcesState(this));
			AddToolItem(buttons, gameGui, "ResourcesBox/SupplyTool", Inputs.Resources.SupplyTool, new SupplyToolState(this));

			WidgetRules.AddDialogTweens(this);
			WidgetRules.AddBlur(this);

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
		}

		/// <summary>
		/// Adds the button of a tool: its text under the string key, its tip under the key with Tip
		/// after it, and its hotkey.
		/// </summary>
		private void AddToolItem(LayoutBox buttons, GameGui gameGui, string key, CustomInput hotkey, BaseSelectionState state)
		{
			var item = new ImageListItem(Rules.ToolIcon);
			item.TextProvider = Strings.KeyString(key);
			item.ToolTips.TextProvider = Strings.KeyString(key + "Tip");
			item.AutoSize.AutoWidthMode = AutoSizeMode.Immediate;
			item.AutoSize.WidthPadding = 20;
			item.Hotkey = hotkey;
			item.SelectionController.SelectionManager = gameGui.StateSelectionManager;
			item.SelectionController.EnableDeselect = true;
			item.SelectionController.DeselectWhenDeactivated = true;
			buttons.AddChild(item);
			gameGui.SelectionStates.Add(item, state);
			_toolItems.Add(item);
		}

		/// <summary>
		/// Opens the window where the limits the ships keep of each resource are set.
		/// </summary>
		public void ShowResourceLimitsWindow()
		{
			ResourceLimitsWindow.OpenWindow(Game);
		}

		private void OnSelfActivated(object sender, EventArgs e)
		{
			_ship = Sim.PlayerInput.GetSingleSelectedShip();
			// The view turns with the ship (while it is over the ship, as a ship's frame of rotation holds).
			if (Settings.ResourcesAutoRotate && _ship != null)
				Sim.Camera.ViewController.SetFrameOfRotation(_ship);
			BeforeFrameInput += OnUpdatingUIState;
		}

		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			BeforeFrameInput -= OnUpdatingUIState;
			foreach (ImageListItem item in _toolItems)
				item.IsSelected = false;
			_ship = null;
			foreach (ResourceRow row in _rows.Values)
				RemoveRow(row);
			Children.Clear();
			_rows.Clear();
		}

		/// <summary>
		/// Takes the row out of the toolbox; leaving the row leaves its tool.
		/// </summary>
		private void RemoveRow(ResourceRow row)
		{
			row.ToolItem.IsSelected = false;
			Game.Gui.SelectionStates.Remove(row.ToolItem);
			Children.Remove(row);
		}

		/// <summary>
		/// Sends an edit of the ship's resources, registered in its resources history, with the
		/// edit's sound.
		/// </summary>
		private void SendUpdate(ResourcesUpdateInfo rui)
		{
			Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(rui));
			_ship.ResourcesHistory.RegisterUpdate(rui);
			_ship.Metadata.HasUnsavedChanges = true;
			App.Audio.Play(Rules.SetResourceTypeSound, AudioGroups.Interface);
		}

		/// <summary>
		/// The cargo hold tile of the ship under the cursor; null when the cursor is on none.
		/// </summary>
		private static FlexResourceGrid.ResourceTile GetTileUnderCursor(Ship ship, SimRoot sim)
		{
			IntVector2 cell = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(sim.WorldMouseLoc));
			Part part = ship.Parts[cell];
			if (part == null)
				return null;
			FlexResourceGrid.ResourceTile tile = null;
			foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnPart(part))
				tile ??= grid.GetShipCellTile(cell);
			return tile;
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			if (Sim.PlayerInput.GetSingleSelectedShip() != _ship || _ship == null ||
				!(_ship.Commands.CanExecuteCrewCommandsFromLocalPlayer || _ship.IsConstructionLegal))
			{
				SelfActive = false;
				return;
			}
			if (Inputs.Design.Undo.WasPressed && _ship.ResourcesHistory.HasUndo)
				_ship.ResourcesHistory.PerformUndo();
			else if (Inputs.Design.Redo.WasPressed && _ship.ResourcesHistory.HasRedo)
				_ship.ResourcesHistory.PerformRedo();

			_transferBtn.SelfInputActive = ResourceTransferWindow.HasValidShips(Sim);
			foreach (ImageListItem item in _toolItems)
				item.SelfInputActive = _ship.Commands.CanExecuteCrewCommandsFromLocalPlayer;
			foreach (ResourceRules resource in GameApp.Rules.Resources)
			{
				int stored = _ship.Resources.GetResourceTotal(resource.ID);
				int capacity = _ship.Resources.GetCapacityTotal(resource.ID);
				// Without the setting, only the types the ship holds or has room for are listed.
				bool show = Settings.ShowAllResourceTypes || stored > 0 || capacity > 0;
				if (!show)
				{
					if (_rows.Remove(resource.ID, out ResourceRow old))
						RemoveRow(old);
					continue;
				}
				if (!_rows.TryGetValue(resource.ID, out ResourceRow row))
				{
					row = new ResourceRow(this, resource);
					_rows.Add(resource.ID, row);
					AddChild(row);
				}
				row.Update(stored, capacity);
			}
		}

		/// <summary>
		/// One resource type: icon and counts, and the switch of whether it is taken in. Picking the
		/// row takes up the tool that sets tiles to its type.
		/// </summary>
		private class ResourceRow : SimpleBox
		{
			private readonly ResourcesToolbox _toolbox;
			private readonly ResourceRules _resource;
			private readonly Label _countLbl;
			private readonly ToggleButton _allowedToggle;

			public ListItem ToolItem { get; }

			public ResourceRow(ResourcesToolbox toolbox, ResourceRules resource)
			{
				_toolbox = toolbox;
				_resource = resource;
				Height = 32;
				NineSlice.Flags = NineSliceFlags.None;

				ToolItem = new ListItem();
				ToolItem.PercentileRect = new Rect(0, 0, 100, 100);
				ToolItem.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/SetResourceTypeTip");
				ToolItem.SelectionController.SelectionManager = toolbox.Game.Gui.StateSelectionManager;
				ToolItem.SelectionController.EnableDeselect = true;
				ToolItem.SelectionController.DeselectWhenDeactivated = true;
				AddChild(ToolItem);
				toolbox.Game.Gui.SelectionStates.Add(ToolItem, new SetResourceTypeState(toolbox, resource.ID));

				var icon = new Image(resource.Icon);
				icon.Rect = new Rect(0, 0, 32, 32);
				icon.ToolTips.TextProvider = resource.NameKey;
				AddChild(icon);

				var nameLbl = new Label();
				nameLbl.TextProvider = resource.NameKey;
				nameLbl.TextRenderer.HAlignment = HAlignment.Left;
				nameLbl.PercentileRect = new Rect(0, 0, 50, 100);
				nameLbl.Left = 40;
				AddChild(nameLbl);

				_countLbl = new Label();
				_countLbl.TextRenderer.HAlignment = HAlignment.Right;
				_countLbl.PercentileRect = new Rect(50, 0, 50, 100);
				_countLbl.Right = -40;
				AddChild(_countLbl);

				_allowedToggle = new ToggleButton();
				_allowedToggle.AnchorRect = AnchorPresets.RightStretch;
				_allowedToggle.Width = 32;
				_allowedToggle.X = -32;
				_allowedToggle.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/AllowResourceTip");
				_allowedToggle.Clicked += OnAllowedClicked;
				AddChild(_allowedToggle);
			}

			public void Update(int stored, int capacity)
			{
				_countLbl.Text = $"{stored:n0} / {capacity:n0}";
				_countLbl.SelfActive = Settings.ShowResourceCounts;
				_allowedToggle.IsSelected = !_toolbox._ship.Metadata.IsResourceTypeBanned(_resource.ID);
				_allowedToggle.SelfInputActive = _toolbox._ship.Commands.CanExecuteCrewCommandsFromLocalPlayer;
				ToolItem.SelfInputActive = _toolbox._ship.Commands.CanExecuteCrewCommandsFromLocalPlayer;
			}

			private void OnAllowedClicked(object sender, EventArgs e)
			{
				Ship ship = _toolbox._ship;
				bool banned = !ship.Metadata.IsResourceTypeBanned(_resource.ID);
				_toolbox.Game.NetManager.EnqueueInput(new MPSetResourceBannedInput(ship, _resource.ID, banned));
				App.Audio.Play(_toolbox.Rules.SetResourceTypeSound, AudioGroups.Interface);
			}
		}

		/// <summary>
		/// Tool that sets the resource type of the cargo hold tiles of the toolbox's ship, or
		/// clears it (the clear tool, or with the clear mode key held): a click sets the tile under
		/// the cursor; with the set-all mode key held, every tile of its hold; with the set-all-same
		/// mode key held, every tile of the ship's holds whose type is the clicked tile's. The edit
		/// goes into the ship's resources history.
		/// </summary>
		private class SetResourceTypeState : BaseSelectionState
		{
			private readonly ResourcesToolbox _toolbox;
			private readonly ID<ResourceRules>? _resourceType;

			public override bool ClearOnRightClick => true;

			public SetResourceTypeState(ResourcesToolbox toolbox, ID<ResourceRules>? resourceType) : base(toolbox.Game)
			{
				_toolbox = toolbox;
				_resourceType = resourceType;
			}

			private ID<ResourceRules>? ResourceType => Inputs.Resources.ClearToolMode ? null : _resourceType;

			public override void Input()
			{
				Ship ship = _toolbox._ship;
				if (ship == null || !Inputs.Game.UseTool.WasPressed)
					return;
				using TempList<FlexResourceGrid.ResourceTile> tiles = TempList<FlexResourceGrid.ResourceTile>.Alloc();
				GetTilesUnderCursor(ship, tiles);
				using (var rui = ResourcesUpdateInfo.Alloc(ship))
				{
					foreach (FlexResourceGrid.ResourceTile tile in tiles)
						rui.SetTileType(tile, ResourceType);
					if (rui.HasModifications)
						_toolbox.SendUpdate(rui);
				}
			}

			public override void DrawOverlay()
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				using TempList<FlexResourceGrid.ResourceTile> tiles = TempList<FlexResourceGrid.ResourceTile>.Alloc();
				GetTilesUnderCursor(ship, tiles);
				ID<ResourceRules>? type = ResourceType;
				using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
				{
					foreach (FlexResourceGrid.ResourceTile tile in tiles)
					{
						if (type == null)
						{
							DrawXRect(tile.Rect, Color.White, Color.Zero);
							continue;
						}
						App.Graphics.SetToMaterial(type.Value.GetResourceRules().Icon);
						App.Graphics.Draw(new Quad(tile.Rect, Color.White));
					}
				}
			}

			/// <summary>
			/// The tiles a click sets, as the mode keys held say; none when the cursor is on no
			/// tile of a hold of the ship.
			/// </summary>
			private void GetTilesUnderCursor(Ship ship, List<FlexResourceGrid.ResourceTile> tiles)
			{
				FlexResourceGrid.ResourceTile clicked = GetTileUnderCursor(ship, Sim);
				if (clicked == null)
					return;
				if (Inputs.Resources.SetAllToolMode)
				{
					tiles.AddRange(clicked.Grid);
					return;
				}
				if (Inputs.Resources.SetAllSameToolMode)
				{
					ID<ResourceRules>? same = clicked.PreferredResourceType.Displayed;
					foreach (FlexResourceGrid grid in FlexResourceGrid.GetAllOnShip(ship))
					{
						foreach (FlexResourceGrid.ResourceTile tile in grid)
						{
							if (tile.PreferredResourceType.Displayed == same)
								tiles.Add(tile);
						}
					}
					return;
				}
				tiles.Add(clicked);
			}
		}

		/// <summary>
		/// Tool that has the crew move resources about the toolbox's ship: a click picks up the
		/// cargo hold tile under the cursor, and a click on another tile has the crew carry what it
		/// holds there (one with the move-one key held, five with the move-five key); the eject key
		/// instead has them carry it to the nearest airlock, which throws it out.
		/// </summary>
		private class GrabResourcesState : BaseSelectionState
		{
			private readonly ResourcesToolbox _toolbox;
			private FlexResourceGrid.ResourceTile _grabbed;

			public override bool ClearOnRightClick => true;

			public GrabResourcesState(ResourcesToolbox toolbox) : base(toolbox.Game)
			{
				_toolbox = toolbox;
			}

			public override void OnDeselected()
			{
				_grabbed = null;
			}

			public override bool TryReset()
			{
				if (_grabbed == null)
					return false;
				_grabbed = null;
				return true;
			}

			public override void Input()
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				if (_grabbed != null && Inputs.Resources.Eject.WasPressed)
				{
					MoveTo(Airlock.GetNearestContiguousWith(_grabbed.Part));
					return;
				}
				if (!Inputs.Game.UseTool.WasPressed)
					return;
				FlexResourceGrid.ResourceTile tile = GetTileUnderCursor(ship, Sim);
				if (_grabbed == null)
				{
					if (tile != null && tile.HasResources)
						_grabbed = tile;
					else
						PlayErrorSound();
				}
				else if (tile != _grabbed)
				{
					MoveTo(tile);
				}
			}

			/// <summary>
			/// Has the crew carry what the picked-up tile holds, less what crew are already to take
			/// from it, to the sink, as the move keys held say, and puts the tile down.
			/// </summary>
			private void MoveTo(IResourceSink sink)
			{
				FlexResourceGrid.ResourceTile source = _grabbed;
				_grabbed = null;
				int held = source.Resources - _toolbox._ship.Resources.GetAnticipatedPickUp(source, MPValueType.Displayed);
				if (sink == null || held <= 0)
				{
					PlayErrorSound();
					return;
				}
				int amount = PlaceResourceDoodadState.GetResourceAmount(held);
				CommandID jobID = MPMoveResourcesInput.GetJobOwner(source, sink, Game.LocalPlayerIndex).Jobs.AllocLocalJobID();
				Game.NetManager.EnqueueInput(new MPMoveResourcesInput(source, sink, amount, jobID));
				App.Audio.Play(_toolbox.Rules.PutDownResourcesSound, AudioGroups.Interface);
			}

			public override void DrawOverlay()
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				Color color = Settings.GetCurrentPlayerColor();
				FlexResourceGrid.ResourceTile hovered = GetTileUnderCursor(ship, Sim);
				using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
				{
					if (_grabbed != null)
						DrawRect(_grabbed.Rect, color, new Color(color.R, color.G, color.B, color.A * 0.25f));
					if (hovered != null)
						DrawRect(hovered.Rect, color, Color.Zero);
				}
			}
		}

		/// <summary>
		/// Tool that switches whether the storages of the toolbox's ship that have a supply switch
		/// supply the ship: a click on such a storage's part switches it. The storages that supply
		/// nothing are crossed out. The edit goes into the ship's resources history.
		/// </summary>
		private class SupplyToolState : BaseSelectionState
		{
			private readonly ResourcesToolbox _toolbox;

			public override bool ClearOnRightClick => true;

			public SupplyToolState(ResourcesToolbox toolbox) : base(toolbox.Game)
			{
				_toolbox = toolbox;
			}

			public override void Input()
			{
				Ship ship = _toolbox._ship;
				if (ship == null || !Inputs.Game.UseTool.WasPressed)
					return;
				Part part = ship.Parts[Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc))];
				using (var rui = ResourcesUpdateInfo.Alloc(ship))
				{
					if (part != null)
					{
						foreach (BaseResourceStorage storage in GetSwitchedStorages(part))
							rui.SetResourceSupplyEnabled(storage, !storage.IsSupplyEnabled.Displayed);
					}
					if (rui.HasModifications)
						_toolbox.SendUpdate(rui);
					else
						PlayErrorSound();
				}
			}

			public override void DrawOverlay()
			{
				Ship ship = _toolbox._ship;
				if (ship == null)
					return;
				Color color = Settings.GetCurrentPlayerColor();
				using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
				{
					foreach (Part part in ship.Parts)
					{
						foreach (BaseResourceStorage storage in GetSwitchedStorages(part))
						{
							if (storage.IsSupplyEnabled.Displayed)
								DrawRect(part.PhysicalRect, color, Color.Zero);
							else
								DrawXRect(part.PhysicalRect, color, Color.Zero);
						}
					}
				}
			}

			private static IEnumerable<BaseResourceStorage> GetSwitchedStorages(Part part)
				=> part.Components.OfType<BaseResourceStorage>().Where(s => s.Rules.HasSupplyToggle);
		}
	}
}
