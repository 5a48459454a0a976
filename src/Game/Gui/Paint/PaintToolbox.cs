using System;
using System.Collections.Generic;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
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
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;

namespace Garvetix.Game.Gui.Paint
{
	/// <summary>
	/// Window for painting the selected ship: the colour of its roof and of its three decal layers,
	/// each set in a colour picker; the roof's texture; the decal layers, one of them chosen for the
	/// decal tools, each to clear, swap with the chosen one, or take the chosen one's place; the
	/// decals of the roof decal groups, each a tool that lays it, with the eraser, the grab tool and
	/// the select tool;
	/// the paint schemes saved in the settings, to apply one, save the ship's own, or make it the
	/// default for new ships; and clearing the decals. Changes are sent as paint updates and go
	/// into the ship's paint history. It closes when the selection changes.
	/// </summary>
	internal class PaintToolbox : WindowBox, IShipToolbox
	{
		private const int DECAL_LAYERS = 3;

		private readonly GameGui _gameGui;
		private readonly ColorSwatch _roofColorBtn;
		private readonly ColorSwatch[] _decalColorBtns = new ColorSwatch[DECAL_LAYERS];
		private readonly LayoutBox _schemesBox;
		private readonly LayoutBox _texturesBox;
		private readonly ListItem[] _layerItems = new ListItem[DECAL_LAYERS];
		private readonly SelectionManager _layerSelection = new SelectionManager();
		private readonly LayoutBox _groupsBox;
		private readonly SelectionManager _groupSelection = new SelectionManager();
		private readonly LayoutBox _decalsBox;
		private readonly ImageListItem _grabItem;
		private readonly ImageListItem _selectItem;
		private WindowBox _pickerWindow;
		private Ship _ship;
		private ShipRoofRules _paletteRoofs;
		private int _layer;
		private bool _defaultToolPending;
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
			Height = 560;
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

			AddLabel("PaintBox/RoofTextures");
			_texturesBox = AddRow();
			for (int i = 0; i < DECAL_LAYERS; i++)
				AddLayerRow(i);

			// The decal tools: the eraser, the grab tool and the select tool, then the decals of the chosen group.
			AddLabel("PaintBox/Decals");
			LayoutBox toolsBox = AddRow();
			ImageListItem eraseItem = CreateToolItem(game.Rules.GameGui.Build.EraseToolIcon, new DecalState(this, null));
			eraseItem.ToolTips.TextProvider = Strings.KeyString("PaintBox/EraseTip");
			eraseItem.Hotkey = Inputs.Design.EraseTool;
			toolsBox.AddChild(eraseItem);
			_grabItem = CreateToolItem(game.Rules.GameGui.Build.GrabToolIcon, new GrabDecalState(this));
			_grabItem.ToolTips.TextProvider = Strings.KeyString("PaintBox/GrabTip");
			_grabItem.Hotkey = Inputs.Design.GrabTool;
			toolsBox.AddChild(_grabItem);
			_selectItem = CreateToolItem(game.Rules.GameGui.Build.SelectToolIcon, new SelectDecalState(this));
			_selectItem.ToolTips.TextProvider = Strings.KeyString("PaintBox/SelectTip");
			_selectItem.Hotkey = Inputs.Design.SelectionTool;
			toolsBox.AddChild(_selectItem);
			_groupsBox = AddRow();
			_decalsBox = AddRow();

			AddLabel("PaintBox/Schemes");
			_schemesBox = AddRow();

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
			if (_ship != null && _ship.Rules.Roofs != _paletteRoofs)
				BuildPalette(_ship.Rules.Roofs);
			_shownSchemeCount = -1;
			// The default decal tool is taken once the toolbox's opening has cleared the other tools,
			// unless another is taken first.
			_defaultToolPending = true;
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
			if (_defaultToolPending)
			{
				_defaultToolPending = false;
				if (_gameGui.StateSelectionManager.SelectedCount == 0)
					(Settings.DefaultDecalTool == DefaultDecalTool.Select ? _selectItem : _grabItem).IsSelected = true;
			}
			// An edit that no longer fits the ship's decals (changed outside the history, as by a pasted
			// design's paint or an edit the game mode refused) is neither undone nor redone.
			if (Inputs.Design.Undo.WasPressed && _ship.PaintHistory.HasUndo && _ship.PaintHistory.LatestUndo.CanApply())
				_ship.PaintHistory.PerformUndo();
			else if (Inputs.Design.Redo.WasPressed && _ship.PaintHistory.HasRedo && _ship.PaintHistory.LatestRedo.CanApply())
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

