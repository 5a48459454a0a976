/*
 * Builds the settings panel for a multiplayer mode's setup screen: subclasses answer the mode's
 * rule queries and call the CreateSynced factories to add labelled drop lists, number boxes and
 * toggles. Only the host can edit these widgets, and it pushes each value to clients through an
 * RPC registered under the setting's sync name. Each factory adds closures to shared multicast
 * delegates, so Dispose, SendInitialGameState, GetModeSettingsForLobbyGameUpdate, SetToRuleset,
 * MatchesRuleset and SaveToRuleset act on every setting created so far. On a prototype instance
 * the factories build no widgets and only register formatters that GetModeSettingText uses to
 * describe settings in the lobby info panel.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Modes.Pvp;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;

namespace Garvetix.Modes;

/// <summary>
/// Subclasses must call the factories after this base constructor has run, because the factories
/// place non-basic widgets into _rulesBox, which the constructor creates.
/// </summary>
abstract class MPModeConfigGui :
	LayoutBox,
	IDisposable
{
	/// <summary>
	/// Lobby state this panel reads. IsHost decides whether widgets accept input and whether this
	/// side broadcasts values, persists them to preferences and applies rulesets.
	/// </summary>
	public interface IGameInfo
	{
		public event EventHandler<PlayerEventArgs>? PlayerAdded;
		public event EventHandler<PlayerEventArgs>? PlayerRemoved;
		
		bool IsHost { get; }
		/// <summary>
		/// When true, every factory returns null without creating widgets or RPCs, and the
		/// text-handler list is allocated.
		/// </summary>
		bool IsPrototype { get; }
		RpcManager RpcManager { get; }
		IPlayerInfo LocalPlayer { get; }
		IEnumerable<IPlayerInfo> Players { get; }
	}

	public interface IPlayerInfo
	{
		public event EventHandler<EventArgs>? TeamChanged;
		
		MessengerID PlayerID { get; }
		bool IsLocalPlayer { get; }
		bool IsHostPlayer { get; }
		bool IsAIPlayer { get; }
		int Team { get; }
		int IndexOnTeam { get; }
		ID<ShipAIRules>? AIType { get; }
		int ShipCount { get; }
		int TotalShipValue { get; }
		int GetShipCost(int shipIndex);
	}

	public class PlayerEventArgs :
		EventArgs
	{
		public IPlayerInfo Player { get; }

		public PlayerEventArgs(IPlayerInfo player)
		{
			// Rejects a null player so handlers can read Player without a null check.
			if (player == null) throw new ArgumentNullException(nameof(player));
			Player = player;
		}
	}

	public abstract ISprite Icon { get; }
	
	public abstract int MaxPlayers { get; }
	public abstract bool AllowAIPlayers { get; }
	
	protected readonly IGameInfo _gameInfo;
	/// <summary>
	/// Each factory adds one closure that unregisters its RPC. Dispose invokes them all.
	/// </summary>
	Action? _onDisposing;
	/// <summary>
	/// Host-only closures, one per setting, each re-sending the current value to a single player.
	/// </summary>
	Action<MessengerID>? _onSendingInitGameState;
	/// <summary>
	/// Filled with (sync name, value, sort order) tuples, but only by host-side settings created
	/// with showInInfoPanel.
	/// </summary>
	Action<List<(string key, int value, int sortOrder)>>? _onGettingModeSettings;
	/// <summary>
	/// Host-only appliers of a ruleset, one per setting created with includeInRuleset.
	/// </summary>
	Action<Ruleset>? _onSettingToRuleset;
	/// <summary>
	/// One predicate per ruleset-included setting, registered on host and clients. MatchesRuleset
	/// evaluates them individually.
	/// </summary>
	Predicate<Ruleset>? _onMatchesRuleset;
	Action<Ruleset>? _onSaveToRuleset;
	/// <summary>
	/// Allocated only for prototype instances, so GetModeSettingText can only be used on those.
	/// </summary>
	readonly List<Func<string, int, string?>>? _onGettingModeSettingTextHandlers;
	
	/// <summary>
	/// Holds the non-basic settings. Its visibility follows the advanced-rules toggle button.
	/// </summary>
	protected readonly LayoutBox _rulesBox;
	/// <summary>
	/// Sort order of each widget inserted through AddInSortedOrder. Widgets added any other way
	/// have no entry here.
	/// </summary>
	readonly Dictionary<Widget, int> _sortValues = new();

	protected MPModeConfigGui(IGameInfo gameInfo)
	{
		if (gameInfo == null) throw new ArgumentNullException(nameof(gameInfo));
		_gameInfo = gameInfo;
		
		NineSlice.Flags = NineSliceFlags.None;
		AutoSize.AutoHeightMode = AutoSizeMode.GrowToFitChildren;
		Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		Children.WidgetPadding = new Vector2(10, 10);
		
		{
			var wrapBox = new LayoutBox()
			{
				SelfActive = false,
				NineSlice = { Flags = NineSliceFlags.None },
				AutoSize = { AutoHeightMode = AutoSizeMode.GrowToFitChildren },
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
					WidgetPadding = new Vector2(10, 10)
				}
			};
			AddChild(wrapBox);
			{
				var showRulesButton = new ToggleButton(ToggleButton.Style.SimpleMedium)
				{
					TextProvider = Strings.KeyString("GameSetupScreen/AdvancedRules")
				};
				wrapBox.AddChild(showRulesButton);
				
				_rulesBox = new LayoutBox(WidgetRules.Instance.CategoryBox)
				{
					NineSlice = { Flags = NineSliceFlags.None },
					AutoSize = { AutoHeightMode = AutoSizeMode.GrowToFitChildren },
					Children =
					{
						LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
						WidgetPadding = new Vector2(10, 10)
					}
				};
				wrapBox.AddChild(_rulesBox);
				
				// Ties _rulesBox's visibility to the button's selection state, so the advanced
				// rules show only while the button is toggled on.
				showRulesButton.ComponentToggles[_rulesBox] =
					new SelectionStateToggle(showRulesButton.SelectionController, true);
						
				// Re-evaluated before each input pass, so the advanced-rules section disappears
				// when no advanced setting exists or every one is hidden by its showCondition.
				this.BeforeInputWhileActive((_, _) =>
					wrapBox.SelfActive = _rulesBox.Children.Any(w => w.SelfActive));
			}
		}
		
		// Only prototype instances collect text formatters. Live instances leave this field null.
		if (gameInfo.IsPrototype)
			_onGettingModeSettingTextHandlers = new List<Func<string, int, string?>>();
		
		// Location tweens are added only once the panel has a parent, and they cover the children
		// present at that moment.
		Parented += delegate
		{
			WidgetRules.AddChildrenLocationTweens(Children);
		};
	}

	/// <summary>
	/// Unregisters every setting RPC first, then runs the subclass hook, so OnDisposing runs after
	/// all base RPCs are gone.
	/// </summary>
	public void Dispose()
	{
		_onDisposing?.Invoke();
		OnDisposing();
	}

	/// <summary>
	/// On clients no closures are registered, so only the subclass hook runs.
	/// </summary>
	public void SendInitialGameState(MessengerID playerID)
	{
		_onSendingInitGameState?.Invoke(playerID);
		OnSendingInitialGameState(playerID);
	}

	public abstract int GetNewPlayerTeam();
	public abstract int GetMaxShipsForPlayer(IPlayerInfo player);
	public abstract bool CanAssignPlayerShips(IPlayerInfo player);
	public abstract bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer);
	public abstract bool CanSeePlayerShips(IPlayerInfo player);
	public abstract int GetPlayerRemainingFunds(IPlayerInfo player);

	/// <summary>
	/// The tooltip is always set. The format depends on the sign: 0 uses FundsRemainingFmt, while
	/// -150 uses InsFundsRemainingFmt with -150.
	/// </summary>
	public virtual string GetPlayerRemainingFundsText(IPlayerInfo player,
			out ITextProvider? tooltip)
	{
		tooltip = Strings.KeyString("GameSetupScreen/FundsRemainingTip");
		int remainingFunds = GetPlayerRemainingFunds(player);
		if (remainingFunds >= 0)
			return Strings.FormatText("GameSetupScreen/FundsRemainingFmt", remainingFunds);
		else
		{
			return Strings.FormatText("GameSetupScreen/InsFundsRemainingFmt",
				remainingFunds);
		}
	}
	
	public abstract Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex);
	
	public abstract bool CanSeeTeam(int team);
	
	public abstract bool IsCurrentTeamValid(IPlayerInfo player);
	
	public abstract bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost);
	
	public virtual bool IncludeShipTechsCost() => false;
	
	public abstract bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship);
	
	public abstract bool CanPlayerReady(IPlayerInfo player);
	
	public virtual ITextProvider GetTeamName(int team)
	{
		// Teams are zero-based internally but shown one-based, so team 0 is formatted with 1.
		return Strings.KeyStringFmt("GameSetupScreen/TeamFmt", team + 1);
	}

	public virtual int GetNotReadyTeam(IPlayerInfo player)
	{
		return -5;
	}

	public virtual bool ValidateGameLaunch() => true;
	
	public abstract GameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed);

	/// <summary>
	/// Collects entries from host-side info-panel settings into a pooled list that is released at
	/// scope exit. It sorts them by sort order and drops that order: (a,1,20) and (b,0,10) become
	/// (b,0),(a,1). OrderBy is stable, so equal orders keep creation order.
	/// </summary>
	public virtual void GetModeSettingsForLobbyGameUpdate(
		List<(string key, int value)> modeSettings, out int? officialRuleset)
	{
		if (modeSettings == null) throw new ArgumentNullException(nameof(modeSettings));
		
		using var settings = TempList<(string, int, int)>.Alloc();
		_onGettingModeSettings?.Invoke(settings);
		
		foreach (var (key, value, _) in settings.OrderBy(t => t.Item3))
			modeSettings.Add((key, value));

		// The base class never reports an official ruleset.
		officialRuleset = null;
	}

	/// <summary>Gets human-readable mode settings for the lobby "game info" panel.</summary>
	/// <param name="key">The key of a setting.</param>
	/// <param name="value">The value of a setting.</param>
	/// <returns>
	///		<para>Formatted text, where the 1st argument is the setting name and the
	///		2nd is the value.</para>
	///		<para>Or <b>null</b> when <paramref name="key"/> and
	///		<paramref name="value"/> aren't valid.</para>
	///	</returns>
	public virtual string? GetModeSettingText(string key, int value)
	{
		// Handlers run in factory-call order, and the first non-null text wins. If no handler
		// recognises the key, or the value is out of range, the result is null.
		foreach (var handler in _onGettingModeSettingTextHandlers!)
		{
			if (handler(key, value) is {} text)
				return text;
		}

		return null;
	}

	/// <summary>Sets the GUI widgets' values to their <paramref name="ruleset"/>-
	/// defined ones.</summary>
	/// <param name="ruleset">A ruleset.</param>
	public virtual void SetToRuleset(Ruleset ruleset)
	{
		if (ruleset == null) throw new ArgumentNullException(nameof(ruleset));
		
		// Only host-side settings register appliers, so on a client this does nothing.
		_onSettingToRuleset?.Invoke(ruleset);
	}

	/// <summary>
	///		Gets a value indicating whether the GUI widgets' values are identical to
	///		those defined <paramref name="ruleset"/>.
	/// </summary>
	/// <param name="ruleset">A ruleset.</param>
	/// <returns>
	///		A value indicating whether the GUI widgets' values are identical to
	///		those defined in <paramref name="ruleset"/>.
	/// </returns>
	public virtual bool MatchesRuleset(Ruleset ruleset)
	{
		if (ruleset == null) throw new ArgumentNullException(nameof(ruleset));

		if (_onMatchesRuleset is {} matchesHandler)
		{
			// The predicates are called one by one because invoking a multicast Predicate directly
			// would return only the last result. Every setting must match, and with no settings
			// the result is true.
			foreach (Predicate<Ruleset> matches in matchesHandler.GetInvocationList())
			{
				if (!matches(ruleset))
					return false;
			}
		}
		
		return true;
	}

	/// <summary>Stores the GUI widgets' values to <paramref name="ruleset"/>.</summary>
	/// <param name="ruleset">A ruleset.</param>
	public virtual void SaveToRuleset(Ruleset ruleset)
	{
		if (ruleset == null) throw new ArgumentNullException(nameof(ruleset));
		
		// Each ruleset-included setting writes its own key. Drop lists write the selected index,
		// and toggles write 1 or 0.
		_onSaveToRuleset?.Invoke(ruleset);
	}


	/// <summary>
	/// Throws unless a subclass that has official rulesets overrides it.
	/// </summary>
	public virtual ITextProvider GetOfficialRulesetName(int index)
		=> throw new NotSupportedException();
	
	public virtual ITextProvider GetOfficialRulesetShortName(int index)
		=> throw new NotSupportedException();
	
	public virtual void OnPushed() {}

	/// <summary>
	/// Creates a host-edited drop list. Preferences, rulesets, RPCs and the info panel all carry
	/// the index into values, not the value itself. The result is null on prototype instances.
	/// Otherwise it is the wrapper that holds the current value.
	/// </summary>
	protected Wrapper<TValue>? CreateSyncedDropList<TValue>(
		ITextProvider name,
		ITextProvider? tooltip, IList<TValue> values, TValue defaultValue,
		Func<TValue, ITextProvider> getValueName,
		string syncName,
		EventHandler<ValueChangedEventArgs<TValue>>? onValueChanged = null,
		Func<TValue, ITextProvider>? getValueTip = null, int sortOrder = 0,
		bool showInInfoPanel = false, bool basic = false,
		Func<TValue, string>? getInfoPanelText = null,
		Func<bool>? showCondition = null,
		Func<bool>? enabledCondition = null,
		bool includeInRuleset = true)
	{
		if (_gameInfo.IsPrototype)
		{
			if (showInInfoPanel)
			{
				// Matches by sync name and a valid index. The value text comes from
				// getInfoPanelText unescaped, or from the escaped value name.
				_onGettingModeSettingTextHandlers!.Add((key, index) =>
				{
					if (key == syncName && index >= 0 && index < values.Count)
					{
						var value = values[index];
						string valueText = getInfoPanelText != null
							? getInfoPanelText(value)
							: getValueName(value)!.Text.EscapeForXml();
						return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", name.Text.EscapeForXml(), valueText);
					}
					return null;
				});
			}
			return null;
		}

		TValue initialValue = defaultValue;
		string prefKey = "Multiplayer." + syncName;

		// Only the host restores a value: first from preferences, otherwise from the default
		// ruleset. An out-of-range index keeps defaultValue. Clients start at defaultValue until
		// the host's RPC arrives.
		if (_gameInfo.IsHost)
		{
			if (App.Preferences.ContainsKey(prefKey))
			{
				int index = App.Preferences.Get<int>(prefKey);
				if (index >= 0 && index < values.Count)
					initialValue = values[index];
			}
			else if (GetDefaultRuleset() is {} ruleset &&
				ruleset.Options.TryGetValue(syncName, out int rulesetIndex))
			{
				if (rulesetIndex >= 0 && rulesetIndex < values.Count)
					initialValue = values[rulesetIndex];
			}
		}
		
		var box = new SimpleBox { Height = 32, NineSlice = { Flags = NineSliceFlags.None },
			ToolTips = { TextProvider = tooltip } };
		// Basic settings go directly into this panel. All others go into the collapsible rules
		// box.
		AddInSortedOrder(basic ? this : _rulesBox, box, sortOrder);
		
		var label = new Label { TextProvider = name, PercentileRect = new Rect(0, 0, 50, 100) };
		box.AddChild(label);
		
		var dropList = new DropList<ListItem>
		{
			PercentileRect = new Rect(50, 0, 50, 100)
		};
		dropList.StateDisabledTextRenderer.CopySettingsFrom(dropList.StateNormalTextRenderer);
		dropList.StateDisabledTextRenderer.SelfActive = false;
		// Only the host can open the list. Clients see the value but cannot change it.
		dropList.SelfInputActive = _gameInfo.IsHost;
		box.AddChild(dropList);
		var binder = dropList.ListBox.Children.BindToData(values, option =>
		{
			var button = new ListItem { TextProvider = getValueName(option) };
			if (getValueTip != null) button.ToolTips.TextProvider = getValueTip(option);
			return button;
		});

		// A null initial value leaves no item selected.
		if (initialValue != null!)
			binder.GetWidgetForData(initialValue).IsSelected = true;
		
		var ret = new Wrapper<TValue>(initialValue);
		
		// The RPC receives a list index, selects that item, and reads the value back from the
		// selected widget. Host and clients pair the call through syncName.
		var setSelected = _gameInfo.RpcManager.RegisterRpc(delegate(int index)
		{
			var button = (SelectableButton)dropList.ListBox.Children[index];
			button.IsSelected = true;
			ret.Value = binder.GetDataForWidget(dropList.SelectedWidget!)!;
			OnRulesetOptionChanged();
		}, syncName);
			
		_onDisposing += delegate
		{
			_gameInfo.RpcManager.UnregisterRpc(setSelected);
		};
		
		if (_gameInfo.IsHost)
		{
			int index = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget!);
			// Pushes the initial selection to every client as soon as the setting is created.
			setSelected(index, RpcReceivers.Clients);

			// A user's selection flows into ret, and ret.ValueChanged below then propagates it.
			dropList.ListBox.SelectionManager.WidgetSelected += delegate
			{
				ret.Value = binder.GetDataForWidget(dropList.SelectedWidget!)!;
			};
			
			// Also runs when code sets ret.Value directly. It rebroadcasts the index, persists it,
			// reselects the matching item so the list follows the wrapper, and raises the change
			// notifications.
			ret.ValueChanged += delegate
			{
				int index1 = dropList.ListBox.Children.IndexOf(
					binder.GetWidgetForData(ret.Value)!);
				setSelected(index1, RpcReceivers.Others);
				App.Preferences.Set(prefKey, index1);

				var button = (SelectableButton)dropList.ListBox.Children[index1];
				button.IsSelected = true;

				OnRulesetOptionChanged();
				InvokeReadySettingChanged();
				if (showInInfoPanel)
					InvokeInfoPanelSettingChanged();
			};
			
			_onSendingInitGameState += delegate(MessengerID playerID)
			{
				int index = dropList.ListBox.Children.IndexOf(
					dropList.SelectedWidget!);
				setSelected(index, RpcReceivers.Single(playerID));
			};

			if (showInInfoPanel)
			{
				// A hidden setting, one whose showCondition is false, is left out of the lobby
				// update.
				_onGettingModeSettings += delegate(List<(string, int, int)> modeSettings)
				{
					if (showCondition == null || showCondition())
					{
						int index = dropList.ListBox.Children
							.IndexOf(dropList.SelectedWidget!);
						modeSettings.Add((syncName, index, sortOrder));
					}
				};
			}
		}

		if (onValueChanged != null)
			ret.ValueChanged += onValueChanged;

		if (showCondition != null)
		{
			// Visibility is polled before every input pass rather than driven by events.
			this.BeforeInputWhileActive((_, _) => box.SelfActive = showCondition());
		}

		// Only on the host, since clients never get input on these widgets.
		if (enabledCondition != null && _gameInfo.IsHost)
		{
			this.BeforeInputWhileActive((_, _) => box.SelfInputActive = enabledCondition());
		}

		if (includeInRuleset)
		{
			if (_gameInfo.IsHost)
			{
				// Selecting an item here goes through WidgetSelected into ret, so applying a
				// ruleset also broadcasts and persists the value. A missing or out-of-range option
				// selects defaultValue's item.
				_onSettingToRuleset += delegate(Ruleset ruleset)
				{
					if (ruleset.Options.TryGetValue(syncName, out int index) &&
						index >= 0 && index < values.Count)
					{
						var button = (SelectableButton)dropList.ListBox.Children[index];
						button.IsSelected = true;
					}
					else
						dropList.SelectedWidget = binder.GetWidgetForData(defaultValue);
				};
			}

			// Compares indices. When the ruleset has no valid option, the expected index is
			// defaultValue's.
			_onMatchesRuleset += delegate(Ruleset ruleset)
			{
				int thisIndex = dropList.ListBox.Children.IndexOf(
					dropList.ListBox.SelectedWidget!);
				if (ruleset.Options.TryGetValue(syncName, out int index) &&
					index >= 0 && index < values.Count)
				{
					return thisIndex == index;
				}
				return thisIndex == dropList.ListBox.Children.IndexOf(
					binder.GetWidgetForData(defaultValue));
			};

			_onSaveToRuleset += delegate(Ruleset ruleset)
			{
				int index = dropList.ListBox.Children.IndexOf(
					dropList.ListBox.SelectedWidget!);
				ruleset.Options[syncName] = index;
			};

			// Notifies the subclass once per newly created ruleset setting.
			OnRulesetOptionChanged();
		}
		
		return ret;
	}
	
	/// <summary>
	/// Creates a host-edited integer box clamped to [minValue, maxValue]. Preferences, rulesets,
	/// RPCs and the info panel carry the integer itself. The result is null on prototype instances.
	/// </summary>
	protected Wrapper<int>? CreateSyncedNumberBox(
		ITextProvider name, ITextProvider? tooltip,
		int minValue, int maxValue, int defaultValue, string syncName,
		EventHandler<ValueChangedEventArgs<int>>? onValueChanged = null,
		int sortOrder = 0, bool showInInfoPanel = false, bool basic = false,
		Func<int, string>? getInfoPanelText = null,
		Func<bool>? showCondition = null,
		Func<bool>? enabledCondition = null,
		bool includeInRuleset = true)
	{
		if (_gameInfo.IsPrototype)
		{
			if (showInInfoPanel)
			{
				_onGettingModeSettingTextHandlers!.Add((key, value) =>
				{
					if (key == syncName && value >= minValue && value <= maxValue)
					{
						string valueText = getInfoPanelText != null
							? getInfoPanelText(value)
							: value.ToString();
						return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", name.Text.EscapeForXml(), valueText);
					}
					return null;
				});
			}
			return null;
		}

		int value = defaultValue;
		string prefKey = "Multiplayer." + syncName;
			
		if (_gameInfo.IsHost)
		{
			if (App.Preferences.ContainsKey(prefKey))
			{
				// A stored preference is clamped, so a saved 50 with a maximum of 8 restores as 8.
				value = Mathx.Clamp(App.Preferences.Get<int>(prefKey), minValue,
					maxValue);
			}
			else if (GetDefaultRuleset() is {} ruleset &&
				ruleset.Options.TryGetValue(syncName, out int val))
			{
				value = val;
			}
		}

		var box = new SimpleBox { Height = 32, NineSlice = { Flags = NineSliceFlags.None },
			ToolTips = { TextProvider = tooltip } };
		AddInSortedOrder(basic ? this : _rulesBox, box, sortOrder);

		var label = new Label { TextProvider = name, PercentileRect = new Rect(0, 0, 50, 100) };
		box.AddChild(label);

		// The unsigned-integer filter keeps a minus sign from being typed into the field.
		var editField = new TextEditField(TextEditField.Style.ModernDetail)
		{
			PercentileRect = new Rect(50, 0, 50, 100),
			Text = value.ToString(),
			TextEditController = { CharFilter = CharFilters.UnsignedInteger }
		};
		editField.InternalTextField.StateDisabledTextRenderer.CopySettingsFrom(
			editField.InternalTextField.StateEnabledTextRenderer);
		editField.InternalTextField.StateDisabledTextRenderer.SelfActive = false;
		editField.SelfInputActive = _gameInfo.IsHost;
		box.AddChild(editField);
		
		var ret = new Wrapper<int>(value);
		
		var setValue = _gameInfo.RpcManager.RegisterRpc(delegate(int value)
		{
			editField.Text = value.ToString();
			ret.Value = value;
			OnRulesetOptionChanged();
		}, syncName);

		_onDisposing += delegate
		{
			_gameInfo.RpcManager.UnregisterRpc(setValue);
		};

		if (_gameInfo.IsHost)
		{
			setValue(ret.Value, RpcReceivers.Clients);

			// Text that fails to parse, such as an empty field, keeps the previous value. With a
			// range of 1 to 8, typing "12" yields 8.
			int getActualValue()
			{
				if (int.TryParse(editField.Text, out int textVal))
					return Mathx.Clamp(textVal, minValue, maxValue);
				return ret.Value;
			}
			
			editField.TextChanged += delegate
			{
				ret.Value = getActualValue();
			};
			
			// On losing focus, the text is replaced with the clamped value, so "12" becomes "8".
			editField.FocusController.Defocused += delegate
			{
				editField.Text = ret.Value.ToString();
			};

			ret.ValueChanged += delegate
			{
				setValue(ret.Value, RpcReceivers.Others);
				App.Preferences.Set(prefKey, ret.Value);
				// The text is not rewritten while the user is typing. With a minimum of 10, typing
				// "1" on the way to "15" would otherwise be replaced by "10".
				if (!editField.FocusController.IsFocused)
					editField.Text = ret.Value.ToString();

				OnRulesetOptionChanged();
				InvokeReadySettingChanged();
				if (showInInfoPanel)
					InvokeInfoPanelSettingChanged();
			};
			
			_onSendingInitGameState += delegate(MessengerID playerID)
			{
				setValue(ret.Value, RpcReceivers.Single(playerID));
			};

			if (showInInfoPanel)
			{
				_onGettingModeSettings += delegate(List<(string, int, int)> modeSettings)
				{
					if (showCondition == null || showCondition())
						modeSettings.Add((syncName, ret.Value, sortOrder));
				};
			}
		}

		if (onValueChanged != null)
			ret.ValueChanged += onValueChanged;

		if (showCondition != null)
		{
			this.BeforeInputWhileActive((_, _) => box.SelfActive = showCondition());
		}

		if (enabledCondition != null && _gameInfo.IsHost)
		{
			this.BeforeInputWhileActive((_, _) => box.SelfInputActive = enabledCondition());
		}

		if (includeInRuleset)
		{
			if (_gameInfo.IsHost)
			{
				_onSettingToRuleset += delegate(Ruleset ruleset)
				{
					// Setting the text fires TextChanged, so a ruleset value is parsed and clamped
					// like typed input before reaching ret.
					if (ruleset.Options.TryGetValue(syncName, out int val))
						editField.Text = val.ToString();
					else
						editField.Text = defaultValue.ToString();
				};
			}

			_onMatchesRuleset += delegate(Ruleset ruleset)
			{
				// Compares the current value with the ruleset's value, or with defaultValue when
				// the key is absent.
				if (ruleset.Options.TryGetValue(syncName, out int val))
					return ret.Value == val;
				return ret.Value == defaultValue;
			};

			_onSaveToRuleset += delegate(Ruleset ruleset)
			{
				ruleset.Options[syncName] = ret.Value;
			};

			OnRulesetOptionChanged();
		}

		return ret;
	}
	
	/// <summary>
	/// 64-bit variant that always starts at defaultValue. It reads no preferences or default
	/// ruleset, and it takes no part in rulesets or the info panel.
	/// </summary>
	protected Wrapper<ulong>? CreateSyncedUInt64NumberBox(
		ITextProvider name, ITextProvider? tooltip,
		ulong minValue, ulong maxValue, ulong defaultValue,
		string syncName,
		EventHandler<ValueChangedEventArgs<ulong>>? onValueChanged = null,
		int sortOrder = 0, bool basic = false,
		Func<bool>? showCondition = null,
		Func<bool>? enabledCondition = null)
	{
		if (_gameInfo.IsPrototype)
			return null;

		var box = new SimpleBox { Height = 32, NineSlice = { Flags = NineSliceFlags.None },
			ToolTips = { TextProvider = tooltip } };
		AddInSortedOrder(basic ? this : _rulesBox, box, sortOrder);

		var label = new Label { TextProvider = name, PercentileRect = new Rect(0, 0, 50, 100) };
		box.AddChild(label);

		var editField = new TextEditField(TextEditField.Style.ModernDetail)
		{
			PercentileRect = new Rect(50, 0, 50, 100),
			Text = defaultValue.ToString(),
			TextEditController = { CharFilter = CharFilters.UnsignedInteger }
		};
		editField.InternalTextField.StateDisabledTextRenderer.CopySettingsFrom(
			editField.InternalTextField.StateEnabledTextRenderer);
		editField.InternalTextField.StateDisabledTextRenderer.SelfActive = false;
		editField.SelfInputActive = _gameInfo.IsHost;
		box.AddChild(editField);
		
		var ret = new Wrapper<ulong>(defaultValue);
		
		var setValue = _gameInfo.RpcManager.RegisterRpc(delegate(ulong value)
		{
			editField.Text = value.ToString();
			ret.Value = value;
			OnRulesetOptionChanged();
		}, syncName);

		_onDisposing += delegate
		{
			_gameInfo.RpcManager.UnregisterRpc(setValue);
		};

		if (_gameInfo.IsHost)
		{
			setValue(ret.Value, RpcReceivers.Clients);

			// Like the int version, unparsable text, including input beyond the ulong range, keeps
			// the previous value.
			ulong getActualValue()
			{
				if (ulong.TryParse(editField.Text, out ulong textVal))
					return Mathx.Clamp(textVal, minValue, maxValue);
				return ret.Value;
			}
			
			editField.TextChanged += delegate
			{
				ret.Value = getActualValue();
			};
			
			editField.FocusController.Defocused += delegate
			{
				editField.Text = ret.Value.ToString();
			};

			ret.ValueChanged += delegate
			{
				// Unlike the int version, this rewrites the text even while the field has focus.
				editField.Text = ret.Value.ToString();
				setValue(ret.Value, RpcReceivers.Others);
				OnRulesetOptionChanged();
				InvokeReadySettingChanged();
			};
			
			_onSendingInitGameState += delegate(MessengerID playerID)
			{
				setValue(ret.Value, RpcReceivers.Single(playerID));
			};
		}

		if (onValueChanged != null)
			ret.ValueChanged += onValueChanged;

		if (showCondition != null)
		{
			this.BeforeInputWhileActive((_, _) => box.SelfActive = showCondition());
		}

		if (enabledCondition != null && _gameInfo.IsHost)
			this.BeforeInputWhileActive((_, _) => box.SelfInputActive = enabledCondition());

		return ret;
	}
	
	/// <summary>
	/// Creates a host-edited on/off toggle. Rulesets and the info panel carry it as 1 or 0, while
	/// preferences store the bool. The result is null on prototype instances.
	/// </summary>
	protected Wrapper<bool>? CreateSyncedToggleButton(
		ITextProvider name, ITextProvider? tooltip,
		bool defaultValue, string syncName,
		EventHandler<ValueChangedEventArgs<bool>>? onValueChanged = null,
		int sortOrder = 0, bool showInInfoPanel = false, bool basic = false,
		Func<bool, string>? getInfoPanelText = null,
		Func<bool>? showCondition = null,
		Func<bool>? enabledCondition = null,
		bool includeInRuleset = true)
	{
		if (_gameInfo.IsPrototype)
		{
			if (showInInfoPanel)
			{
				_onGettingModeSettingTextHandlers!.Add((key, value) =>
				{
					// Only 0 and 1 are recognised. Any other value falls through to the next
					// handler.
					if (key == syncName && (value == 0 || value == 1))
					{
						string valueText;
						if (getInfoPanelText != null)
							valueText = getInfoPanelText(value == 1);
						else
						{
							valueText = (value == 1
								? Strings.GetText("LobbyScreen/GameInfo/SettingYes")
								: Strings.GetText("LobbyScreen/GameInfo/SettingNo"));
						}
						return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", name.Text.EscapeForXml(), valueText);
					}
					return null;
				});
			}
			return null;
		}

		bool value = defaultValue;
		string prefKey = "Multiplayer." + syncName;
		
		if (_gameInfo.IsHost)
		{
			if (App.Preferences.ContainsKey(prefKey))
				value = App.Preferences.Get<bool>(prefKey);
			else if (GetDefaultRuleset() is {} ruleset &&
				ruleset.Options.TryGetValue(syncName, out int val))
			{
				// Any nonzero ruleset option means on.
				value = val != 0;
			}
		}
			
		var toggle = new ToggleButton(ToggleButton.Style.OnOffMedium)
		{
			Height = 32,
			TextProvider = name,
			ToolTips =
			{
				TextProvider = tooltip,
				InputDisabledTextProvider = tooltip
			}
		};
		toggle.StateDisabledTextRenderer.CopySettingsFrom(toggle.StateNormalTextRenderer);
		toggle.SelectedDisabledNineSlice.CopySettingsFrom(toggle.SelectedNineSlice);
		toggle.DeselectedDisabledNineSlice.CopySettingsFrom(toggle.DeselectedNineSlice);
		toggle.StateDisabledTextRenderer.SelfActive = false;
		toggle.SelectedDisabledNineSlice.SelfActive = false;
		toggle.DeselectedDisabledNineSlice.SelfActive = false;
		
		// Clients see the toggle's state but cannot click it.
		toggle.SelfInputActive = _gameInfo.IsHost;
		
		toggle.IsSelected = value;
		
		AddInSortedOrder(basic ? this : _rulesBox, toggle, sortOrder);
		
		var ret = new Wrapper<bool>(value);
		
		var setSelected = _gameInfo.RpcManager.RegisterRpc(delegate(bool selected)
		{
			toggle.IsSelected = selected;
			ret.Value = selected;
			OnRulesetOptionChanged();
		}, syncName);

		_onDisposing += delegate
		{
			_gameInfo.RpcManager.UnregisterRpc(setSelected);
		};

		if (_gameInfo.IsHost)
		{
			setSelected(ret.Value, RpcReceivers.Clients);
			
			// A click updates ret, and ret.ValueChanged then broadcasts and persists the new
			// state.
			toggle.SelectionChanged += delegate
			{
				ret.Value = toggle.IsSelected;
			};
			
			ret.ValueChanged += delegate
			{
				setSelected(ret.Value, RpcReceivers.Others);
				App.Preferences.Set(prefKey, ret.Value);
				// Keeps the button in step when ret.Value is changed by code rather than by a
				// click.
				toggle.IsSelected = ret.Value;
				OnRulesetOptionChanged();
				InvokeReadySettingChanged();

				if (showInInfoPanel)
					InvokeInfoPanelSettingChanged();
			};
			
			_onSendingInitGameState += delegate(MessengerID playerID)
			{
				setSelected(ret.Value, RpcReceivers.Single(playerID));
			};

			if (showInInfoPanel)
			{
				_onGettingModeSettings += delegate(List<(string, int, int)> modeSettings)
				{
					if (showCondition == null || showCondition())
						modeSettings.Add((syncName, ret.Value ? 1 : 0, sortOrder));
				};
			}
		}

		if (onValueChanged != null)
			ret.ValueChanged += onValueChanged;

		if (showCondition != null)
		{
			this.BeforeInputWhileActive((_, _) => toggle.SelfActive = showCondition());
		}

		if (enabledCondition != null && _gameInfo.IsHost)
		{
			this.BeforeInputWhileActive((_, _) => toggle.SelfInputActive = enabledCondition());
		}

		if (includeInRuleset)
		{
			if (_gameInfo.IsHost)
			{
				_onSettingToRuleset += delegate(Ruleset ruleset)
				{
					// Applying a ruleset toggles the button, which flows through SelectionChanged
					// into ret. A missing key restores defaultValue.
					if (ruleset.Options.TryGetValue(syncName, out int val))
						toggle.IsSelected = val != 0;
					else
						toggle.IsSelected = defaultValue;
				};
			}

			_onMatchesRuleset += delegate(Ruleset ruleset)
			{
				if (ruleset.Options.TryGetValue(syncName, out int val))
					return ret.Value == (val != 0);
				return ret.Value == defaultValue;
			};

			_onSaveToRuleset += delegate(Ruleset ruleset)
			{
				ruleset.Options[syncName] = ret.Value ? 1 : 0;
			};

			OnRulesetOptionChanged();
		}

		return ret;
	}

	protected virtual void OnRulesetOptionChanged() {}

	/// <summary>
	/// The host consults this only for settings that have no saved preference. The base class
	/// supplies none.
	/// </summary>
	protected virtual Ruleset? GetDefaultRuleset() => null;

	/// <summary>
	/// Inserts before the first child whose sort order is greater or that has no recorded order,
	/// otherwise at the end. With orders [0,10,10,20], a new 10 goes to index 3. The wrap box in
	/// this panel has no entry, so basic settings always come before it. Adding the same widget
	/// twice throws from Dictionary.Add.
	/// </summary>
	protected void AddInSortedOrder(LayoutBox box, Widget widget, int sortOrder)
	{
		int index = box.Children.Count;
		for (int i = 0; i < box.Children.Count; i++)
		{
			var otherWidget = box.Children[i];
			if (!_sortValues.TryGetValue(otherWidget, out int otherSortOrder) ||
				sortOrder < otherSortOrder)
			{
				index = i;
				break;
			}
		}

		box.Children.Insert(index, widget);
		_sortValues.Add(widget, sortOrder);
	}

	protected virtual void OnDisposing() {}

	protected virtual void OnSendingInitialGameState(MessengerID playerID) {}

	/// <summary>
	/// Host-side changes to any drop list, number box or toggle raise ReadySettingChanged. Only
	/// those created with showInInfoPanel raise InfoPanelSettingChanged.
	/// </summary>
	public event EventHandler<EventArgs>? ReadySettingChanged,
		InfoPanelSettingChanged;
	
	protected void InvokeReadySettingChanged()
		=> ReadySettingChanged?.Invoke(this, EventArgs.Empty);

	protected void InvokeInfoPanelSettingChanged()
		=> InfoPanelSettingChanged?.Invoke(this, EventArgs.Empty);
	
	/// <summary>
	/// This and the following events are raised only when a subclass calls the protected invokers.
	/// </summary>
	public event EventHandler<ValueChangedEventArgs<int>>? MaxPlayersChanged;
	
	protected virtual void InvokeMaxPlayersChanged(ValueChangedEventArgs<int> e)
		=> MaxPlayersChanged?.Invoke(this, e);
	
	public event EventHandler<EventArgs>? MaxShipsChanged;
	
	protected virtual void InvokeMaxShipsChanged()
		=> MaxShipsChanged?.Invoke(this, EventArgs.Empty);
	
	public event EventHandler<EventArgs>? PlayerFundsChanged;
	
	protected virtual void InvokePlayerFundsChanged()
		=> PlayerFundsChanged?.Invoke(this, EventArgs.Empty);
	
	public event EventHandler<EventArgs>? ShipValueRangeChanged;
	
	protected virtual void InvokeShipValueRangeChanged()
		=> ShipValueRangeChanged?.Invoke(this, EventArgs.Empty);
	
	public event EventHandler<EventArgs>? ShipAssignabilityChanged;
	
	protected virtual void InvokeShipAssignabilityChanged()
		=> ShipAssignabilityChanged?.Invoke(this, EventArgs.Empty);
	
	public event EventHandler<EventArgs>? ShipPreviewChanged;
	
	protected virtual void InvokeShipPreviewChanged()
		=> ShipPreviewChanged?.Invoke(this, EventArgs.Empty);
	
	public event EventHandler<EventArgs>? TeamsChanged;
	
	protected virtual void InvokeTeamsChanged()
		=> TeamsChanged?.Invoke(this, EventArgs.Empty);

	public event EventHandler<EventArgs>? TeamJoinabilityChanged;
	
	protected virtual void InvokeTeamJoinabilityChanged()
		=> TeamJoinabilityChanged?.Invoke(this, EventArgs.Empty);
	
	public event EventHandler<EventArgs>? ShipLegalityChanged;
	
	protected virtual void InvokeShipLegalityChanged()
		=> ShipLegalityChanged?.Invoke(this, EventArgs.Empty);

	/// <summary>
	/// Subclasses override this to turn the launch countdown off for their mode.
	/// </summary>
	public virtual bool CanUseCountdown => true;
}
