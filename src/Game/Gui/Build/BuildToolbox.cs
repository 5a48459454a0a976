using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game.Gui.Brushes;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Paint;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// The build toolbox, along the bottom of the screen while a ship is being built: the palette of
/// the ship's parts and doors by editor group (a part picked there is laid with the chosen brush),
/// the brushes, the eraser, the grab and select tools, and the switches between editing blueprints
/// and building, and of mirroring with its centre lines. In blueprint mode the blueprints can be
/// built, or put back to the built ship. A ship file can be loaded, or selected parts copied, to
/// paste the design onto the ship.
/// </summary>
internal class BuildToolbox : LayoutBox, IShipToolbox, IBuildModeProvider
{
	private const float PANEL_HEIGHT = 200f;

	private readonly GameGui _gameGui;
	private readonly LayoutBox _contextButtons;
	private readonly ToggledImageButton _blueprintsBtn;
	private readonly ToggledImageButton _mirrorBtn;
	private readonly ImageButton _constructBtn;
	private readonly ImageButton _cancelAllBtn;
	private readonly ListBox _groupsList;
	private readonly ScrollBox _partsBox;
	private readonly LayoutBox _brushesBox;
	private readonly ImageListItem _eraseBtn;
	private readonly ImageListItem _grabItem;
	private readonly ImageListItem _selectItem;
	private readonly SelectState _selectState;
	private readonly ImageListItem _pasteItem;
	private readonly PasteState _pasteState;
	private readonly List<PartBrushState> _partStates = new List<PartBrushState>();
	private readonly List<CenterlineAdjuster> _centerlines = new List<CenterlineAdjuster>();
	private ShipRules? _paletteRules;
	private EditorGroupRules? _paletteGroup;
	private TileBrush? _brush;
	private Ship? _ship;
	private bool _defaultToolPending;
	private ImageListItem? _beforeErase;
	private bool _autoPaused;
	private string _constructBill = "";

	public GameRoot Game { get; }
	public SimRoot Sim => Game.Sim;
	public BuildGuiRules Rules => Game.Rules.GameGui.Build;

	public Ship? Ship => SelfActive ? _ship : null;

	/// <summary>
	/// True while the tools change only the ship's blueprints: when chosen, when the ship may not
	/// be built on now, or while the force-blueprints key is held.
	/// </summary>
	public bool IsEditingBlueprints => SelfActive && (_blueprintsBtn.IsSelected || Inputs.Design.ForceBlueprints ||
		(_ship != null && !_ship.IsConstructionLegal));

	public MirrorAxis? Mirror => _ship != null && _ship.Metadata.BuildMirrorEnabled ? _ship.Metadata.BuildMirrorAxis : null;

	public bool NoAutoDoors => !Settings.BuildAutoDoors || Inputs.Design.NoAutoDoors;

	/// <summary>
	/// True while the mouse is over the buttons beside the palette (blueprints, mirror, build,
	/// cancel), which act on what the tool shows, so the tool's preview stays visible there.
	/// </summary>
	public bool IsMouseOverContextButtons => _contextButtons.IsActive && _contextButtons.ContainsScreenPoint(App.Mouse.Location);

	Widget IShipToolbox.PrimaryWidget => this;

