/*
 * Builds the audio settings page from four volume sliders and three toggles. The sliders write
 * into Settings as soon as they move, and the volumes captured when the tab is created let
 * RevertSettings restore them. The toggles change only local copies until ApplySettings copies
 * them to Settings. HasChanges compares both kinds of saved value against Settings. Three of the
 * sliders play a preview tone in their audio group, and the tone loops until an input ends that is
 * not a UI click on this page.
 */
using System;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Audio;
using Halfling.Gui;
using Halfling.Input;

namespace Garvetix.Gui.SettingsConfig;

class AudioSettingsTab : SettingsTab
{
	/// <summary>
	/// Volumes as they were when the tab was created. Sliders change Settings live, so these are
	/// the values RevertSettings restores, and ApplySettings refreshes them.
	/// </summary>
	float _originalMasterVolume = Settings.MasterVolume;
	float _originalEffectsVolume = Settings.EffectsVolume;
	float _originalMusicVolume = Settings.MusicVolume;
	float _originalInterfaceVolume = Settings.InterfaceVolume;

	/// <summary>
	/// Pending toggle choices. Settings only receives them in ApplySettings.
	/// </summary>
	bool _muteWhenUnfocused = Settings.MuteWhenUnfocused;
	bool _playFriendlyPings = Settings.PlayFriendlyPings;
	bool _playEnemyPings = Settings.PlayEnemyPings;

	/// <summary>
	/// The preview tone held between calls. It is retained so it stays usable until it is replaced
	/// and released.
	/// </summary>
	SoundInstance? _volTone;

	public override bool HasChanges()
	{
		// Floats are compared exactly with Equals, so dragging a slider back to its exact starting
		// value counts as no change.
		return 
			!_originalMasterVolume.Equals(Settings.MasterVolume)
			|| !_originalEffectsVolume.Equals(Settings.EffectsVolume)
			|| !_originalMusicVolume.Equals(Settings.MusicVolume)
			|| !_originalInterfaceVolume.Equals(Settings.InterfaceVolume)
			|| _muteWhenUnfocused != Settings.MuteWhenUnfocused
			|| _playFriendlyPings != Settings.PlayFriendlyPings
			|| _playEnemyPings != Settings.PlayEnemyPings
			;
	}

	public override void ApplySettings()
	{
		// The volumes are already in Settings, so applying writes only the toggles. It then moves
		// the volume snapshots to the current state so a later revert returns here.
		Settings.MuteWhenUnfocused = _muteWhenUnfocused;
		Settings.PlayFriendlyPings = _playFriendlyPings;
		Settings.PlayEnemyPings = _playEnemyPings;

		_originalMasterVolume = Settings.MasterVolume;
		_originalEffectsVolume = Settings.EffectsVolume;
		_originalMusicVolume = Settings.MusicVolume;
		_originalInterfaceVolume = Settings.InterfaceVolume;
	}

	public override void RevertSettings()
	{
		// Only the volumes are restored here. The toggle fields keep whatever was last selected.
		Settings.MasterVolume = _originalMasterVolume;
		Settings.EffectsVolume = _originalEffectsVolume;
		Settings.MusicVolume = _originalMusicVolume;
		Settings.InterfaceVolume = _originalInterfaceVolume;
	}