		private void SendPaint(Action<PaintUpdateInfo> change) => TrySendPaint(pui =>
		{
			change(pui);
			return true;
		});

		/// <summary>
		/// Sends the edit that change makes, unless change refuses it (returns false, which plays the
		/// error sound) or it changes nothing; returns whether it was sent.
		/// </summary>
		private bool TrySendPaint(Func<PaintUpdateInfo, bool> change)
		{
			if (_ship == null)
				return false;
			using (var pui = PaintUpdateInfo.Alloc(_ship))
			{
				if (!change(pui))
				{
					Game.Gui.PlayErrorSound();
					return false;
				}
				if (!pui.HasModifications)
					return false;
				// As the paint history's undo and redo do: the edit can be undone, and the ship has
				// unsaved changes (a ship that leaves the sim so is saved to the lost ships).
				_ship.PaintHistory.RegisterUpdate(pui);
				Game.NetManager.EnqueueInput(new MPUpdatePaintInput(pui));
				_ship.Metadata.HasUnsavedChanges = true;
			}
			App.Audio.Play(Rules.PaintSound, AudioGroups.Interface);
			return true;
		}

		private void AddLabel(string key)
		{
			var label = new Label { TextProvider = Strings.KeyString(key) };
			label.AutoSize.AutoHeightMode = AutoSizeMode.Grow;
			AddChild(label);
		}

		/// <summary>
		/// Adds a box that lays its children out in rows, as high as they need.
		/// </summary>
		private LayoutBox AddRow()
		{
			var box = new LayoutBox();
			box.NineSlice.Flags = NineSliceFlags.None;
			box.AutoSize.AutoHeightMode = AutoSizeMode.GrowAndShrink;
			box.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
			box.Children.WidgetPadding = new Vector2(8);
			AddChild(box);
			return box;
		}

		/// <summary>
		/// The row of a decal layer: the item that chooses it for the decal tools, and its buttons to
		/// clear it, to swap it with the chosen layer, and to move the chosen layer to it. The chosen
		/// layer follows its decals when they are swapped or moved.
		/// </summary>
		private void AddLayerRow(int layer)
		{
			LayoutBox row = AddRow();
			var item = new ListItem { TextProvider = Strings.KeyStringFmt("PaintBox/LayerFmt", layer + 1) };
			item.ToolTips.TextProvider = Strings.KeyString("PaintBox/LayerTip");
			item.AutoSize.AutoWidthMode = AutoSizeMode.Immediate;
			item.AutoSize.WidthPadding = 20;
			item.SelectionController.SelectionManager = _layerSelection;
			item.Selected += (_, _) => _layer = layer;
			item.IsSelected = layer == 0;
			_layerItems[layer] = item;
			row.AddChild(item);
			AddLayerButton(row, "PaintBox/ClearLayer", layer, pui => pui.ClearDecals(layer), false);
			AddLayerButton(row, "PaintBox/SwapLayer", layer, pui => pui.SwapLayers(_layer, layer, true), true);
			AddLayerButton(row, "PaintBox/MoveLayer", layer, pui => pui.MoveLayer(_layer, layer, true), true);
		}

		private void AddLayerButton(LayoutBox row, string key, int layer, Action<PaintUpdateInfo> change, bool follow)
		{
			var btn = new Button { TextProvider = Strings.KeyString(key) };
			btn.ToolTips.TextProvider = Strings.KeyStringFmt(key + "TipFmt", layer + 1);
			btn.AutoSize.AutoWidthMode = AutoSizeMode.Immediate;
			btn.AutoSize.WidthPadding = 20;
			btn.Clicked += (_, _) =>
			{
				SendPaint(change);
				if (follow)
					_layerItems[layer].IsSelected = true;
			};
			row.AddChild(btn);
		}

		private ImageListItem CreateToolItem(ISprite icon, DecalState state)
		{
			var item = new ImageListItem(icon, ShipGui.SHIP_COMMAND_SELECTABLE);
			item.SelectionController.SelectionManager = _gameGui.StateSelectionManager;
			item.SelectionController.EnableDeselect = true;
			item.SelectionController.DeselectWhenDeactivated = true;
			_gameGui.SelectionStates.Add(item, state);
			return item;
		}

