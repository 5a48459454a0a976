using System;
using System.Collections.Generic;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui.Paint
{
	/// <summary>
	/// Window for painting the selected ship: the colour of its roof and of its three decal layers,
	/// each set in a colour picker; the paint schemes saved in the settings, to apply one, save the
	/// ship's own, or make it the default for new ships; and clearing the decals. Changes are sent as
	/// paint updates. It closes when the selection changes.
	/// </summary>
	internal class PaintToolbox : WindowBox, IShipToolbox
	{
		private const int DECAL_LAYERS = 3;

		private readonly GameGui _gameGui;
		private readonly ColorSwatch _roofColorBtn;
		private readonly ColorSwatch[] _decalColorBtns = new ColorSwatch[DECAL_LAYERS];
		private readonly LayoutBox _schemesBox;
		private WindowBox _pickerWindow;
		private Ship _ship;
		private int _shownSchemeCount = -1;

		public GameRoot Game { get; }
		public SimRoot Sim => Game.Sim;
		public PaintGuiRules Rules => Game.Rules.GameGui.Paint;

		Widget IShipToolbox.PrimaryWidget => this;
		bool IShipToolbox.ShowShipCardWhenVisible => true;

		public PaintToolbox(GameRoot game, GameGui gameGui) : base(WidgetRules.Instance.FixedWindowBox)
		{
			Game = game ?? throw new ArgumentNullException(nameof(game));
			_gameGui = gameGui ?? throw new ArgumentNullException(nameof(gameGui));

			TitleTextProvider = Strings.KeyString("PaintBox/Title");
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
			CloseButton.Hotkey = Inputs.Design.PaintOpenClose;
			ToolTipDisplay = gameGui.ToolTipLabelAbove;
			base.SelfActive = false;

			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2(8);

			var colorsBox = new LayoutBox();
			colorsBox.NineSlice.Flags = NineSliceFlags.None;
			colorsBox.Height = 50;
			colorsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
			colorsBox.Children.WidgetPadding = new Vector2(8);
			AddChild(colorsBox);

			_roofColorBtn = new ColorSwatch(Strings.KeyString("PaintBox/RoofColorTip"));
			_roofColorBtn.Clicked += (_, _) => OpenPicker(_roofColorBtn, Strings.KeyString("PaintBox/RoofColor"),
				c => SendPaint(pui => pui.SetRoofBaseColor(c)));
			colorsBox.AddChild(_roofColorBtn);
			for (int i = 0; i < DECAL_LAYERS; i++)
			{
				int layer = i;
				var btn = new ColorSwatch(Strings.KeyStringFmt("PaintBox/DecalColorTipFmt", layer + 1));
				btn.Clicked += (_, _) => OpenPicker(btn, Strings.KeyStringFmt("PaintBox/DecalColorFmt", layer + 1),
					c => SendPaint(pui => pui.SetRoofDecalColor(layer, c)));
				_decalColorBtns[i] = btn;
				colorsBox.AddChild(btn);
			}

			var clearDecalsBtn = new ImageButton(Rules.ClearDecalsIcon, ShipGui.SHIP_COMMAND_BUTTON);
			clearDecalsBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/ClearDecalsTip");
			clearDecalsBtn.Clicked += (_, _) => SendPaint(pui => pui.ClearAllDecals());
			colorsBox.AddChild(clearDecalsBtn);

			var schemesLbl = new Label { TextProvider = Strings.KeyString("PaintBox/Schemes") };
			schemesLbl.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			AddChild(schemesLbl);

			_schemesBox = new LayoutBox();
			_schemesBox.NineSlice.Flags = NineSliceFlags.None;
			_schemesBox.AutoSize.AutoHeightMode = AutoSizeMode.GrowAndShrink;
			_schemesBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
			_schemesBox.Children.WidgetPadding = new Vector2(8);
			AddChild(_schemesBox);

			var buttons = new LayoutBox();
			buttons.NineSlice.Flags = NineSliceFlags.None;
			buttons.DockMode = DockMode.Bottom;
			buttons.Height = 50;
			buttons.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
			buttons.Children.BorderPadding = new Borders(10, 0, 10, 10);
			buttons.Children.WidgetPadding = new Vector2(10);
			DockedChildren.Add(buttons);

			var saveSchemeBtn = new ImageButton(Rules.SaveSchemeIcon);
			saveSchemeBtn.TextProvider = Strings.KeyString("PaintBox/SaveScheme");
			saveSchemeBtn.AutoSize.AutoWidthMode = AutoSizeMode.Immediate;
			saveSchemeBtn.AutoSize.WidthPadding = 20;
			saveSchemeBtn.Clicked += OnSaveSchemeClicked;
			buttons.AddChild(saveSchemeBtn);

			var setDefaultBtn = new Button();
			setDefaultBtn.TextProvider = Strings.KeyString("PaintBox/SetDefault");
			setDefaultBtn.ToolTips.TextProvider = Strings.KeyString("PaintBox/SetDefaultTip");
			setDefaultBtn.AutoSize.AutoWidthMode = AutoSizeMode.Immediate;
			setDefaultBtn.AutoSize.WidthPadding = 20;
			setDefaultBtn.Clicked += (_, _) =>
			{
				Settings.DefaultPaintScheme = _ship.Metadata.GetPaintScheme();
				GameApp.Instance.SaveSettings();
			};
			buttons.AddChild(setDefaultBtn);

			WidgetRules.AddDialogTweens(this);
			WidgetRules.AddBlur(this);

			SelfActivated += OnSelfActivated;
			SelfDeactivated += OnSelfDeactivated;
		}

		private void OnSelfActivated(object sender, EventArgs e)
		{
			_ship = Sim.PlayerInput.GetSingleSelectedShip();
			// The view turns with the ship (while it is over the ship, as a ship's frame of rotation holds).
			if (Settings.PaintAutoRotate && _ship != null)
				Sim.Camera.ViewController.SetFrameOfRotation(_ship);
			_shownSchemeCount = -1;
			BeforeFrameInput += OnUpdatingUIState;
		}

		private void OnSelfDeactivated(object sender, EventArgs e)
		{
			BeforeFrameInput -= OnUpdatingUIState;
			ClosePicker();
			_ship = null;
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			if (Sim.PlayerInput.GetSingleSelectedShip() != _ship || _ship == null)
			{
				SelfActive = false;
				return;
			}
			if (Inputs.Design.Undo.WasPressed && _ship.PaintHistory.HasUndo)
				_ship.PaintHistory.PerformUndo();
			else if (Inputs.Design.Redo.WasPressed && _ship.PaintHistory.HasRedo)
				_ship.PaintHistory.PerformRedo();
			PaintScheme scheme = _ship.Metadata.GetPaintScheme();
			_roofColorBtn.Color = scheme.RoofBaseColor;
			for (int i = 0; i < DECAL_LAYERS; i++)
				_decalColorBtns[i].Color = scheme.RoofDecalColors[i];

			// The scheme buttons are rebuilt only when schemes were saved or removed.
			if (_shownSchemeCount != Settings.PaintSchemes.Count)
			{
				_shownSchemeCount = Settings.PaintSchemes.Count;
				_schemesBox.Children.Clear();
				foreach (PaintScheme saved in Settings.PaintSchemes)
				{
					var btn = new ColorSwatch(Strings.KeyString("PaintBox/ApplySchemeTip")) { Color = saved.RoofBaseColor };
					PaintScheme applied = saved;
					btn.Clicked += (_, _) => SendPaint(pui => pui.LoadPaintScheme(applied));
					btn.ConfigureAltClick(Inputs.General.UIAltClick, (_, _) =>
					{
						Settings.PaintSchemes.Remove(applied);
						GameApp.Instance.SaveSettings();
					});
					_schemesBox.AddChild(btn);
				}
			}
		}

		private void OnSaveSchemeClicked(object sender, EventArgs e)
		{
			PaintScheme scheme = _ship.Metadata.GetPaintScheme();
			if (Settings.PaintSchemes.Contains(scheme))
				return;
			Settings.PaintSchemes.Add(scheme);
			GameApp.Instance.SaveSettings();
		}

		private void SendPaint(Action<PaintUpdateInfo> change)
		{
			if (_ship == null)
				return;
			using (var pui = PaintUpdateInfo.Alloc(_ship))
			{
				change(pui);
				if (!pui.HasModifications)
					return;
				// As the paint history's undo and redo do: the edit can be undone, and the ship has
				// unsaved changes (a ship that leaves the sim so is saved to the lost ships).
				_ship.PaintHistory.RegisterUpdate(pui);
				Game.NetManager.EnqueueInput(new MPUpdatePaintInput(pui));
				_ship.Metadata.HasUnsavedChanges = true;
			}
			App.Audio.Play(Rules.PaintSound, AudioGroups.Interface);
		}

		private void OpenPicker(ColorSwatch swatch, ITextProvider title, Action<Color> commit)
		{
			ClosePicker();
			var window = new WindowBox(WidgetRules.Instance.FixedWindowBox);
			window.TitleTextProvider = title;
			window.Size = new Vector2(260f, 260f);
			window.ResizeController.SelfActive = false;
			window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			window.Children.BorderPadding = new Borders(10f);
			Rect rect = swatch.ScreenRect;
			window.Location = new Vector2(rect.Left, rect.Top - window.Height);
			window.Closed += (_, _) => _pickerWindow = null;

			var picker = new ColorPicker(Game, swatch.Color) { Height = 200f };
			picker.ColorChangeCommitted += (_, args) => commit(args.NewColor);
			window.AddChild(picker);

			_gameGui.FloatingWindows.AddChild(window);
			window.SelfRenderingDeactivated += (_, _) => _gameGui.FloatingWindows.Children.Remove(window);
			_pickerWindow = window;
		}

		private void ClosePicker()
		{
			if (_pickerWindow == null)
				return;
			_pickerWindow.SelfActive = false;
			_pickerWindow = null;
		}

		/// <summary>
		/// A square button filled with a colour.
		/// </summary>
		private class ColorSwatch : Button
		{
			public Color Color
			{
				get => StateNormalNineSlice.Color;
				set
				{
					StateNormalNineSlice.Color = value;
					StateHighlightedNineSlice.Color = value;
					StatePressedNineSlice.Color = value;
					StateDisabledNineSlice.Color = value;
				}
			}

			public ColorSwatch(ITextProvider toolTip)
			{
				Size = new Vector2(40f, 40f);
				ToolTips.TextProvider = toolTip;
			}
		}
	}
}