	public override void CreateSettingsGui(ScrollBox page)
	{
		var masterVolume = new ScrollBar(WidgetRules.Instance.HorizontalSlider);
		masterVolume.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/MasterVolTip");
		masterVolume.MinValue = 0;
		masterVolume.MaxValue = 1;
		// The range is 0 to 1 and both step sizes are 0.1, so one increment or page moves the
		// volume by a tenth, for example from 0.5 to 0.6.
		masterVolume.PageSize = 0.1f;
		masterVolume.IncrementAmount = 0.1f;
		masterVolume.Value = Settings.MasterVolume;
		page.AddChild(UITools.WrapInLabeledBox(masterVolume, Strings.KeyString("Settings/Audio/MasterVol"), 35, 32, false));
		// The handler is attached after Value is set, so building the page neither writes Settings
		// nor plays a tone.
		masterVolume.ValueChanged += (_, _) =>
		{
			Settings.MasterVolume = masterVolume.Value;
			PlayVolumeTone(GameApp.Rules.Menus.MasterVolumeAdjustSound, AudioGroups.Master, page);
		};

		var effectsVolume = new ScrollBar(WidgetRules.Instance.HorizontalSlider);
		effectsVolume.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/EffectsVolTip");
		effectsVolume.MinValue = 0;
		effectsVolume.MaxValue = 1;
		effectsVolume.PageSize = 0.1f;
		effectsVolume.IncrementAmount = 0.1f;
		effectsVolume.Value = Settings.EffectsVolume;
		page.AddChild(UITools.WrapInLabeledBox(effectsVolume, Strings.KeyString("Settings/Audio/EffectsVol"), 35, 32, false));
		effectsVolume.ValueChanged += (_, _) =>
		{
			Settings.EffectsVolume = effectsVolume.Value;
			PlayVolumeTone(GameApp.Rules.Menus.EffectsVolumeAdjustSound, AudioGroups.Effects, page);
		};

		var musicVolume = new ScrollBar(WidgetRules.Instance.HorizontalSlider);
		musicVolume.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/MusicVolTip");
		musicVolume.MinValue = 0;
		musicVolume.MaxValue = 1;
		musicVolume.PageSize = 0.1f;
		musicVolume.IncrementAmount = 0.1f;
		musicVolume.Value = Settings.MusicVolume;
		page.AddChild(UITools.WrapInLabeledBox(musicVolume, Strings.KeyString("Settings/Audio/MusicVol"), 35, 32, false));
		// Music has no preview tone; only the setting is updated.
		musicVolume.ValueChanged += (_, _) =>
		{
			Settings.MusicVolume = musicVolume.Value;
		};

		var interfaceVolume = new ScrollBar(WidgetRules.Instance.HorizontalSlider);
		interfaceVolume.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/InterfaceVolTip");
		interfaceVolume.MinValue = 0;
		interfaceVolume.MaxValue = 1;
		interfaceVolume.PageSize = 0.1f;
		interfaceVolume.IncrementAmount = 0.1f;
		interfaceVolume.Value = Settings.InterfaceVolume;
		page.AddChild(UITools.WrapInLabeledBox(interfaceVolume, Strings.KeyString("Settings/Audio/InterfaceVol"), 35, 32, false));
		interfaceVolume.ValueChanged += (_, _) =>
		{
			Settings.InterfaceVolume = interfaceVolume.Value;
			PlayVolumeTone(GameApp.Rules.Menus.InterfaceVolumeAdjustSound, AudioGroups.Interface, page);
		};

		var playFriendlyPings = new ToggleButton();
		playFriendlyPings.TextProvider = Strings.KeyString("Settings/Audio/PlayFriendlyPings");
		playFriendlyPings.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/PlayFriendlyPingsTip");
		playFriendlyPings.Height = 32;
		// Toggles start from the pending fields rather than from Settings, so a rebuilt page shows
		// choices that have not been applied yet.
		playFriendlyPings.IsSelected = _playFriendlyPings;
		page.AddChild(playFriendlyPings);
		playFriendlyPings.SelectionChanged += (_, _) =>
		{
			_playFriendlyPings = playFriendlyPings.IsSelected;
		};

		var playEnemyPings = new ToggleButton();
		playEnemyPings.TextProvider = Strings.KeyString("Settings/Audio/PlayEnemyPings");
		playEnemyPings.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/PlayEnemyPingsTip");
		playEnemyPings.Height = 32;
		playEnemyPings.IsSelected = _playEnemyPings;
		page.AddChild(playEnemyPings);
		playEnemyPings.SelectionChanged += (_, _) =>
		{
			_playEnemyPings = playEnemyPings.IsSelected;
		};

		var muteWhenUnfocused = new ToggleButton();
		muteWhenUnfocused.TextProvider = Strings.KeyString("Settings/Audio/MuteWhenUnfocused");
		muteWhenUnfocused.ToolTips.TextProvider = Strings.KeyString("Settings/Audio/MuteWhenUnfocusedTip");
		muteWhenUnfocused.Height = 32;
		muteWhenUnfocused.IsSelected = _muteWhenUnfocused;
		page.AddChild(muteWhenUnfocused);
		muteWhenUnfocused.SelectionChanged += (_, _) =>
		{
			_muteWhenUnfocused = muteWhenUnfocused.IsSelected;
		};

	}

	void PlayVolumeTone(Sound sound, AudioGroup? audioGroup, ScrollBox page)
	{
		// A new tone starts when there is none, when the last one has stopped, or when another
		// slider's sound is requested. The old tone is stopped if it is still playing and released
		// before it is replaced. If the same tone is still playing, it is switched to looping
		// instead. Each path subscribes the stop handler to InputEnded.
		if (_volTone == null || _volTone.IsStopped || _volTone.Sound != sound)
		{
			if (_volTone != null)
			{
				if(!_volTone.IsStopped)
				{
					_volTone.Stop();
				}
				_volTone.Release();
			}
			_volTone = App.Audio.Play(sound, audioGroup);
			_volTone.Retain();
			App.Director.InputEnded += StopVolumeToneOnClick;
		}
		else if (!_volTone.Loop)
		{
			_volTone.Loop = true;
			App.Director.InputEnded += StopVolumeToneOnClick;
		}

		// Runs after each input ends. While the input is a UI click on this page, and the page is
		// active and its root is at the top of the director, the tone keeps looping. Otherwise
		// looping is turned off and the handler unsubscribes itself.
		void StopVolumeToneOnClick(object? sender, EventArgs e)
		{
			if ((InputButton)Inputs.General.UIClick && page.IsActive && App.Director.PeekState() == page.Root)
				return;

			_volTone.Loop = false;
			App.Director.InputEnded -= StopVolumeToneOnClick;
		}
	}
}
