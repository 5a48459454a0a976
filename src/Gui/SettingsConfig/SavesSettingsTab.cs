/*
 * Stages the save settings in fields copied from Settings at construction. The auto-save interval
 * is kept as whole minutes. The controls from CreateSettingsGui write into the fields, HasChanges
 * compares them with Settings using the same minute rounding, and ApplySettings writes them and
 * then re-reads the clamped numbers. Some rows are greyed out by their toggles, but their values
 * are still staged and applied.
 */
using System;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Timing;

namespace Garvetix.Gui.SettingsConfig;

/// <summary>
/// Settings of saving: auto saves (on or off, their interval, how many to keep, and whether to save
/// before FTL jumps), how many quick saves to keep, and the saving of lost ships. Values are staged
/// here and written to Settings on apply, which clamps them to their minimums.
/// </summary>
class SavesSettingsTab : SettingsTab
{
	bool _autoSave = Settings.AutoSave;
	/// <summary>
	/// The interval is kept as whole minutes with Math.Round's default to-even rounding. For
	/// example, 90 seconds is 1.5 minutes and becomes 2, while 150 seconds is 2.5 and also becomes
	/// 2.
	/// </summary>
	int _autoSaveIntervalMinutes = (int)Math.Round(Settings.AutoSaveInterval.TotalMinutes);
	int _autoSavesToKeep = Settings.AutoSavesToKeep;
	int _quickSavesToKeep = Settings.QuickSavesToKeep;
	bool _ftlAutoSave = Settings.FtlAutoSave;
	bool _saveLostShips = Settings.SaveLostShips;
	int _lostShipsToKeep = Settings.LostShipsToKeep;

	public override bool HasChanges()
	{
		// Rounding the stored interval the same way means an interval that is not in whole minutes
		// shows no change as long as the field is untouched.
		return _autoSave != Settings.AutoSave
			|| _autoSaveIntervalMinutes != (int)Math.Round(Settings.AutoSaveInterval.TotalMinutes)
			|| _autoSavesToKeep != Settings.AutoSavesToKeep
			|| _quickSavesToKeep != Settings.QuickSavesToKeep
			|| _ftlAutoSave != Settings.FtlAutoSave
			|| _saveLostShips != Settings.SaveLostShips
			|| _lostShipsToKeep != Settings.LostShipsToKeep;
	}

	public override void ApplySettings()
	{
		Settings.AutoSave = _autoSave;
		// Every apply writes a whole number of minutes. A stored 90-second interval therefore
		// becomes 2 minutes even when only another setting changed.
		Settings.AutoSaveInterval = Time.FromMinutes(_autoSaveIntervalMinutes);
		Settings.AutoSavesToKeep = _autoSavesToKeep;
		Settings.QuickSavesToKeep = _quickSavesToKeep;
		Settings.FtlAutoSave = _ftlAutoSave;
		Settings.SaveLostShips = _saveLostShips;
		Settings.LostShipsToKeep = _lostShipsToKeep;
		// The setters clamp, so the staged values take what was really stored.
		_autoSaveIntervalMinutes = (int)Math.Round(Settings.AutoSaveInterval.TotalMinutes);
		// The two booleans are not re-read. Only the numeric values are refreshed from what the
		// getters now return.
		_autoSavesToKeep = Settings.AutoSavesToKeep;
		_quickSavesToKeep = Settings.QuickSavesToKeep;
		_lostShipsToKeep = Settings.LostShipsToKeep;
	}