	public BuildToolbox(GameRoot game, GameGui gameGui)
	{
		Game = game ?? throw new ArgumentNullException(nameof(game));
		_gameGui = gameGui ?? throw new ArgumentNullException(nameof(gameGui));

		CopySettingsFrom(WidgetRules.Instance.HollowWidget);
		AnchorRect = AnchorPresets.BottomStretch;
		Height = PANEL_HEIGHT;
		Y = -PANEL_HEIGHT;
		ToolTipDisplay = gameGui.ToolTipLabelAbove;
		base.SelfActive = false;
		WidgetRules.AddBlur(this);

		// Tools on the left: eraser, pasted design, blueprints, mirror, build and cancel.
		_contextButtons = new LayoutBox();
		_contextButtons.NineSlice.Flags = NineSliceFlags.None;
		_contextButtons.DockMode = DockMode.Left;
		_contextButtons.Width = 130f;
		_contextButtons.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
		_contextButtons.Children.BorderPadding = new Borders(10f);
		_contextButtons.Children.WidgetPadding = new Vector2(6f);
		DockedChildren.Add(_contextButtons);

		_eraseBtn = CreateStateButton(Rules.EraseToolIcon, Strings.KeyString("BuildBox/EraseTip"), new EraseState(this));
		_eraseBtn.Hotkey = Inputs.Design.EraseTool;
		_contextButtons.AddChild(_eraseBtn);

		_grabItem = CreateStateButton(Rules.GrabToolIcon, Strings.KeyString("BuildBox/GrabTip"), new GrabState(this));
		_grabItem.Hotkey = Inputs.Design.GrabTool;
		_contextButtons.AddChild(_grabItem);

		_selectState = new SelectState(this);
		_selectItem = CreateStateButton(Rules.SelectToolIcon, Strings.KeyString("BuildBox/SelectTip"), _selectState);
		_selectItem.Hotkey = Inputs.Design.SelectionTool;
		_contextButtons.AddChild(_selectItem);

		_pasteState = new PasteState(this);
		_pasteItem = CreateStateButton(Rules.PasteIcon, Strings.KeyString("BuildBox/PasteTip"), _pasteState);
		_pasteItem.Hotkey = Inputs.Design.Paste;
		_pasteItem.SelfActive = false;
		_contextButtons.AddChild(_pasteItem);

		ImageListItem repairItem = CreateStateButton(Rules.RepairToolSprite, Strings.KeyString("BuildBox/RepairTip"), new RepairState(game, this));
		repairItem.Hotkey = Inputs.Design.RepairTool;
		_contextButtons.AddChild(repairItem);

		_blueprintsBtn = new ToggledImageButton(Rules.BlueprintsToggleIcon, ShipGui.SHIP_COMMAND_SWITCH);
		_blueprintsBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/BlueprintsTip");
		_blueprintsBtn.Hotkey = Inputs.Design.ToggleBlueprints;
		_blueprintsBtn.SelectionChanged += (_, _) => AutoPause(_blueprintsBtn.IsSelected);
		_contextButtons.AddChild(_blueprintsBtn);

		_mirrorBtn = new ToggledImageButton(Rules.MirrorToggleIcon, ShipGui.SHIP_COMMAND_SWITCH);
		_mirrorBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/MirrorTip");
		_mirrorBtn.Hotkey = Inputs.Design.ToggleMirrorMode;
		_mirrorBtn.SelectionChanged += (_, _) =>
		{
			if (_ship != null)
				_ship.Metadata.BuildMirrorEnabled = _mirrorBtn.IsSelected;
		};
		_contextButtons.AddChild(_mirrorBtn);

		_constructBtn = new ImageButton(Rules.ConstructIcon, ShipGui.SHIP_COMMAND_BUTTON);
		_constructBtn.ToolTips.TextProvider = Strings.KeyStringFmt("BuildBox/ConstructTip", "");
		_constructBtn.Hotkey = Inputs.Design.Construct;
		_constructBtn.Clicked += OnConstructClicked;
		_contextButtons.AddChild(_constructBtn);

		_cancelAllBtn = new ImageButton(Rules.CancelAllIcon, ShipGui.SHIP_COMMAND_BUTTON);
		_cancelAllBtn.ToolTips.TextProvider = Strings.KeyString("BuildBox/CancelAllTip");
		_cancelAllBtn.Hotkey = Inputs.Design.CancelAll;
		_cancelAllBtn.Clicked += OnCancelAllClicked;
		_contextButtons.AddChild(_cancelAllBtn);

		// The palette groups on the left of the palette, the parts of the chosen group beside them.
		_groupsList = new ListBox();
		_groupsList.DockMode = DockMode.Left;
		_groupsList.Width = 180f;
		DockedChildren.Add(_groupsList);

		_brushesBox = new LayoutBox();
		_brushesBox.NineSlice.Flags = NineSliceFlags.None;
		_brushesBox.DockMode = DockMode.Top;
		_brushesBox.Height = 50f;
		_brushesBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
		_brushesBox.Children.BorderPadding = new Borders(10f, 5f, 10f, 0f);
		_brushesBox.Children.WidgetPadding = new Vector2(6f);
		DockedChildren.Add(_brushesBox);
		CreateBrushButtons();

		_partsBox = new ScrollBox();
		_partsBox.AnchorRect = AnchorPresets.Fill;
		_partsBox.NineSlice.Flags = NineSliceFlags.None;
		_partsBox.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontal;
		_partsBox.Children.BorderPadding = new Borders(10f);
		_partsBox.Children.WidgetPadding = new Vector2(6f);
		_partsBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
		AddChild(_partsBox);

		SelfActivated += OnSelfActivated;
		SelfDeactivated += OnSelfDeactivated;
	}

