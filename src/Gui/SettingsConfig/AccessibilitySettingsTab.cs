/*
 * Keeps the pending accessibility choices in fields copied from Settings when the tab is created,
 * and the widgets change only those fields. HasChanges compares the fields with Settings, and
 * ApplySettings writes them back. The colour drop list sets all four colours together through
 * SetColors, either to null or to one preset's four colours. Each toggle rewrites its field
 * whenever its selection changes.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Localization;
using Halfling.Graphics;
using Halfling.Gui;

namespace Garvetix.Gui.SettingsConfig;

/// <summary>
/// Accessibility settings: the colours of the player, enemies, allies and neutrals, picked from
/// the colourblind presets of the rules (or the rules' defaults), and turning off the dimming
/// behind dialogs and the flicker of blueprints.
/// </summary>
class AccessibilitySettingsTab : SettingsTab
{
	/// <summary>
	/// Null means no override for that side, so the rules' default colour is used.
	/// </summary>
	Color? _playerColor = Settings.PlayerColor;
	Color? _enemyColor = Settings.EnemyColor;
	Color? _allyColor = Settings.AllyColor;
	Color? _neutralColor = Settings.NeutralColor;
	bool _dontDimDialogBackgrounds = Settings.DontDimDialogBackgrounds;
	bool _dontFlickerBlueprints = Settings.DontFlickerBlueprints;

	public override bool HasChanges()
	{
		// Nullable comparison: two nulls are equal, while null against any colour counts as a
		// change.
		return _playerColor != Settings.PlayerColor
			|| _enemyColor != Settings.EnemyColor
			|| _allyColor != Settings.AllyColor
			|| _neutralColor != Settings.NeutralColor
			|| _dontDimDialogBackgrounds != Settings.DontDimDialogBackgrounds
			|| _dontFlickerBlueprints != Settings.DontFlickerBlueprints;
	}

	public override void ApplySettings()
	{
		Settings.PlayerColor = _playerColor;
		Settings.EnemyColor = _enemyColor;
		Settings.AllyColor = _allyColor;
		Settings.NeutralColor = _neutralColor;
		Settings.DontDimDialogBackgrounds = _dontDimDialogBackgrounds;
		Settings.DontFlickerBlueprints = _dontFlickerBlueprints;
	}

	public override void CreateSettingsGui(ScrollBox page)
	{
		var colorsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Accessibility/ColorsLbl"));

		var presets = new DropList();
		presets.ToolTips.TextProvider = Strings.KeyString("Settings/Accessibility/ColorPresetTip");
		// The first entry clears the overrides, so the rules' default colours apply.
		var defaultItem = new ListItem { TextProvider = Strings.KeyString("Settings/Accessibility/DefaultColors") };
		defaultItem.Selected += (_, _) => SetColors(null, null, null, null);
		presets.AddChild(defaultItem);
		// If no preset matches all four current colours, the default entry is the one shown, even
		// when some colours are not null.
		ListItem selected = defaultItem;
		foreach (ColorblindPreset preset in GameApp.Rules.Game.GameGui.Colors.ColorblindPresets)
		{
			var item = new ListItem { TextProvider = preset.NameKey };
			ColorblindPreset chosen = preset;
			item.Selected += (_, _) => SetColors(chosen.PlayerColor, chosen.EnemyColor, chosen.AllyColor, chosen.NeutralColor);
			presets.AddChild(item);
			// All four colours must match. If two presets share the same colours, the later one
			// ends up selected.
			if (_playerColor == preset.PlayerColor && _enemyColor == preset.EnemyColor &&
				_allyColor == preset.AllyColor && _neutralColor == preset.NeutralColor)
				selected = item;
		}
		presets.SelectedWidget = selected;
		colorsBox.AddChild(UITools.WrapInLabeledBox(presets, Strings.KeyString("Settings/Accessibility/ColorPreset"), 50));

		var displayBox = CreateCategoryBox(page, Strings.KeyString("Settings/Accessibility/DisplayLbl"));

		var dontDim = new ToggleButton
		{
			TextProvider = Strings.KeyString("Settings/Accessibility/DontDimDialogBackgrounds"),
			ToolTips = { TextProvider = Strings.KeyString("Settings/Accessibility/DontDimDialogBackgroundsTip") },
			Height = 32,
			IsSelected = _dontDimDialogBackgrounds
		};
		dontDim.SelectionChanged += (_, _) => _dontDimDialogBackgrounds = dontDim.IsSelected;
		displayBox.AddChild(dontDim);

		var dontFlicker = new ToggleButton
		{
			TextProvider = Strings.KeyString("Settings/Accessibility/DontFlickerBlueprints"),
			ToolTips = { TextProvider = Strings.KeyString("Settings/Accessibility/DontFlickerBlueprintsTip") },
			Height = 32,
			IsSelected = _dontFlickerBlueprints
		};
		dontFlicker.SelectionChanged += (_, _) => _dontFlickerBlueprints = dontFlicker.IsSelected;
		displayBox.AddChild(dontFlicker);
	}

	/// <summary>
	/// Only the pending fields change here, so nothing takes effect until ApplySettings runs.
	/// </summary>
	void SetColors(Color? player, Color? enemy, Color? ally, Color? neutral)
	{
		_playerColor = player;
		_enemyColor = enemy;
		_allyColor = ally;
		_neutralColor = neutral;
	}
}