	public override void CreateSettingsGui(ScrollBox page)
	{
		var autoSavesBox = CreateCategoryBox(page, Strings.KeyString("Settings/Saves/AutoSavesLbl"));

		var autoSave = new ToggleButton
		{
			TextProvider = Strings.KeyString("Settings/Saves/AutoSave"),
			ToolTips = { TextProvider = Strings.KeyString("Settings/Saves/AutoSaveTip") },
			Height = 32,
			IsSelected = _autoSave
		};
		autoSavesBox.AddChild(autoSave);

		var interval = new IntEditField
		{
			ToolTips = { TextProvider = Strings.KeyString("Settings/Saves/AutoSaveIntervalTip") },
			Height = 32,
			MinValue = (int)Math.Ceiling(Settings.MIN_AUTO_SAVE_INTERVAL.TotalMinutes),
			Value = _autoSaveIntervalMinutes
		};
		interval.TextChanged += (_, _) => _autoSaveIntervalMinutes = interval.Value;
		var intervalBox = UITools.WrapInLabeledBox(interval, Strings.KeyString("Settings/Saves/AutoSaveInterval"), 60);
		autoSavesBox.AddChild(intervalBox);

		var autoSavesToKeep = new IntEditField
		{
			ToolTips = { TextProvider = Strings.KeyString("Settings/Saves/AutoSavesToKeepTip") },
			Height = 32,
			MinValue = Settings.MIN_AUTO_SAVES_TO_KEEP,
			Value = _autoSavesToKeep
		};
		autoSavesToKeep.TextChanged += (_, _) => _autoSavesToKeep = autoSavesToKeep.Value;
		var autoSavesToKeepBox = UITools.WrapInLabeledBox(autoSavesToKeep, Strings.KeyString("Settings/Saves/AutoSavesToKeep"), 60);
		autoSavesBox.AddChild(autoSavesToKeepBox);

		var ftlAutoSave = new ToggleButton
		{
			TextProvider = Strings.KeyString("Settings/Saves/FtlAutoSave"),
			ToolTips = { TextProvider = Strings.KeyString("Settings/Saves/FtlAutoSaveTip") },
			Height = 32,
			IsSelected = _ftlAutoSave
		};
		// This toggle stays usable while auto saving is off, since updateAutoSaveRows leaves it
		// out.
		ftlAutoSave.SelectionChanged += (_, _) => _ftlAutoSave = ftlAutoSave.IsSelected;
		autoSavesBox.AddChild(ftlAutoSave);

		// The interval and count only matter while auto saving is on.
		void updateAutoSaveRows()
		{
			intervalBox.SelfInputActive = _autoSave;
			autoSavesToKeepBox.SelfInputActive = _autoSave;
		}
		// Stores the new state before updating the rows, because they read _autoSave.
		autoSave.SelectionChanged += (_, _) =>
		{
			_autoSave = autoSave.IsSelected;
			updateAutoSaveRows();
		};
		// Syncs the rows with the starting value of auto saving.
		updateAutoSaveRows();

		// Quick saves have no on/off toggle, so this field is always editable.
		var quickSavesBox = CreateCategoryBox(page, Strings.KeyString("Settings/Saves/QuickSavesLbl"));
		var quickSavesToKeep = new IntEditField
		{
			ToolTips = { TextProvider = Strings.KeyString("Settings/Saves/QuickSavesToKeepTip") },
			Height = 32,
			MinValue = Settings.MIN_QUICK_SAVES_TO_KEEP,
			Value = _quickSavesToKeep
		};
		quickSavesToKeep.TextChanged += (_, _) => _quickSavesToKeep = quickSavesToKeep.Value;
		quickSavesBox.AddChild(UITools.WrapInLabeledBox(quickSavesToKeep, Strings.KeyString("Settings/Saves/QuickSavesToKeep"), 60));

		var lostShipsBox = CreateCategoryBox(page, Strings.KeyString("Settings/Saves/LostShipsLbl"));
		var saveLostShips = new ToggleButton
		{
			TextProvider = Strings.KeyString("Settings/Saves/SaveLostShips"),
			ToolTips = { TextProvider = Strings.KeyString("Settings/Saves/SaveLostShipsTip") },
			Height = 32,
			IsSelected = _saveLostShips
		};
		lostShipsBox.AddChild(saveLostShips);

		var lostShipsToKeep = new IntEditField
		{
			ToolTips = { TextProvider = Strings.KeyString("Settings/Saves/LostShipsToKeepTip") },
			Height = 32,
			MinValue = Settings.MIN_LOST_SHIPS_TO_KEEP,
			Value = _lostShipsToKeep
		};
		lostShipsToKeep.TextChanged += (_, _) => _lostShipsToKeep = lostShipsToKeep.Value;
		var lostShipsToKeepBox = UITools.WrapInLabeledBox(lostShipsToKeep, Strings.KeyString("Settings/Saves/LostShipsToKeep"), 60);
		lostShipsBox.AddChild(lostShipsToKeepBox);
		// The same order as the auto-save toggle: store the state, then enable or disable the row.
		saveLostShips.SelectionChanged += (_, _) =>
		{
			_saveLostShips = saveLostShips.IsSelected;
			lostShipsToKeepBox.SelfInputActive = _saveLostShips;
		};
		// The initial sync goes after the handler, once lostShipsToKeepBox exists.
		lostShipsToKeepBox.SelfInputActive = _saveLostShips;
	}
}