		/// <summary>
		/// Fills the roof textures and the decal groups with those of the roof rules.
		/// </summary>
		private void BuildPalette(ShipRoofRules roofs)
		{
			_paletteRoofs = roofs;
			_texturesBox.Children.Clear();
			foreach (Texture texture in roofs.RoofTextures.Values)
			{
				var btn = new ImageButton(texture, ShipGui.SHIP_COMMAND_BUTTON);
				btn.ToolTips.TextProvider = Strings.KeyString("PaintBox/RoofTextureTip");
				btn.Clicked += (_, _) => SendPaint(pui => pui.SetRoofBaseTexture(texture));
				_texturesBox.AddChild(btn);
			}
			_groupsBox.Children.Clear();
			foreach (DecalGroupRules group in roofs.RoofDecalGroups ?? Array.Empty<DecalGroupRules>())
			{
				var item = new ImageListItem(group.Icon, ShipGui.SHIP_COMMAND_SELECTABLE);
				item.ToolTips.TextProvider = group.NameKey;
				item.SelectionController.SelectionManager = _groupSelection;
				item.SelectionController.EnableDeselect = false;
				item.Selected += (_, _) => ShowDecalGroup(roofs, group);
				_groupsBox.AddChild(item);
			}
			if (_groupsBox.Children.Count > 0)
				((ListItem)_groupsBox.Children[0]).IsSelected = true;
		}

		private void ShowDecalGroup(ShipRoofRules roofs, DecalGroupRules group)
		{
			foreach (Widget child in _decalsBox.Children)
				_gameGui.SelectionStates.Remove(child);
			_decalsBox.Children.Clear();
			foreach (string id in roofs.RoofDecalsByGroup[group])
			{
				RoofDecalInfo info = roofs.RoofDecals[id];
				ImageListItem item = CreateToolItem(new Sprite(roofs.AtlasTextures[info.SubLayerIndex], Color.White, new Vector2(32f), info.UVRect),
					new DecalState(this, id));
				item.ToolTips.Text = id;
				_decalsBox.AddChild(item);
			}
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
		/// Tool that edits the chosen decal layer of the toolbox's ship at the cell under the cursor:
		/// with a decal, a click lays it there (over the decals it covers while the designer settings
		/// allow painting over paint, else refused where it covers one), turned by the rotate keys and
		/// mirrored by the flip keys; the eraser (no decal) takes off the decal there. It marks what a
		/// click would lay and take off.
		/// </summary>
		private class DecalState : BaseSelectionState
		{
			private readonly string _decalID;
			private int _rotation;
			private bool _flipX;

			protected PaintToolbox Toolbox { get; }

			public override bool ClearOnRightClick => true;

			public DecalState(PaintToolbox toolbox, string decalID) : base(toolbox.Game)
			{
				Toolbox = toolbox;
				_decalID = decalID;
			}

			public override void Input()
			{
				Ship ship = Toolbox._ship;
				if (ship != null && _decalID != null)
					Turn(ship);
				if (ship == null || !Inputs.Game.UseTool.WasPressed)
					return;
				IntVector2 cell = GetCursorCell(ship);
				Decal? under = ship.DecalLayers[Toolbox._layer][cell];
				if (Toolbox.TrySendPaint(pui => Edit(pui, cell)))
					OnEdited(cell, under);
			}

			private void Turn(Ship ship)
			{
				if (Inputs.Design.RotateLeft.WasPressed)
					_rotation = (_rotation + 3) % 4;
				if (Inputs.Design.RotateRight.WasPressed)
					_rotation = (_rotation + 1) % 4;
				if (Inputs.Design.FlipX.WasPressed)
					_flipX = !_flipX;
				if (Inputs.Design.FlipY.WasPressed)
				{
					// Turned as a decal mirrored across a horizontal line is.
					Decal flipped = new Decal(_decalID, IntVector2.Zero, _rotation, _flipX).MirrorY(ship.Rules, default);
					_rotation = flipped.Rotation;
					_flipX = flipped.FlipX;
				}
			}

			/// <summary>
			/// Makes the edit of a click at the cell; false when it is refused.
			/// </summary>
			protected virtual bool Edit(PaintUpdateInfo pui, IntVector2 cell)
			{
				if (_decalID == null)
				{
					pui.TryRemoveDecal(Toolbox._layer, cell);
					return true;
				}
				return Lay(pui, new Decal(_decalID, cell, _rotation, _flipX));
			}

			protected bool Lay(PaintUpdateInfo pui, Decal decal) =>
				pui.TryAddDecal(Toolbox._layer, decal, Settings.PaintAllowOverwrite, false);

			/// <summary>
			/// Told once the edit of a click at the cell is sent, with the decal that was there.
			/// </summary>
			protected virtual void OnEdited(IntVector2 cell, Decal? under)
			{
			}

			public override void DrawOverlay()
			{
				Ship ship = Toolbox._ship;
				if (ship == null)
					return;
				using PaintUpdateInfo pui = PaintUpdateInfo.Alloc(ship);
				Edit(pui, GetCursorCell(ship));
				using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
				{
					foreach (DecalInfo di in pui.DecalsToAdd)
						DrawRect((Rect)di.Decal.GetRect(ship.Rules), Color.White, Color.Zero);
					// The decals that a laid decal takes off are marked as the designer settings ask;
					// those that the tool itself takes off, always.
					if (pui.DecalsToAdd.Count == 0 || Settings.ShowAutoRemovedDecals)
					{
						foreach (DecalInfo di in pui.DecalsToRemove)
							DrawXRect((Rect)di.Decal.GetRect(ship.Rules), Color.White, Color.Zero);
					}
				}
			}

			protected IntVector2 GetCursorCell(Ship ship) => Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc));
		}

