using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui.Resources
{
	/// <summary>
	/// Window of the resources of the selected ship: one row per resource type with what the ship
	/// holds against its room for it, and a switch of whether its crew may take that type in. From
	/// it the resource transfer window and the resource limits window are opened. It closes when
	/// the selection changes or the ship can no longer be given crew commands.
	/// </summary>
	internal class ResourcesToolbox : WindowBox, IShipToolbox
	{
		private readonly Dictionary<ID<ResourceRules>, ResourceRow> _rows = new Dictionary<ID<ResourceRules>, ResourceRow>();
		private readonly ImageButton _transferBtn;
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

			WidgetRules.AddDialogTweens(this);
			WidgetRules.AddBlur(this);

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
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
			if (Inputs.Design.Undo.WasPressed && _ship.ResourcesHistory.HasUndo)
				_ship.ResourcesHistory.PerformUndo();
			else if (Inputs.Design.Redo.WasPressed && _ship.ResourcesHistory.HasRedo)
				_ship.ResourcesHistory.PerformRedo();

			_transferBtn.SelfInputActive = ResourceTransferWindow.HasValidShips(Sim);
			foreach (ResourceRules resource in GameApp.Rules.Resources)
			{
				int stored = _ship.Resources.GetResourceTotal(resource.ID);
				int capacity = _ship.Resources.GetCapacityTotal(resource.ID);
				// Without the setting, only the types the ship holds or has room for are listed.
				bool show = Settings.ShowAllResourceTypes || stored > 0 || capacity > 0;
				if (!show)
				{
					if (_rows.Remove(resource.ID, out ResourceRow old))
						Children.Remove(old);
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
		/// One resource type: icon and counts, and the switch of whether it is taken in.
		/// </summary>
		private class ResourceRow : SimpleBox
		{
			private readonly ResourcesToolbox _toolbox;
			private readonly ResourceRules _resource;
			private readonly Label _countLbl;
			private readonly ToggleButton _allowedToggle;

			public ResourceRow(ResourcesToolbox toolbox, ResourceRules resource)
			{
				_toolbox = toolbox;
				_resource = resource;
				Height = 32;
				NineSlice.Flags = NineSliceFlags.None;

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
				_allowedToggle.IsSelected = !_toolbox._ship.Metadata.IsResourceTypeBanned(_resource.ID);
				_allowedToggle.SelfInputActive = _toolbox._ship.Commands.CanExecuteCrewCommandsFromLocalPlayer;
			}

			private void OnAllowedClicked(object sender, EventArgs e)
			{
				Ship ship = _toolbox._ship;
				bool banned = !ship.Metadata.IsResourceTypeBanned(_resource.ID);
				_toolbox.Game.NetManager.EnqueueInput(new MPSetResourceBannedInput(ship, _resource.ID, banned));
				App.Audio.Play(_toolbox.Rules.SetResourceTypeSound, AudioGroups.Interface);
			}
		}
	}
}
