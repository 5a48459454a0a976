/*
 * Bottom-left HUD card for the player's current part selection. It shows command buttons (target
 * weapons, cancel targets, auto-thrust, plus part-specific commands), one icon per distinct part
 * type with a count, and a name-and-health panel when exactly one part is selected. The
 * constructor builds the widget tree and wires handlers. While the card is active,
 * OnUpdatingUIState runs every frame and rebuilds every button's visibility, enabled state and
 * checked state from Sim.PlayerInput.SelectedParts and the local player's command rights. Button
 * handlers never change ships directly; they build multiplayer inputs and enqueue them through
 * Game.NetManager.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Thrusters;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using static Halfling.App;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.AutoSizing;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Input;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;
using WidgetRules = Garvetix.Gui.WidgetRules;

#nullable enable

namespace Garvetix.Game.Gui {
	/// <summary>
	/// UI for the commands card and part-selection card.
	/// </summary>
	partial class PartsCard : BaseCommandCard {
		/// <summary>
		/// Hamburger menu. Its input is enabled each frame only while at least one entry in its
		/// menu box is active.
		/// </summary>
		public MenuCategory Menu { get; }
		readonly LayoutBox _commandsBox;
		readonly ToggledImageButton _interiorToggleBtn;
		readonly ImageListItem _targetBtn;
		readonly ImageButton _cancelTargetsBtn;
		readonly ToggledImageButton _autoThrustBtn;
		readonly Button _extraCmdBtn;
		readonly MenuSubCategory _weaponBindingsCategory;
		readonly MenuToggleItem[] _weaponBindingBtns;
		readonly MenuToggleItem _weaponBindingNone;
		readonly ScrollBox _partsBox;
		/// <summary>
		/// One icon button per distinct PartRules among the selected parts. Entries must match the
		/// buttons in _partsBox, because stale types are removed from both together.
		/// </summary>
		readonly Dictionary<PartRules, ImageButton> _partButtons = new();
		/// <summary>
		/// Holds the width computed in UpdatePartIcons. It is combined with the parts box's own
		/// size providers by taking the maximum.
		/// </summary>
		readonly SimpleDesiredSizeProvider _partsBoxDesiredSizeProvider = new(0, 0);
		readonly SimpleBox _infoBox;
		readonly Label _partName;
		readonly Label _partHealth;
		float _damageFraction;
		int _maxHealth;

		/// <summary>
		/// Docked order matters: the commands box is docked left first and the info box right. The
		/// top-right button box is inserted at the front of the docked list rather than appended,
		/// so it comes before the info box in docking order.
		/// </summary>
		public PartsCard(GameRoot game, GameGui gameGui, IRectProvider bounds) : base(game) {
			AnchorRect = AnchorPresets.BottomLeft;
			X = 10;
			Y = -129;
			Height = 119;
			AutoSize.AutoWidthMode = AutoSizeMode.ShrinkToFit;
			AutoSize.Bounds = bounds;
			DockedChildren.BorderPadding = new Borders(5, 0, 0, 0);
			DockedChildren.RemainderPadding = new Borders(10, 0, 10, 0);

			// Box containing group/collider commands:
			_commandsBox = new LayoutBox {
				NineSlice = { Flags = NineSliceFlags.None },
				DockMode = DockMode.Left,
				Children = { 
					LayoutAlgorithm = LayoutAlgorithms.TileTopLeftVerticalWrap,
					BorderPadding = new Borders(0, 5, 10, 5), 
					WidgetPadding = new Vector2(5, 5) 
				},
				AutoSize = { AutoWidthMode = AutoSizeMode.ShrinkToFit },
				ToolTipDisplay = gameGui.ToolTipLabelAbove,
			};
			DockedChildren.Add(_commandsBox);

			// Target weapons button:
			_targetBtn = new ImageListItem(Rules.TargetIcon, ShipGui.SHIP_COMMAND_SELECTABLE) {
				ToolTips = {
					TextProvider = Strings.KeyString("Hud/TargetTip"),
				},
				InputStateController = {
					Hotkey = Inputs.Game.TargetWeapon,
				},
				SelectionController = {
					SelectionManager = gameGui.StateSelectionManager,
					DeselectWhenDeactivated = true,
					EnableDeselect = true,
				},
				ClickController = {
					HotkeyMode = ClickMode.Click,
				},
			};
			_commandsBox.AddChild(_targetBtn);
			// Registering the state makes selecting this button enter weapon-targeting mode.
			// Deselect-when-deactivated ends that mode if the button is hidden because no
			// targetable weapon is selected.
			gameGui.SelectionStates.Add(_targetBtn, new TargetWeaponsState(Game));

			// Cancel targets button:
			_cancelTargetsBtn = new ImageButton(Rules.CancelTargetIcon, ShipGui.SHIP_COMMAND_BUTTON) {
				ToolTips = {
					TextProvider = Strings.KeyString("Hud/CancelTargetTip"),
					InputDisabledTextProvider = Strings.KeyString("Hud/NoTargetsToCancel"),
				},
				InputStateController = {
					Hotkey = Inputs.Game.CancelWeaponTargets,
				},
				ClickController = {
					HotkeyMode = ClickMode.Click,
				},
			};
			_cancelTargetsBtn.Clicked += OnCancelTargetsClicked;
			_commandsBox.AddChild(_cancelTargetsBtn);

			// Auto-thrust button:
			_autoThrustBtn = new ToggledImageButton(Rules.AutoThrustOffIcon, ShipGui.SHIP_COMMAND_SWITCH) {
				ToolTips = {
					TextProvider = Strings.KeyString("Hud/AutoThrustOffTip"),
				},
				Hotkey = Inputs.Game.ToggleAutoThrust,
				SelectionController = { EnableSelect = false, EnableDeselect = false },
			};
			// The button cannot select or deselect itself, so IsSelected changes only when
			// UpdateAutoThrustButtons reads it back from ship commands. A click therefore requests
			// the opposite of what the ships currently show, and the Selected/Deselected handlers
			// then swap the icon and tooltip.
			_autoThrustBtn.Clicked += delegate { SetAutoThrust(!_autoThrustBtn.IsSelected); };
			_autoThrustBtn.Selected += delegate {
				_autoThrustBtn.ImageSprite.CopySpriteFrom(Rules.AutoThrustOnIcon);
				_autoThrustBtn.ToolTips.TextProvider = Strings.KeyString("Hud/AutoThrustOnTip");
			};
			_autoThrustBtn.Deselected += delegate {
				_autoThrustBtn.ImageSprite.CopySpriteFrom(Rules.AutoThrustOffIcon);
				_autoThrustBtn.ToolTips.TextProvider = Strings.KeyString("Hud/AutoThrustOffTip");
			};
			_commandsBox.AddChild(_autoThrustBtn);

			CreatePartCommandButtons(gameGui, _commandsBox);
			// Orders command buttons by an int stored in UserData; any other UserData sorts as 0.
			// The filler button is added after the sort, so it always stays last.
			_commandsBox.Children.Sort((w1, w2) => ((w1.UserData as int?) ?? 0).CompareTo((w2.UserData as int?) ?? 0));

			// Filler command button, for when there's more than one row of commands:
			_extraCmdBtn = new ImageButton(ShipGui.SHIP_COMMAND_BUTTON) {
				SelfInputActive = false,
				RenderSettings = { ColorScale = new(1, 1, 1, 0.25f) },
			};
			_commandsBox.AddChild(_extraCmdBtn);

			// Box containing selected parts:
			_partsBox = new ScrollBox {
				NineSlice = { Flags = NineSliceFlags.None },
				PercentileRect = new(0, 0, 100, 100),
				Children = { 
					LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
					BorderPadding = new Borders(0, 10, 0, 10), WidgetPadding = new Vector2(10, 10) 
				},
				ScrollBarController = { ShowHorizontal = ScrollBarShowMode.Necessary, ShowVertical = ScrollBarShowMode.FullySupressed },
				AutoSize = { 
					AutoWidthMode = AutoSizeMode.FitToChildren,
				},
			};
			// The parts box asks for the largest of its nine-slice size, its docked children's
			// size and the computed icon-row width.
			_partsBox.AutoSize.DesiredSizeProvider = new DesiredSizeMultiProvider(DesiredSizeMultiOperation.Max, _partsBox.NineSlice, _partsBox.DockedChildren, _partsBoxDesiredSizeProvider);
			AddChild(_partsBox);

			// Info box (shows agg health, etc.):
			_infoBox = new SimpleBox {
				SelfActive = false,
				NineSlice = { Flags = NineSliceFlags.None },
				DockMode = DockMode.Right,
				AutoSize = {
					AutoWidthMode = AutoSizeMode.ShrinkToFit,
					WidthPadding = 10,
					MinWidth = 200,
				},
			};
			DockedChildren.Add(_infoBox);

			// Name of selected part (or if multiple parts selected, name of most common part):
			_partName = new() {
				Location = new Vector2(0, 12),
				AutoSize = { AutoWidthMode = AutoSizeMode.ShrinkToFit, AutoHeightMode = AutoSizeMode.ShrinkToFit },
				TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, VAlignment = Halfling.Graphics.Text.VAlignment.Top, 
					OversizeMode = Halfling.Graphics.Text.OversizeMode.None, FontSize = 20 },
			};
			_infoBox.AddChild(_partName);

			// Health percentage bar:
			StaticWidget infoBox = new () {
				PercentileRight = 100,
				Left = 0, Right = -10, Top = 41, Height = 16,
			};
			WidgetDelegatedRenderer healthBarRenderer = 
				new WidgetDelegatedRenderer(OnDrawHealthBar, infoBox.NineSlice);
			infoBox.Components.Add(healthBarRenderer);
			NineSlicedMask healthMask = new NineSlicedMask(infoBox.NineSlice);
			healthMask.CopySettingsFrom(WidgetRules.Instance.MaskedSimpleBox.ChildMask);
			infoBox.AddMask(healthMask, healthBarRenderer);
			_infoBox.AddChild(infoBox);

			// Part health text:
			_partHealth = new() {
				Location = new(infoBox.Left, infoBox.Bottom + 5),
				TextRenderer = { HAlignment = Halfling.Graphics.Text.HAlignment.Left, VAlignment = Halfling.Graphics.Text.VAlignment.Top,
					FontSize = 14, OversizeMode = Halfling.Graphics.Text.OversizeMode.None },
			};
			_infoBox.AddChild(_partHealth);

			// Box containing top-right buttons (hamburger menu, interior visibility toggle):
			LayoutBox topRightBtnBox = new LayoutBox {
				DockMode = DockMode.Right,
				NineSlice = { Flags = NineSliceFlags.None },
				AutoSize = { AutoWidthMode = AutoSizeMode.ShrinkToFit },
				Children = { LayoutAlgorithm = LayoutAlgorithms.TileTopRightVertical, BorderPadding = new(5), WidgetPadding = new(5) },
			};
			DockedChildren.Insert(0, topRightBtnBox);

			// Main menu:
			Menu = new MenuCategory(WidgetRules.Instance.HamburgerFlatButtonUp) {
				Size = new(24, 24),
				MenuBoxRectController = {
					SourceCorner = Corner.TopRight,
					TargetCorner = Corner.BottomRight,
				},
			};
			Menu.InputDeactivated += delegate {
				Menu.IconSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			};
			Menu.InputActivated += delegate {
				Menu.IconSprite.Shader = WidgetRules.Instance.HamburgerFlatButtonUp.IconSprite.Shader;
			};
			topRightBtnBox.AddChild(Menu);

			// Interior toggle button:
			_interiorToggleBtn = new ToggledImageButton(Settings.ShowInteriors ? Rules.RoofToggleOffIcon : Rules.RoofToggleOnIcon);
			_interiorToggleBtn.CopySettingsFrom(WidgetRules.Instance.FlatButton);
			_interiorToggleBtn.StateNormalSelectedNineSlice.CopySettingsFrom(_interiorToggleBtn.StateNormalNineSlice);
			_interiorToggleBtn.StateHighlightedSelectedNineSlice.CopySettingsFrom(_interiorToggleBtn.StateHighlightedNineSlice);
			_interiorToggleBtn.StatePressedSelectedNineSlice.CopySettingsFrom(_interiorToggleBtn.StatePressedNineSlice);
			_interiorToggleBtn.StateDisabledSelectedNineSlice.CopySettingsFrom(_interiorToggleBtn.StateDisabledNineSlice);
			_interiorToggleBtn.Size = new(24, 24);
			_interiorToggleBtn.IsSelected = Settings.ShowInteriors;
			_interiorToggleBtn.SelectionController.EnableDeselect = true;
			_interiorToggleBtn.ToolTips.TextProvider = Strings.KeyString("Hud/InteriorTip");
			_interiorToggleBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("Hud/SelectShip");
			_interiorToggleBtn.InputStateController.Hotkey = Inputs.View.ToggleInteriors;
			topRightBtnBox.AddChild(_interiorToggleBtn);
			// Selection writes back to Settings. OnUpdatingUIState re-reads Settings each frame,
			// so changes made elsewhere (e.g. the hotkey) stay in sync.
			_interiorToggleBtn.Selected += delegate {
				_interiorToggleBtn.ImageSprite.CopySpriteFrom(Rules.RoofToggleOffIcon);
				Settings.ShowInteriors = true;
			};
			_interiorToggleBtn.Deselected += delegate {
				_interiorToggleBtn.ImageSprite.CopySpriteFrom(Rules.RoofToggleOnIcon);
				Settings.ShowInteriors = false;
			};

			// Weapon-binding category & buttons:
			_weaponBindingsCategory = Menu.AddSubCategory(Strings.KeyString("Hud/WeaponBindings"));
			// Creates one checkbox per direct-control fire input, labelled with its 1-based index
			// and the input. Each checkbox is disabled when its input has no binding.
			_weaponBindingBtns = new MenuToggleItem[Inputs.Game.DirectControlFireWeapons.Length];
			for(int i = 0; i < _weaponBindingBtns.Length; i++) {
				CustomInput input = Inputs.Game.DirectControlFireWeapons[i];
				var btn = _weaponBindingsCategory.AddToggleItem(ToggleButton.Style.CheckBox, Strings.KeyStringFmt("Hud/WeaponBindingFmt", i+1, input));
				_weaponBindingBtns[i] = btn;
				_weaponBindingBtns[i].SelfInputActive = input.IsBounded;
				// Copies the loop index so each handler captures its own slot rather than the
				// final value of i.
				int binding = i;
				btn.Clicked += delegate { SetSelectedWeaponBindings(binding); };
			}
			_weaponBindingsCategory.AddSeparator();
			// The "none" entry unbinds the selected weapons by passing null.
			_weaponBindingNone = _weaponBindingsCategory.AddToggleItem(ToggleButton.Style.CheckBox, Strings.KeyString("Hud/WeaponBindingNone"));
			_weaponBindingNone.Clicked += delegate { SetSelectedWeaponBindings(null); };

			Garvetix.Gui.WidgetRules.AddBlur(this);
			// The per-frame refresh runs before input is processed, so clicks act on up-to-date
			// enabled states.
			this.BeforeInputWhileActive(OnUpdatingUIState);
			Deactivated += OnDeactivated;
		}

		public bool HasPartsToDisplay() => Sim.PlayerInput.SelectedParts.Count > 0;

		/// <summary>
		/// Refreshes visibility first, then the menu's enabled state, because the menu depends on
		/// whether the weapon-binding category was just shown. The command count and filler are
		/// worked out last, after every command button's SelfActive is final.
		/// </summary>
		void OnUpdatingUIState(object? sender, EventArgs e) {
			_interiorToggleBtn.SelfActive = Sim.PlayerInput.SelectedShips.Any(s => s.IsViewableByLocalPlayer);
			_interiorToggleBtn.IsSelected = Settings.ShowInteriors;

			UpdateWeaponButtons();
			UpdateAutoThrustButtons();
			UpdatePartIcons();

			// For example, with no direct-controllable weapons selected the bindings category is
			// hidden. If nothing else is active, the menu becomes disabled.
			Menu.SelfInputActive = Menu.MenuBox.Children.Any(w => w.SelfActive);

			Part? singleSelectedPart = Sim.PlayerInput.GetSingleSelectedPart();
			if(singleSelectedPart != null) {
				UpdateForSinglePart(singleSelectedPart);
			} else {
				UpdateForMultipleParts();
			}

			// With 3 visible commands the filler shows (3 & 1 == 1); with 4 it hides; with 0 the
			// whole box hides.
			int commandCount = _commandsBox.Children.Count(w => w != _extraCmdBtn && w.SelfActive);
			_commandsBox.SelfActive = commandCount > 0;
			_extraCmdBtn.SelfActive = (commandCount & 1) == 1;

			// The direct-control toggle hotkey is handled here. The ships card is refreshed first
			// so its button's enabled state is current, and only then is the button flipped. The
			// click sound uses the button's audio group, falling back to the root's default, then
			// the global default.
			if(Inputs.Game.DirectControlToggle.WasReleased) {
				Game.Gui.ShipGui.ShipsCard.ForceUpdateUIState();
				var btn = Game.Gui.ShipGui.ShipsCard.DirectControlBtn;
				if(btn.SelfInputActive) {
					btn.IsSelected = !btn.IsSelected;
					if(btn.ClickAudio.Sound != null) { Halfling.App.Audio.Play(btn.ClickAudio.Sound, btn.ClickAudio.AudioGroup ?? Root.DefaultAudioGroup ?? GuiRoot.GlobalDefaultAudioGroup); }
				}
			}
		}

		/// <summary>
		/// Ships the local player cannot command are skipped. A weapon counts as targetable only if
		/// it can take explicit targets and shows target buttons. The checkboxes show the union of
		/// bindings: for example, weapons bound to slots 0 and 2 plus one unbound weapon check
		/// entries 1, 3 and "none".
		/// </summary>
		void UpdateWeaponButtons() {
			using var weaponBindings = TempArray<bool>.AllocExact(_weaponBindingBtns.Length, out var boundWeapons);
			bool anyWeapon = false, anyCommandableWeapon = false, anyDirectControl = false, anyUnboundWeapon = false;
			foreach(Part part in Sim.PlayerInput.SelectedParts) {
				if(!part.Ship.Commands.IsCommandableByLocalPlayer) { continue; }
				foreach(Weapon weapon in Weapon.GetAllOnPart(part)) {
					bool targetable = weapon.Rules.CanBeGivenExplicitTarget && weapon.Rules.ShowTargetButtons;
					if(targetable) { anyWeapon = true; }
					bool hasControl = weapon.Ship.Commands.CanExecuteCommandsFromLocalPlayer;
					if(targetable && hasControl) { anyCommandableWeapon = true; }
					if(!hasControl || !weapon.Rules.AllowDirectControl) { continue; }
					anyDirectControl = true;
					if(weapon.DirectControlBinding == null) { anyUnboundWeapon = true; } 
					else { boundWeapons[weapon.DirectControlBinding.Value] = true; }
				}
			}
			_targetBtn.SelfActive = anyWeapon;
			_targetBtn.SelfInputActive = anyCommandableWeapon;
			_cancelTargetsBtn.SelfActive = anyWeapon;
			// Enabled only when some selected weapon on a ship accepting local commands shows a
			// current target.
			if(_cancelTargetsBtn.SelfActive) {
				_cancelTargetsBtn.SelfInputActive = Sim.PlayerInput.HasSelectedWeapons(w => w.ExplicitTargets.CurDisplayedTarget != null && w.Ship.Commands.CanExecuteCommandsFromLocalPlayer);
			}
			_weaponBindingsCategory.SelfActive = anyDirectControl;
			for(int i = 0; i < _weaponBindingBtns.Length; i++) {
				_weaponBindingBtns[i].IsSelected = boundWeapons[i];
			}
			_weaponBindingNone.IsSelected = anyUnboundWeapon;
		}

		/// <summary>
		/// The button shows as selected if any selected thruster is auto-firing. A mixed selection
		/// therefore shows "on", and clicking it turns auto-thrust off.
		/// </summary>
		void UpdateAutoThrustButtons() {
			bool anyThruster = false, anyCommandableThruster = false, anyAutoFiring = false;
			foreach(Part part in Sim.PlayerInput.SelectedParts) {
				if(!part.Ship.Commands.IsCommandableByLocalPlayer) { continue; }
				foreach(Thruster thruster in Thruster.GetAllOnPart(part)) {
					anyThruster = true;
					if(thruster.Ship.Commands.CanExecuteCommandsFromLocalPlayer) { anyCommandableThruster = true; }
					if(IsThrusterAutoFiring(thruster)) { anyAutoFiring = true; }
				}
			}
			_autoThrustBtn.SelfActive = anyThruster;
			_autoThrustBtn.SelfInputActive = anyCommandableThruster;
			_autoThrustBtn.IsSelected = anyAutoFiring;
		}

		/// <summary>
		/// Counts the selected parts per type, drops buttons for types no longer selected, then
		/// creates buttons for new types and refreshes every count label. Removal is collected into
		/// a list first because _partButtons cannot be modified while its keys are enumerated.
		/// </summary>
		void UpdatePartIcons() {
			using var counts = TempDictionary<PartRules, int>.Alloc();
			foreach(Part part in Sim.PlayerInput.SelectedParts) {
				counts.TryGetValue(part.Rules, out int count);
				counts[part.Rules] = count + 1;
			}

			using var itemsToRemove = TempList<PartRules>.Alloc();
			foreach(PartRules rules in _partButtons.Keys) {
				counts.TryGetValue(rules, out int count);
				if(count == 0) { itemsToRemove.Add(rules); }
			}
			foreach(PartRules rules in itemsToRemove) {
				_partsBox.Children.Remove(_partButtons[rules]);
				_partButtons.Remove(rules);
			}

			// Icon size is the card's screen height minus 20, floored to a multiple of 2; for
			// example, 119 gives 99 and then 98. Existing buttons keep the size they were created
			// with.
			float btnSize = Mathx.MultipleFloor(NineSlice.ScreenRect.Height - 20, 2);
			foreach(var (rules, count) in counts) {
				if(!_partButtons.TryGetValue(rules, out var btn)) {
					btn = new(rules.EditorIcon) {
						Height = btnSize, Width = btnSize,
						StateNormalNineSlice = { Flags = NineSliceFlags.None },
						StateHighlightedNineSlice = { Flags = NineSliceFlags.None },
						StatePressedNineSlice = { Flags = NineSliceFlags.None },
						StateDisabledNineSlice = { Flags = NineSliceFlags.None },
						StateNormalTextRenderer = {
							HAlignment = Halfling.Graphics.Text.HAlignment.Right,
							VAlignment = Halfling.Graphics.Text.VAlignment.Bottom,
							FontSize = 24,
							Font = WidgetRules.Instance.ShadowFont,
						},
					};
					btn.StateHighlightedTextRenderer.CopySettingsFrom(btn.StateNormalTextRenderer);
					btn.StatePressedTextRenderer.CopySettingsFrom(btn.StateNormalTextRenderer);
					btn.StateDisabledTextRenderer.CopySettingsFrom(btn.StateNormalTextRenderer);
					// When only one part type is shown, or focus-cursor mode is on, the click
					// focuses the camera on the whole selection. It also follows a single selected
					// ship. Otherwise the click narrows the selection: with the append modifier it
					// drops this type, and without it it keeps only this type.
					btn.Clicked += delegate {
						if(_partButtons.Count == 1 || Inputs.View.FocusCursorMode) {
							Sim.Camera.ViewController.FocusOn(Sim.PlayerInput.SelectedParts, Inputs.Game.AppendSelection, true);
							if(Sim.PlayerInput.GetSingleSelectedShip(true) is {} ship) {
								Sim.Camera.ViewController.SetFrameOfReference(ship, true);
								Sim.Camera.ViewController.SetFrameOfRotation(Inputs.View.FocusCursorMode ? ship : null, true, Inputs.View.FocusCursorMode);
							}
						} else {
							// If this is an auxiliary click (e.g. shift-click):
							if(Inputs.Game.AppendSelection) {
								Sim.PlayerInput.DeselectParts(p => p.Rules == rules, playSound: true);
							} else {
								Sim.PlayerInput.DeselectParts(p => p.Rules != rules, playSound: false);
								Halfling.App.Audio.Play(Sim.Rules.SimGui.PartSelectSound, AudioGroups.Interface);
							}
						}
					};
					// Alt-click focuses on just this type's parts. The frame of reference (and, in
					// focus-cursor mode, rotation) follows their ship only when all of them share
					// one ship.
					btn.ConfigureAltClick(Inputs.General.UIFocusClick, delegate {
						var parts = new List<Part>(Sim.PlayerInput.SelectedParts.Where(p => p.Rules == rules));
						Sim.Camera.ViewController.FocusOn(parts, Inputs.Game.AppendSelection, true);
						// If all the parts are from the same ship, also set frame of reference to it:
						bool allSameShip = parts.All(p => p.Ship == parts[0].Ship);
						Sim.Camera.ViewController.SetFrameOfReference(allSameShip ? parts[0].Ship : null, true);
						Sim.Camera.ViewController.SetFrameOfRotation(allSameShip && Inputs.View.FocusCursorMode ? parts[0].Ship : null, true, allSameShip && Inputs.View.FocusCursorMode);
					});
					_partsBox.AddChild(btn);
					_partButtons.Add(rules, btn);
				}
				// For example, 3 parts show "x3 " and a single part shows no text.
				btn.Text = count > 1 ? $"x{count} " : "";
				// The tooltip uses the same button-count test as the click handler, so it
				// describes what a click will do.
				btn.ToolTips.TextProvider = _partButtons.Count > 1 ? Strings.KeyString("Hud/ClickToSelect") :  Strings.KeyString("Hud/ClickToFocus");
			}
			// Row width is n icons plus n−1 gaps plus both border paddings. For example, 3 icons
			// of 98 with a 10 gap take 294 + 20, plus borders.
			_partsBoxDesiredSizeProvider.DesiredScreenWidth = btnSize * _partButtons.Count + _partsBox.Children.WidgetPadding.X * (_partButtons.Count - 1)
				+ _partsBox.Children.BorderPadding.Left + _partsBox.Children.BorderPadding.Right;
		}

		/// <summary>
		/// Shows the part's localized name and its current and maximum health.
		/// </summary>
		void UpdateForSinglePart(Part part) {
			_infoBox.SelfActive = true;
			_partName.Text = part.Rules.NameKey.Text;
			_partHealth.Text = Strings.FormatText("Hud/PartHealthFmt", part.Health, part.Rules.MaxHealth);
		}

		void UpdateForMultipleParts() {
			_infoBox.SelfActive = false;
		}

		/// <summary>
		/// Drops all part icons when the card hides. UpdatePartIcons rebuilds them from scratch the
		/// next time the card is active.
		/// </summary>
		void OnDeactivated(object? sender, EventArgs e) {
			_partsBox.Children.Clear();
			_partButtons.Clear();
		}

		/// <summary>
		/// A thruster auto-fires when its ship's displayed command is an AutoThrustCommand whose
		/// thruster set contains the thruster's part.
		/// </summary>
		static bool IsThrusterAutoFiring(Thruster thruster)
			=> thruster.Ship.Commands.CurDisplayedCommand is AutoThrustCommand { Thrusters: var thrusters }
			&& thrusters.Contains(thruster.Part);

		/// <summary>
		/// Groups the selected thruster parts by ship, skipping ships that do not accept local
		/// commands. For each ship it then merges these parts into, or subtracts them from, the
		/// thruster set of the ship's current auto-thrust command. A replacement command is
		/// enqueued only if the set actually changed. If removal leaves the set empty, the ship's
		/// commands are cleared instead.
		/// </summary>
		void SetAutoThrust(bool autoThrust) {
			Dictionary<Ship, HashSet<Part>> selectedThrusters = new();
			foreach(Part part in Sim.PlayerInput.SelectedParts) {
				if(!part.Ship.Commands.CanExecuteCommandsFromLocalPlayer) { continue; }
				foreach(Thruster thruster in Thruster.GetAllOnPart(part)) {
					if(!selectedThrusters.TryGetValue(thruster.Ship, out var set)) {
						selectedThrusters.Add(thruster.Ship, set = new());
					}
					set.Add(thruster.Part);
				}
			}
			foreach(var (ship, parts) in selectedThrusters) {
				var oldThrusters = new HashSet<Part>();
				// When the ship has no auto-thrust command showing, the starting set is empty.
				// Turning off then changes nothing, while turning on enqueues a command for just
				// the selected parts.
				if(ship.Commands.CurDisplayedCommand is AutoThrustCommand curCmd) { oldThrusters.AddRange(curCmd.Thrusters); }
				if(autoThrust) {
					bool added = false;
					foreach(Part part in parts) { if(oldThrusters.Add(part)) { added = true; } }
					// Don't enqueue a new autothrust command if the currently displayed one already covers all the selected parts
					if(added) {
						var cmd = new AutoThrustCommand(ship, ship.Commands.AllocLocalCommandID(), oldThrusters, false);
						Game.NetManager.EnqueueInput(new MPEnqueueCommandsInput(cmd, false, false));
					}
				} else {
					bool removed = false;
					foreach(Part part in parts) { if(oldThrusters.Remove(part)) { removed = true; } }
					// Don't enqueue a new autothrust (or removal) command if the given parts aren't part of the currently displayed one.
					if(removed) {
						if(oldThrusters.Count > 0) {
							var cmd = new AutoThrustCommand(ship, ship.Commands.AllocLocalCommandID(), oldThrusters, false);
							Game.NetManager.EnqueueInput(new MPEnqueueCommandsInput(cmd, false, false));
						} else {
							Game.NetManager.EnqueueInput(MPRemoveCommandInput.ClearCommands(ship, true));
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears targets only on selected weapons whose ship accepts commands from the local
		/// player. The input is sent as one batch.
		/// </summary>
		void OnCancelTargetsClicked(object? sender, EventArgs e) {
			using var weapons = TempList<Weapon>.Alloc();
			Sim.PlayerInput.GetSelectedWeapons(weapons);
			var input = new MPClearTargetsInput();
			foreach(var weapon in weapons) {
				if(weapon.Ship.Commands.CanExecuteCommandsFromLocalPlayer) { input.Weapons.Add(weapon); }
			}
			Game.NetManager.EnqueueInput(input);
		}

		/// <summary>
		/// Assigns the same binding slot, or none when null, to every direct-controllable weapon on
		/// selected parts of ships that accept local commands. All changes go out as a single
		/// input.
		/// </summary>
		void SetSelectedWeaponBindings(int? binding) {
			var input = new MPSetWeaponBindingsInput();
			foreach(var part in Sim.PlayerInput.SelectedParts) {
				if(!part.Ship.Commands.CanExecuteCommandsFromLocalPlayer) { continue; }
				foreach(var weapon in Weapon.GetAllOnPart(part)) {
					if(!weapon.Rules.AllowDirectControl) { continue; }
					input.Bindings.Add((weapon, binding));
				}
			}
			Game.NetManager.EnqueueInput(input);
		}
	}
}