	public void AdjustViewingRect(ref Rect viewRect)
	{
		viewRect.Bottom = Mathx.Min(viewRect.Bottom, ScreenRect.Top);
	}

	/// <summary>
	/// Loads the design of a ship file and starts pasting it onto the ship; nothing happens when
	/// the file does not load or is of another class of ship.
	/// </summary>
	public void LoadFileIntoPasteMode(string filePath)
	{
		if (filePath == null)
			throw new ArgumentNullException(nameof(filePath));
		if (_ship == null)
			return;
		Ship? loaded = Ship.TryLoad(filePath, true, blueprintsOnly: true, centerOnZero: true, spawnWithCrew: false);
		if (loaded == null)
			return;
		if (loaded.Rules != _ship.Rules)
		{
			Game.Gui.PlayErrorSound();
			Game.Gui.CreateFloatingText(Strings.GetText("BuildBox/WrongShipClass"), Sim.WorldMouseLoc, WidgetRules.Instance.BadTextColor);
			return;
		}
		_pasteState.SetDesign(loaded.BlueprintParts.Select(bp => (PartInfo)bp).ToList(), loaded.BlueprintDoors.Select(bd => (DoorInfo)bd).ToList(), loaded);
		_pasteItem.SelfActive = true;
		_pasteItem.IsSelected = true;
	}

	/// <summary>
	/// Offers the paste tool, with copied parts and doors to lay about the cell under the cursor as
	/// they lie about the cell (0, 0).
	/// </summary>
	public void SetPasteDesign(List<PartInfo> parts, List<DoorInfo> doors)
	{
		_pasteState.SetDesign(parts, doors, null);
		_pasteItem.SelfActive = true;
	}

	private ImageListItem CreateStateButton(Halfling.Graphics.ISprite icon, ITextProvider toolTip, BaseBuildState state)
	{
		var item = new ImageListItem(icon, ShipGui.SHIP_COMMAND_SELECTABLE);
		item.ToolTips.TextProvider = toolTip;
		item.SelectionController.SelectionManager = _gameGui.StateSelectionManager;
		item.SelectionController.EnableDeselect = true;
		item.SelectionController.DeselectWhenDeactivated = true;
		_gameGui.SelectionStates.Add(item, state);
		return item;
	}

	private void CreateBrushButtons()
	{
		BrushRules[][] groups = Game.Rules.GameGui.Brushes;
		bool first = true;
		foreach (BrushRules[] group in groups)
		{
			foreach (BrushRules brushRules in group)
			{
				var item = new ImageListItem(brushRules.Icon, ShipGui.SHIP_COMMAND_SELECTABLE);
				item.ToolTips.TextProvider = brushRules.GetTooltipText();
				item.Hotkey = Inputs.GetBrushHotkey(brushRules);
				item.SelectionController.EnableDeselect = false;
				TileBrush brush = brushRules.Brush;
				item.Selected += (_, _) => SetBrush(brush);
				_brushesBox.AddChild(item);
				if (first)
				{
					item.IsSelected = true;
					_brush = brush;
					first = false;
				}
			}
		}
	}

	private void SetBrush(TileBrush brush)
	{
		_brush = brush;
		foreach (PartBrushState state in _partStates)
			state.Brush = brush;
	}

