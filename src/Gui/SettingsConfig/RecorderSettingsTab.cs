/*
 * Stages the four recorder values in fields copied from Settings when the tab object is created.
 * The controls built by CreateSettingsGui write into those fields, HasChanges compares them with
 * Settings, and ApplySettings copies them back. Nothing reaches Settings until ApplySettings runs.
 */
using Garvetix.Localization;
using Halfling.Gui;

namespace Garvetix.Gui.SettingsConfig;

/// <summary>
/// Settings of the GIF recorder: whether it records at all, and the length, frame rate and height
/// of the GIFs it saves.
/// </summary>
class RecorderSettingsTab : SettingsTab
{
	/// <summary>
	/// These staged copies are read once, at construction. GUI edits land here and stay here until
	/// ApplySettings.
	/// </summary>
	bool _enabled = Settings.EnableGifRecorder;
	int _seconds = Settings.GifRecorderSeconds;
	int _framerate = Settings.GifRecorderFramerate;
	int _resolution = Settings.GifRecorderResolution;

	public override bool HasChanges()
	{
		// A value edited away and back to its stored number counts as no change.
		return _enabled != Settings.EnableGifRecorder
			|| _seconds != Settings.GifRecorderSeconds
			|| _framerate != Settings.GifRecorderFramerate
			|| _resolution != Settings.GifRecorderResolution;
	}

	public override void ApplySettings()
	{
		Settings.EnableGifRecorder = _enabled;
		Settings.GifRecorderSeconds = _seconds;
		Settings.GifRecorderFramerate = _framerate;
		Settings.GifRecorderResolution = _resolution;
	}

	public override void CreateSettingsGui(ScrollBox page)
	{
		var box = CreateCategoryBox(page, Strings.KeyString("Settings/GifRecorder/RecorderLbl"));

		var enabled = new ToggleButton
		{
			TextProvider = Strings.KeyString("Settings/GifRecorder/Enable"),
			ToolTips = { TextProvider = Strings.KeyString("Settings/GifRecorder/EnableTip") },
			Height = 32,
			IsSelected = _enabled
		};
		box.AddChild(enabled);

		var seconds = new IntEditField
		{
			ToolTips = { TextProvider = Strings.KeyString("Settings/GifRecorder/SecondsTip") },
			Height = 32,
			MinValue = 1,
			Value = _seconds
		};
		// Reads the field's parsed Value rather than its text. The field keeps it at MinValue 1 or
		// more.
		seconds.TextChanged += (_, _) => _seconds = seconds.Value;
		var secondsBox = UITools.WrapInLabeledBox(seconds, Strings.KeyString("Settings/GifRecorder/Seconds"), 60);
		box.AddChild(secondsBox);

		var framerate = new IntEditField
		{
			ToolTips = { TextProvider = Strings.KeyString("Settings/GifRecorder/FramerateTip") },
			Height = 32,
			MinValue = 1,
			Value = _framerate
		};
		framerate.TextChanged += (_, _) => _framerate = framerate.Value;
		var framerateBox = UITools.WrapInLabeledBox(framerate, Strings.KeyString("Settings/GifRecorder/Framerate"), 60);
		box.AddChild(framerateBox);

		var resolution = new IntEditField
		{
			ToolTips = { TextProvider = Strings.KeyString("Settings/GifRecorder/ResolutionTip") },
			Height = 32,
			MinValue = 1,
			Value = _resolution
		};
		resolution.TextChanged += (_, _) => _resolution = resolution.Value;
		var resolutionBox = UITools.WrapInLabeledBox(resolution, Strings.KeyString("Settings/GifRecorder/Resolution"), 60);
		box.AddChild(resolutionBox);

		// The recording options matter only while the recorder is on.
		void updateRows()
		{
			// Only input is switched off. The staged values are kept and still written by
			// ApplySettings while the recorder is off.
			secondsBox.SelfInputActive = _enabled;
			framerateBox.SelfInputActive = _enabled;
			resolutionBox.SelfInputActive = _enabled;
		}
		// Stores the new state first, because updateRows reads the field, not the button.
		enabled.SelectionChanged += (_, _) =>
		{
			_enabled = enabled.IsSelected;
			updateRows();
		};
		// Matches the rows to the starting state before any toggle happens.
		updateRows();
	}
}