		/// <summary>
		/// Tool that moves a decal of the chosen layer: a click picks up the decal under the cursor,
		/// taken off the ship, and the next click lays it where the cursor is. A decal picked up and
		/// not laid is dropped once another tool is taken.
		/// </summary>
		private class GrabDecalState : DecalState
		{
			private Decal? _held;
			private IntVector2 _grabOffset;

			public GrabDecalState(PaintToolbox toolbox) : base(toolbox, null) { }

			public override void OnSelected()
			{
				base.OnSelected();
				_held = null;
			}

			protected override bool Edit(PaintUpdateInfo pui, IntVector2 cell)
			{
				if (_held is not Decal held)
					return base.Edit(pui, cell);
				held.Location = cell - _grabOffset;
				return Lay(pui, held);
			}

			protected override void OnEdited(IntVector2 cell, Decal? under)
			{
				if (_held != null)
				{
					_held = null;
					return;
				}
				_held = under;
				_grabOffset = cell - under.Value.Location;
			}
		}

		/// <summary>
		/// Tool that selects decals of the chosen layer: a click selects the decal under the cursor, a
		/// drag the decals its rectangle meets; with the contiguous selection key held, one decal so
		/// selected brings the layer's decals of its kind, in any orientation. The delete key takes
		/// the selected decals off.
		/// </summary>
		private class SelectDecalState : DecalState
		{
			private readonly HashSet<Decal> _selected = new HashSet<Decal>();
			private Vector2? _dragStart;

			public SelectDecalState(PaintToolbox toolbox) : base(toolbox, null) { }

			// A right click drops the selection, or the tool when nothing is selected.
			public override bool TryReset() => _selected.RemoveWhere(_ => true) > 0;

			public override void OnDeselected()
			{
				TryReset();
				_dragStart = null;
			}

			public override void Input()
			{
				Ship ship = Toolbox._ship;
				if (ship == null)
					return;
				DecalsManager layer = ship.DecalLayers[Toolbox._layer];
				// Decals no longer on the chosen layer leave the selection.
				_selected.RemoveWhere(d => !layer.HasExactDecal(d));
				Vector2 loc = ship.TransformPointFromWorld(Sim.WorldMouseLoc);
				if (Inputs.Game.UseTool.WasPressed)
					_dragStart = loc;
				else if (_dragStart is Vector2 start && !Inputs.Game.UseTool)
				{
					_dragStart = null;
					_selected.Clear();
					_selected.UnionWith(layer.FindIntersectsWithLocalShape(Rect.BoundPoints(start, loc)));
					if (_selected.Count == 1 && Inputs.Design.ContiguousSelectionMode)
						_selected.UnionWith(layer.GetDecalsMatchingSelection(_selected.First(), true));
				}
				if (Inputs.Design.Delete.WasPressed && _selected.Count > 0)
				{
					Toolbox.SendPaint(pui =>
					{
						foreach (Decal d in _selected)
							pui.TryRemoveDecal(Toolbox._layer, d);
					});
				}
			}

			public override void DrawOverlay()
			{
				Ship ship = Toolbox._ship;
				if (ship == null)
					return;
				Color color = Settings.GetCurrentPlayerColor();
				using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
				{
					foreach (Decal d in _selected)
						DrawRect((Rect)d.GetRect(ship.Rules), color, new Color(color.R, color.G, color.B, color.A * 0.25f));
					if (_dragStart is Vector2 start)
						DrawRect(Rect.BoundPoints(start, ship.TransformPointFromWorld(Sim.WorldMouseLoc)), color, Color.Zero);
				}
			}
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