	private void OnSelfActivated(object sender, EventArgs e)
	{
		_ship = Sim.PlayerInput.GetSingleSelectedShip();
		// Each row of parts that the Designer settings ask for beyond the first makes the panel a row taller.
		Height = PANEL_HEIGHT + (Settings.RowsOfParts - 1) * (ShipGui.SHIP_COMMAND_SELECTABLE.Height + _partsBox.Children.WidgetPadding.Y);
		Y = -Height;
		// The view turns with the ship (while it is over the ship, as a ship's frame of rotation holds).
		if (Settings.BuildAutoRotate && _ship != null)
			Sim.Camera.ViewController.SetFrameOfRotation(_ship);
		if (Settings.BuildAutoInteriors)
			_gameGui.ShipGui.OverrideShowShipInteriors = true;
		_blueprintsBtn.IsSelected = Settings.PreferBlueprintMode;
		_mirrorBtn.IsSelected = _ship?.Metadata.BuildMirrorEnabled ?? false;
		if (_ship != null && _ship.Rules != _paletteRules)
			BuildPalette(_ship.Rules);
		// The default tool is taken once the toolbox's opening has cleared the other tools, unless
		// another is taken first.
		_defaultToolPending = true;
		BeforeFrameInput += OnUpdatingUIState;
	}

	private void OnSelfDeactivated(object sender, EventArgs e)
	{
		BeforeFrameInput -= OnUpdatingUIState;
		_gameGui.ShipGui.OverrideShowShipInteriors = null;
		AutoPause(false);
		// Leaving the toolbox leaves its tools.
		if (Game.Gui.GetSelectionState(true) is BaseBuildState)
			Game.Gui.StateSelectionManager.ClearSelected();
		_pasteItem.SelfActive = false;
		foreach (CenterlineAdjuster adjuster in _centerlines)
			adjuster.SelfActive = false;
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
				(Settings.DefaultBuildTool == DefaultBuildTool.Select ? _selectItem : _grabItem).IsSelected = true;
		}
		if (Inputs.Design.SelectAll.WasPressed)
		{
			_selectItem.IsSelected = true;
			_selectState.SelectAll(_ship);
		}
		// Held, the erase cursor mode key takes up the eraser; the tool taken before comes back once
		// it is let go.
		if (Inputs.Design.EraseCursorMode.WasPressed && !_eraseBtn.IsSelected)
		{
			_beforeErase = _gameGui.StateSelectionManager.SelectedWidgets.FirstOrDefault() as ImageListItem ?? _eraseBtn;
			_eraseBtn.IsSelected = true;
		}
		else if (!Inputs.Design.EraseCursorMode && _beforeErase != null)
		{
			if (_eraseBtn.IsSelected)
				_beforeErase.IsSelected = _beforeErase != _eraseBtn;
			_beforeErase = null;
		}
		bool blueprintsForced = !_ship.IsConstructionLegal;
		_blueprintsBtn.SelfInputActive = !blueprintsForced;
		_mirrorBtn.IsSelected = _ship.Metadata.BuildMirrorEnabled;
		_constructBtn.SelfActive = IsEditingBlueprints;
		// Construct is offered for what the player can pay for; otherwise its tip says what is lacking.
		string? lacking = IsEditingBlueprints && !blueprintsForced && _ship.AreBlueprintsValid ? GetConstructLackingText() : null;
		_constructBtn.SelfInputActive = !blueprintsForced && _ship.AreBlueprintsValid && lacking == null;
		_constructBtn.ToolTips.InputDisabledText = lacking;
		_cancelAllBtn.SelfActive = IsEditingBlueprints;
		// Blueprints that the edits leave invalid are removed while the Designer settings don't show them.
		if (!Settings.ShowInvalidBlueprints && !_ship.AreBlueprintsValid)
		{
			using ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship);
			sui.RemoveInvalidBlueprints();
			if (sui.HasModifications)
				Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
		}
		UpdateCenterlines();
		if (Inputs.Design.Undo.WasPressed && _ship.BuildHistory.HasUndo)
			_ship.BuildHistory.PerformUndo();
		else if (Inputs.Design.Redo.WasPressed && _ship.BuildHistory.HasRedo)
			_ship.BuildHistory.PerformRedo();

		foreach (ImageListItem item in _partsBox.Children.OfType<ImageListItem>())
		{
			ITextProvider? tooltip = null;
			if (item.UserData is PartRules part)
				item.SelfInputActive = !Game.Mode.IsPartLocked(part, false, false, out tooltip);
			else if (item.UserData is DoorRules door)
				item.SelfInputActive = !Game.Mode.IsDoorLocked(door, false, false, out tooltip);
			item.ToolTips.InputDisabledTextProvider = tooltip;
		}
	}

	/// <summary>
	/// While blueprints are edited the game is paused, as the Designer settings ask where the game
	/// may pause by itself; once they are left, it goes on if it was paused for them.
	/// </summary>
	private void AutoPause(bool editing)
	{
		if (editing && Settings.BlueprintAutoPause && Game.NetManager.AllowAutoPause && !Sim.IsPaused.Displayed)
		{
			Game.NetManager.EnqueueInput(new MPSetPausedInput(true));
			_autoPaused = true;
		}
		else if (!editing && _autoPaused)
		{
			_autoPaused = false;
			if (Sim.IsPaused.Displayed)
				Game.NetManager.EnqueueInput(new MPSetPausedInput(false));
		}
	}

	/// <summary>
	/// The centre lines show while mirroring, one per mirrored axis.
	/// </summary>
	private void UpdateCenterlines()
	{
		MirrorAxis axes = Mirror ?? 0;
		if (_centerlines.Count == 0)
		{
			foreach (var centerline in new[] { CenterlineAdjuster.Centerline.BuildX, CenterlineAdjuster.Centerline.BuildY,
				CenterlineAdjuster.Centerline.BuildNESW, CenterlineAdjuster.Centerline.BuildNWSE })
			{
				var adjuster = new CenterlineAdjuster(_gameGui, Rules.MirrorLine, centerline, () => Ship);
				adjuster.AnchorRect = AnchorPresets.Fill;
				_gameGui.RootWidget.AddChild(adjuster);
				_centerlines.Add(adjuster);
			}
		}
		_centerlines[0].SelfActive = SelfActive && (axes & MirrorAxis.Vertical) != 0;
		_centerlines[1].SelfActive = SelfActive && (axes & MirrorAxis.Horizontal) != 0;
		_centerlines[2].SelfActive = SelfActive && (axes & MirrorAxis.DiagonalNESW) != 0;
		_centerlines[3].SelfActive = SelfActive && (axes & MirrorAxis.DiagonalNWSE) != 0;
	}

	/// <summary>
	/// Fills the groups list with the editor groups that hold parts of the ship class.
	/// </summary>
	private void BuildPalette(ShipRules shipRules)
	{
		_paletteRules = shipRules;
		_groupsList.Children.Clear();
		foreach (EditorGroupRules group in Rules.EditorGroups)
		{
			if (!shipRules.Parts.Any(p => p.EditorGroups != null && p.EditorGroups.Contains(group.ID)))
				continue;
			var item = new ListItem { TextProvider = group.NameKey };
			item.ToolTips.TextProvider = group.TipKey;
			EditorGroupRules shown = group;
			item.Selected += (_, _) => ShowGroup(shown);
			_groupsList.AddChild(item);
		}
		if (_groupsList.Children.Count > 0)
			_groupsList.Children[0].IsSelected = true;
	}

	private void ShowGroup(EditorGroupRules group)
	{
		if (_paletteRules == null)
			return;
		_paletteGroup = group;
		foreach (Widget child in _partsBox.Children)
			Game.Gui.SelectionStates.Remove(child);
		_partsBox.Children.Clear();
		_partStates.Clear();
		foreach (PartRules part in _paletteRules.Parts)
		{
			if (part.EditorGroups == null || !part.EditorGroups.Contains(group.ID))
				continue;
			var state = new PartBrushState(Game, this, part, _brush);
			_partStates.Add(state);
			AddPaletteItem(part.EditorIcon, part.NameKey, state, part, Inputs.GetPartHotkey(part));
		}
		// The group's doors, after its parts.
		foreach (DoorRules door in _paletteRules.Doors)
		{
			if (door.EditorGroups != null && door.EditorGroups.Contains(group.ID))
				AddPaletteItem(door.EditorIcon, door.NameKey, new DoorState(Game, this, door), door, Inputs.GetDoorHotkey(door));
		}
	}

	private void AddPaletteItem(Halfling.Graphics.ISprite icon, ITextProvider name, BaseBuildState state, object rules, CustomInput hotkey)
	{
		ImageListItem item = CreateStateButton(icon, name, state);
		item.UserData = rules;
		item.Hotkey = hotkey;
		_partsBox.AddChild(item);
	}

	private void OnConstructClicked(object sender, EventArgs e)
	{
		if (_ship == null)
			return;
		using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
		{
			sui.MatchPhysicalToBlueprints();
			if (!sui.HasModifications)
				return;
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
		}
		App.Audio.Play(Rules.PlacePartSound, AudioGroups.Interface);
		if (Settings.ConstructExitsBuild)
			SelfActive = false;
	}

	/// <summary>
	/// What the local player lacks to build the blueprints, counted as the construction's own check
	/// counts it (with crew construction, the resources aboard and floating by the ship); null when
	/// nothing is lacking. Construct's tip lists the bill of sale of building them.
	/// </summary>
	private string? GetConstructLackingText()
	{
		using ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship!);
		sui.MatchPhysicalToBlueprints();
		using BillOfSale bill = BillOfSale.Alloc();
		using ShipCost cost = sui.GetTotalPhysicalCost(Garvetix.Game.Multiplayer.MPValueType.Displayed, bill);
		string billText = bill.ToString();
		if (billText != _constructBill)
		{
			_constructBill = billText;
			_constructBtn.ToolTips.TextProvider = Strings.KeyStringFmt("BuildBox/ConstructTip", billText.Length > 0 ? "\n\n" + billText : "");
		}
		using TempList<ID<Garvetix.Resources.ResourceRules>> insufficientResources = TempList<ID<Garvetix.Resources.ResourceRules>>.Alloc();
		if (cost.CanLocalPlayerAfford(_ship!, out bool insufficientCredits, insufficientResources, Garvetix.Game.Multiplayer.MPValueType.Displayed))
			return null;
		return ShipCost.GetInsufficientText(insufficientCredits, insufficientResources);
	}

	private void OnCancelAllClicked(object sender, EventArgs e)
	{
		if (_ship == null)
			return;
		// Construction under way is cancelled; the blueprints not built go with it as the Designer settings ask.
		if (_ship.OptionalConstructionManager?.HasAnyQueued ?? false)
		{
			Game.NetManager.EnqueueInput(new MPClearConstructionsInput(_ship, Settings.DiscardBlueprintsWhenCanceling));
			App.Audio.Play(Rules.RemovePartSound, AudioGroups.Interface);
			return;
		}
		using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(_ship))
		{
			sui.MatchBlueprintsToPhysical(true);
			if (!sui.HasModifications)
				return;
			Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
		}
		App.Audio.Play(Rules.RemovePartSound, AudioGroups.Interface);
	}

	/// <summary>
	/// Tool that removes the part under the cursor: its blueprint while editing blueprints, else
	/// the part itself, which is taken apart.
	/// </summary>
	private class EraseState : BaseBuildState
	{
		public EraseState(BuildToolbox toolbox) : base(toolbox.Game, toolbox) { }

		protected override void InputImpl()
		{
			if (!Inputs.Game.UseTool.WasPressed && !(Inputs.Game.UseTool && Inputs.Game.UseTool.WasDown))
				return;
			Ship ship = BuildModeProvider.Ship!;
			BlueprintPart? part = GetPartUnderCursor(ship);
			if (part != null)
				Remove(ship, new List<BlueprintPart> { part }, null, ship.TransformPointToWorld(((Rect)part.Rect).Center));
		}

		protected override void DrawOverlayImpl()
		{
			Ship ship = BuildModeProvider.Ship!;
			BlueprintPart? part = GetPartUnderCursor(ship);
			if (part == null)
				return;
			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
				DrawRemovePartXRect(part.Rect);
		}

		private BlueprintPart? GetPartUnderCursor(Ship ship)
		{
			IntVector2 cell = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc));
			return ship.BlueprintParts[cell];
		}
	}

	/// <summary>
	/// Tool that picks up the part under the cursor to move it: a click takes the part off the
	/// ship, leaving the parts its rules leave per tile when grabbed while the designer settings
	/// say that grabbing leaves corridors, and the next click lays it where the cursor is, with
	/// its settings.
	/// </summary>
	private class GrabState : BaseAddPartsState
	{
		private PartInfo? _held;
		private PartMetadata? _heldMetadata;
		private IntVector2 _grabOffset;
		private IntVector2? _prevCell;

		public GrabState(BuildToolbox toolbox) : base(toolbox.Game, toolbox) { }

		protected override bool ExecuteOnPressOnly() => true;

		/// <summary>
		/// A part picked up and not laid is dropped once another tool is taken.
		/// </summary>
		public override void OnSelected()
		{
			base.OnSelected();
			_held = null;
		}

		protected override void InputImpl()
		{
			if (_held != null)
				base.InputImpl();
			else if (Inputs.Game.UseTool.WasPressed)
				PickUp(BuildModeProvider.Ship!);
		}

		private void PickUp(Ship ship)
		{
			IntVector2 cell = Ship.GetCellFromShipLoc(ship.TransformPointFromWorld(Sim.WorldMouseLoc));
			BlueprintPart? part = ship.BlueprintParts[cell];
			if (part == null)
				return;
			var metadata = new PartMetadata(ship, part, bp => bp == part);
			using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(ship))
			{
				if (!sui.TryRemoveBlueprintPart(part, !IsEditingBlueprints, out InvalidReasons _, grabbed: Settings.GrabLeavesCorridors) ||
					!base.TryApplyUpdate(sui, ship.TransformPointToWorld(((Rect)part.Rect).Center), null))
				{
					PlayErrorSound();
					return;
				}
			}
			_held = (PartInfo)part;
			_heldMetadata = metadata.HasMetadata ? metadata : null;
			_grabOffset = cell - part.Location;
			_prevCell = null;
		}

		protected override bool UpdateAddedParts(Ship ship, Vector2 shipMouseLoc, HashSet<(PartInfo PartInfo, PartMetadata PartMetadata)> parts,
			HashSet<DoorInfo> doors, bool force, out string? cursorText)
		{
			cursorText = null;
			if (_held is not PartInfo held)
			{
				bool hadParts = parts.Count > 0;
				parts.Clear();
				return hadParts;
			}
			IntVector2 cell = Ship.GetCellFromShipLoc(shipMouseLoc);
			if (!force && _prevCell == cell && parts.Count > 0)
				return false;
			_prevCell = cell;
			parts.Clear();
			parts.Add((new PartInfo(held.Rules, cell - _grabOffset, held.Rotation, held.FlipX), _heldMetadata!));
			return true;
		}

		protected override bool TryApplyUpdate(ShipUpdateInfo sui, Vector2 worldLoc, Dictionary<PartSaveData, PartMetadata>? partMetadata)
		{
			if (!base.TryApplyUpdate(sui, worldLoc, partMetadata))
				return false;
			_held = null;
			return true;
		}
	}

	/// <summary>
	/// Tool that lays a loaded or copied design onto the ship, centred on the cursor. A loaded
	/// design's parts bring their settings, and their crew and resource assignments as the settings
	/// ask; once laid, its paint, squads, flight settings and names are taken as the settings ask.
	/// </summary>
	private class PasteState : BaseAddPartsState
	{
		private readonly BuildToolbox _toolbox;
		private Ship? _design;
		private List<PartInfo> _parts = new List<PartInfo>();
		private List<DoorInfo> _doors = new List<DoorInfo>();
		private Dictionary<PartInfo, PartMetadata>? _metadata;
		private IntVector2? _prevCell;

		public PasteState(BuildToolbox toolbox) : base(toolbox.Game, toolbox)
		{
			_toolbox = toolbox;
		}

		/// <summary>
		/// The parts and doors to lay, about the cell (0, 0), and the loaded ship they are of, if any.
		/// </summary>
		public void SetDesign(List<PartInfo> parts, List<DoorInfo> doors, Ship? design)
		{
			_parts = parts;
			_doors = doors;
			_design = design;
			_metadata = design?.BlueprintParts.ToDictionary(bp => (PartInfo)bp, bp => new PartMetadata(design, bp, _ => true, Settings.LoadBlueprintCrew, Settings.LoadBlueprintResources));
			_prevCell = null;
		}

		protected override bool ExecuteOnPressOnly() => true;

		protected override bool UpdateAddedParts(Ship ship, Vector2 shipMouseLoc, HashSet<(PartInfo PartInfo, PartMetadata PartMetadata)> parts,
			HashSet<DoorInfo> doors, bool force, out string? cursorText)
		{
			cursorText = null;
			if (_parts.Count == 0)
			{
				parts.Clear();
				doors.Clear();
				return false;
			}
			IntVector2 cell = Ship.GetCellFromShipLoc(shipMouseLoc);
			if (!force && _prevCell == cell && parts.Count > 0)
				return false;
			_prevCell = cell;
			parts.Clear();
			doors.Clear();
			foreach (PartInfo pi in _parts)
				parts.Add((new PartInfo(pi.Rules, pi.Location + cell, pi.Rotation, pi.FlipX), _metadata?.GetValueOrDefault(pi)!));
			foreach (DoorInfo di in _doors)
				doors.Add(new DoorInfo(di.Rules, di.Location with { Cell = di.Location.Cell + cell }));
			return true;
		}

		public override void OnSelected()
		{
			base.OnSelected();
			Ship? ship = BuildModeProvider.Ship;
			if (ship == null || _design == null || !Settings.LoadBlueprintReplaceInsteadOfAdd)
				return;
			// Replacing clears the ship's blueprints before the design is laid.
			using (ShipUpdateInfo sui = ShipUpdateInfo.Alloc(ship))
			{
				sui.ClearBlueprints();
				if (sui.HasModifications)
					Game.NetManager.EnqueueInput(new MPUpdateShipInput(sui, UpdateShipFlags.Build));
			}
		}

		/// <summary>
		/// Once laid, the design's other settings follow it, and the paste is over.
		/// </summary>
		protected override bool TryApplyUpdate(ShipUpdateInfo sui, Vector2 worldLoc, Dictionary<PartSaveData, PartMetadata>? partMetadata)
		{
			if (!base.TryApplyUpdate(sui, worldLoc, partMetadata))
				return false;
			if (_design != null)
				TakeDesignSettings(sui.Ship, _design, _prevCell ?? default);
			_design = null;
			_parts = new List<PartInfo>();
			_toolbox._pasteItem.IsSelected = false;
			_toolbox._pasteItem.SelfActive = false;
			return true;
		}

		private void TakeDesignSettings(Ship ship, Ship design, IntVector2 cell)
		{
			if (Settings.LoadBlueprintPaint)
			{
				using (var pui = PaintUpdateInfo.Alloc(ship))
				{
					pui.LoadPaintScheme(design.Metadata.GetPaintScheme());
					// The design's decals are laid where its parts were, replacing the ship's own
					// decals only when the design replaces its blueprints.
					if (Settings.LoadBlueprintReplaceInsteadOfAdd)
						pui.ClearAllDecals();
					for (int l = 0; l < design.DecalLayers.Length; l++)
						foreach (Decal d in design.DecalLayers[l])
							pui.TryAddDecal(l, new Decal(d.ID, d.Location + cell, d.Rotation, d.FlipX), true, true);
					if (pui.HasModifications)
						Game.NetManager.EnqueueInput(new MPUpdatePaintInput(pui));
				}
			}
			if (Settings.LoadBlueprintRoles)
			{
				using (var rui = RoleUpdateInfo.Alloc(ship))
				{
					rui.AddRoles(design.Roles, App.Rand, true);
					if (rui.HasModifications)
						Game.NetManager.EnqueueInput(new MPUpdateRoleInput(rui));
				}
			}
			if (Settings.LoadBlueprintsFlightInfo)
			{
				Game.NetManager.EnqueueInput(new MPSetFlightDirectionInput(ship, design.Metadata.FlightDirection.Confirmed));
				Game.NetManager.EnqueueInput(new MPSetAttackDefaultsInput(ship, new Garvetix.Ships.Commands.AttackCommandDefaultInfo(design.Metadata.DefaultAttackRadius.Confirmed,
					design.Metadata.DefaultAttackRotation.Confirmed, design.Metadata.DefaultAttackFollowAngle.Confirmed)));
			}
			if (Settings.LoadBlueprintTextInfo)
			{
				Game.NetManager.EnqueueInput(new MPSetShipInfoInput(ship, design.Metadata.PlainShipName,
					design.Metadata.Author ?? "", design.Metadata.Description ?? ""));
			}
		}
	}
}
