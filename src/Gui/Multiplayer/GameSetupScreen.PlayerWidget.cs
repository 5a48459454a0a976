/*
 * Shows one player in the game setup screen: a name label, a status bar with host, AI or ready
 * text and funds, a hamburger menu of team, mute, kick, ban and copy-ID actions, an AI type drop
 * list for AI players, and a row of ship buttons. Most of what it shows comes from the owning
 * screen's current mode config GUI through the Refresh methods, which the constructor runs once at
 * its end and which can be run again. Team -5 works as the observer slot, which hides ships and
 * funds. Menu actions either go through the screen's connections and RPCs or edit the muted and
 * banned sets in Settings and then refresh the lobby players box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.Data;
using Garvetix.Localization;
using static Garvetix.Modes.MPModeConfigGui;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Serialization;
using Halfling.Serialization.Binary;
using Halfling.Timing;

namespace Garvetix.Gui.Multiplayer;

partial class GameSetupScreen
{
	private partial class PlayerWidget : LayoutBox, IPlayerInfo, IDisposable
	{
		public string PlayerName {
			get => p_playerName;
			[MemberNotNull(nameof(p_playerName))]
			set {
				// The name is XML-escaped because the label renders with XmlFormatting.
				// IsLocalPlayer must already be set, which is why the constructor assigns it
				// before PlayerName.
				if (value == null) throw new ArgumentNullException(nameof(value));
				p_playerName = value;
				if (IsLocalPlayer)
				{
					_nameLbl.TextProvider = Strings.KeyStringFmt("GameSetupScreen/PlayerYouFmt", value.EscapeForXml());
				}
				else
				{
					_nameLbl.Text = value.EscapeForXml();
				}
			}
		}

		public int Team
		{
			get => p_team;
			set {
				// The early return means TeamChanged fires only on a real change. In the
				// constructor this runs before any toggles exist, so the null check below is
				// needed.
				if (value == p_team) return;
				p_team = value;
				if (_teamToggles != null)
				{
					foreach (var (job, toggle) in _teamToggles)
					{
						// Exactly the toggle keyed by the new team is selected. For example, 2
						// selects team 2's toggle and -5 selects the observers toggle.
						toggle.IsSelected = job == value;
					}
				}
				TeamChanged?.Invoke(this, EventArgs.Empty);
			}
		}
		public int IndexOnTeam
		{
			get {
				var teamList = _gss._playersByTeam[Team];
				var indexOnList = teamList.IndexOf(this);
				// A player missing from its team list gets the position it would take if appended.
				// For a list of three others, that is 3.
				if (indexOnList < 0) return teamList.Count;
				return indexOnList;
			}
		}

		public ID<ShipAIRules>? AIType {
			get => p_aiType;
			set {
				p_aiType = value;
				// Only valid when _aiDropList exists, which is only for AI players. First throws
				// when no list item's UserData equals the new value.
				_aiDropList!.ListBox.Children.First(w => (ID<ShipAIRules>?)w.UserData == p_aiType).IsSelected = true;
			}
		}

		public bool IsReady
		{
			get => p_isReady;
			set
			{
				p_isReady = value;
				_readyLbl.TextProvider = p_isReady ? Strings.KeyString("GameSetupScreen/PlayerIsReady") : Strings.KeyString("GameSetupScreen/PlayerIsNotReady");
				// A ready player's ship buttons stop taking input, so the fleet cannot change
				// while ready. _readyLbl exists only for human non-host players.
				Ships.SelfInputActive = !p_isReady;
			}
		}
		public bool CanReady => _gss._curModeConfigGui.CanPlayerReady(this);

		public LayoutBox<ShipButton> Ships { get; }
		/// <summary>
		/// Counts filled buttons across all five slots, including slots hidden beyond the mode's
		/// maximum.
		/// </summary>
		int IPlayerInfo.ShipCount => Ships.Children.Count(sb => sb.HasShip);
		int IPlayerInfo.TotalShipValue
		{
			get
			{
				// Sums only the first maxShips slots. With a maximum of 3 and ships in slots 0, 1
				// and 4, only slots 0 and 1 count. maxShips must not exceed the button count.
				var shipValue = 0;
				var maxShips = _gss._curModeConfigGui.GetMaxShipsForPlayer(this);
				for (var i = 0; i < maxShips; i++)
				{
					var shipButton = Ships.Children[i];
					if (shipButton.HasShip)
					{
						shipValue += shipButton.ShipCost;
					}
				}
				return shipValue;
			}
		}

		public PlayerWidget(GameSetupScreen gss, MessengerID playerID, string uniquePlayerKey, string name, int team, bool isLocalMachineHost, bool isLocalPlayer, bool isHostPlayer, bool isAIPlayer)
		{
			if (gss == null) throw new ArgumentNullException(nameof(gss));
			_gss = gss;
			PlayerID = playerID;
			UniquePlayerKey = uniquePlayerKey;
			IsLocalPlayer = isLocalPlayer;
			IsHostPlayer = isHostPlayer;
			IsAIPlayer = isAIPlayer;
			// Set before the toggles and menu exist, so no toggle is updated here.
			Team = team;

			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.BorderPadding = new Borders(10);
			Children.WidgetPadding = new Vector2(5, 5);
			AutoSize.AutoHeightMode = AutoSizeMode.WrapContents;

			//// Bar at top!
			// Player name label
			_nameLbl = new Label
			{
				TextRenderer =
				{
					FontSize = 24,
					HAlignment = HAlignment.Left,
					OversizeMode = OversizeMode.MustFit,
					XmlFormatting = true,
				},
				AutoSize = { AutoHeightMode = AutoSizeMode.WrapContents }
			};
			AddChild(_nameLbl);
			// Assigned only after _nameLbl is built and added, because the setter writes to the
			// label.
			PlayerName = name;
			// Background Box
			var playerBar = new SimpleBox
			{
				NineSlice = { Flags = NineSliceFlags.NoFill },
				AutoSize = { AutoHeightMode = AutoSizeMode.WrapContents }
			};
			AddChild(playerBar);
			// Host or Ready label
			if (isHostPlayer)
			{
				playerBar.AddChild(new Label
				{
					TextProvider = Strings.KeyString("GameSetupScreen/PlayerIsHost"),
					TextRenderer =
					{
						HAlignment = HAlignment.Left,
						XmlFormatting = true
					},
					PercentileRect = new Rect(0, 0, 40, 0),
					AutoSize =
					{
						AutoHeightMode = AutoSizeMode.WrapContents
					}
				});
			}
			else if (isAIPlayer)
			{
				playerBar.AddChild(new Label
				{
					TextProvider = Strings.KeyString("GameSetupScreen/PlayerIsAI"),
					TextRenderer =
					{
						HAlignment = HAlignment.Left,
						XmlFormatting = true
					},
					PercentileRect = new Rect(0, 0, 40, 0),
					AutoSize =
					{
						AutoHeightMode = AutoSizeMode.WrapContents
					}
				});
			}
			else
			{
				// Only human non-host players get a ready label. IsReady writes to it, so it is
				// set only for them further down.
				_readyLbl = new Label
				{
					TextRenderer =
					{
						HAlignment = HAlignment.Left,
						XmlFormatting = true,
					},
					PercentileRect = new Rect(0, 0, 40, 0),
					AutoSize =
					{
						AutoHeightMode = AutoSizeMode.WrapContents
					}
				};
				playerBar.AddChild(_readyLbl);
			}
			// Player funds label
			_fundsLbl = new Label
			{
				TextRenderer =
				{
					HAlignment = HAlignment.Right,
					XmlFormatting = true
				},
				PercentileRect = new Rect(40, 0, 60, 0),
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.WrapContents
				}
			};
			playerBar.AddChild(_fundsLbl);
			
			// Hamburger button on the right
			var menu = new MenuCategory(WidgetRules.Instance.HamburgerFlatButtonDown);
			menu.IgnoreInLayout = true;
			menu.AnchorRect = AnchorPresets.TopRight;
			// A negative X equal to the menu's width pulls it back inside the top-right anchor.
			menu.Location = new Vector2(-menu.Width, 0);
			AddChild(menu);

			// Add host icon or latency icon

			Image indicatorIcon;
			
			if (isHostPlayer)
			{
				indicatorIcon = new Image(GameApp.Rules.Menus.HostIcon)
				{
					ToolTips = { TextProvider = Strings.KeyString("Multiplayer/Host") }
				};
			}
			else if (isAIPlayer)
			{
				indicatorIcon = new Image(GameApp.Rules.Menus.AiIcon)
				{
					ToolTips = { TextProvider = Strings.KeyString("Multiplayer/AI") }
				};
			}
			else
			{
				indicatorIcon = _latencyImg = new Image();
			}

			indicatorIcon.IgnoreInLayout = true;
			indicatorIcon.AnchorRect = AnchorPresets.TopRight;
			// The 32x32 icon sits 5 pixels left of the menu and is raised 5 pixels.
			indicatorIcon.Rect = new Rect(menu.Left - 5 - 32, -5, 32, 32);
			AddChild(indicatorIcon);

			_nameLbl.TextRenderer.Padding = new Borders(0, 0, indicatorIcon.Left - 10, 0);

			//// Menu buttons!
			if (isLocalMachineHost)
			{
				// Only the hosting machine can move players between teams. It gets teams 0 to 3,
				// plus observers (-5) for human players only.
				_teamToggles = new Dictionary<int, MenuToggleItem>();
				
				for (var teamNumber = 0; teamNumber < 4; teamNumber++)
				{
					AddTeamToggle(this, teamNumber, gss, menu);
				}

				if (!isAIPlayer)
				{
					AddTeamToggle(this, -5, gss, menu);
				}
				
				// The separator is kept so RefreshTeamToggles can hide it when nothing follows it
				// or no toggle is visible.
				_teamToggleSeparator = menu.AddSeparator();
			}

			if (!isLocalPlayer)
			{
				if (!isAIPlayer)
				{
					// Mute and ban entries need the unique key, because the Settings sets are
					// keyed by it.
					if (uniquePlayerKey != null)
					{
						var muteToggle = menu.AddToggleItem(ToggleButton.Style.AutoToggle, Strings.KeyString("LobbyScreen/Mute"));
						muteToggle.ToolTips.TextProvider = Strings.KeyString("LobbyScreen/MuteTip");
						muteToggle.IsSelected = Settings.MutedPlayers.Contains(uniquePlayerKey);
						muteToggle.Selected += OnMuted;
						muteToggle.Deselected += OnUnmuted;
						// Keeps the menu open after toggling mute.
						muteToggle.CloseWhenClicked = false;
					}
					
					if (isLocalMachineHost)
					{
						menu.AddItem(Strings.KeyString("GameSetupScreen/KickPlayer"), clicked: OnKickPlayerClicked);
						if (uniquePlayerKey != null)
						{
							menu.AddItem(Strings.KeyString("GameSetupScreen/BanPlayerHost"), clicked: OnBanPlayerHostClicked);
						}
					}
					else if (uniquePlayerKey != null)
					{
						// Declared as null first so the callback can read the toggle's own state.
						// On clients, banning only edits the local Settings set.
						MenuToggleItem? banToggle = null;
						banToggle = menu.AddToggleItem(ToggleButton.Style.AutoToggle, Strings.KeyString("GameSetupScreen/BanPlayerClient"), Settings.BannedPlayers.Contains(uniquePlayerKey), null, (_, _) =>
						{
							if (banToggle!.IsSelected) Settings.BannedPlayers.Add(uniquePlayerKey);
							else Settings.BannedPlayers.Remove(uniquePlayerKey);
						});
					}
				}
				else if (isLocalMachineHost)
				{
					menu.AddItem(Strings.KeyString("GameSetupScreen/RemoveAIPlayer"), clicked: OnRemoveAIClicked);
				}
			}
			
			if (uniquePlayerKey != null)
			{
				var copyIdButton = menu.AddItem(Strings.KeyString("LobbyScreen/CopyPlayerID"));
				copyIdButton.ToolTips.TextProvider = Strings.KeyString("LobbyScreen/CopyPlayerIDTip");
				copyIdButton.Clicked += (_, _) => {
					App.Platform.SetClipboardText(uniquePlayerKey);
				};
			}

			// Hides the menu when it has no items, such as for the local player on a client
			// machine with no unique key.
			menu.SelfActive = menu.MenuBox.Children.Count > 0;
			
			//// AI type dropdown
			if (isAIPlayer)
			{
				// Anchored left of the menu. Only the host can change the selection.
				_aiDropList = new DropList
				{
					IgnoreInLayout = true,
					PercentileWidth = 70,
					Right = menu.Left - 10,
					Height = 28,
					SelfInputActive = isLocalMachineHost
				};
				AddChild(_aiDropList);

				ID<ShipAIRules>? defaultAIID = null;
				// Every AI available in multiplayer is listed. If several are marked as default,
				// the last one becomes defaultAIID.
				foreach (var (aiID, ai) in GameApp.Rules.ShipAIs.Where(kvp => kvp.Value.IsAvailableInMultiplayer))
				{
					var listItem = new ListItem
					{
						TextProvider = ai.NameKey,
						UserData = aiID
					};
					_aiDropList.AddChild(listItem);
					if (ai.IsMultiplayerDefault)
					{
						listItem.IsSelected = true;
						defaultAIID = aiID;
					}

					if (isLocalMachineHost)
					{
						// Only the host broadcasts a choice, sending the player's ID and the AI ID
						// to all receivers.
						listItem.Selected += (_, _) =>
						{
							gss._setAITypeRpc.Invoke(PlayerID, aiID, RpcReceivers.All);
						};
					}
				}
				AIType = defaultAIID;
			}
			
			//// Ships!
			Ships = new LayoutBox<ShipButton>
			{
				NineSlice =
				{
					Flags = NineSliceFlags.NoFill
				},
				AutoSize =
				{
					AutoHeightMode = AutoSizeMode.WrapContents
				},
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
					WidgetPadding = new Vector2(10, 10)
				}
			};
			AddChild(Ships);
			// The widget always has five ship buttons. RefreshMaxShips hides those beyond the
			// mode's maximum.
			for (var i = 0; i < 5; i++)
			{
				var shipBox = new ShipButton(gss, this);
				Ships.AddChild(shipBox);
			}
			
			// Set up triggers
			WidgetRules.AddWidgetLocationTweens(this, 0.2f);
			// Fades the widget to transparent and slides it 100 pixels as it deactivates, and
			// reverses this on activation. The tween lasts 0.2 seconds each way.
			Triggers.Add(new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
			{
				widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc(), true, ColorChannelMask.All));
				widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(100, 0), () => 1 - weightFunc(), true, DimensionMask.Both));
			})
			{
				InTime = 0.2f,
				OutTime = 0.2f,
				DontAnimateAtFull = true
			});
			
			if (!isHostPlayer && !isAIPlayer) IsReady = false;

			// RefreshMaxShips also refreshes the funds label, so that label is set twice here.
			RefreshMaxShips();
			RefreshPreviewShips();
			RefreshAssignableShips();
			RefreshAddShipButton();
			RefreshFundsLabel();
			RefreshTeamToggles();
		}
		
		public void Dispose()
		{
			// Only the ship buttons are disposed here.
			foreach (var shipButton in Ships.Children)
			{
				shipButton.Dispose();
			}
		}

		public void RefreshPreviewShips()
		{
			// Observers (-5) never see ships or funds, whatever the mode allows.
			var activePreviewShips = Team != -5 && _gss._curModeConfigGui.CanSeePlayerShips(this);
			Ships.SelfActive = activePreviewShips;
			_fundsLbl.SelfActive = activePreviewShips;
		}
		public void RefreshAssignableShips()
		{
			var allowAssignment = _gss._curModeConfigGui.CanAssignPlayerShips(this);
			foreach (var shipButton in Ships.Children)
			{
				shipButton.AllowAssignment = allowAssignment;
			}
		}
		public void RefreshMaxShips()
		{
			var maxShips = _gss._curModeConfigGui.GetMaxShipsForPlayer(this);
			for (var i = 0; i < Ships.Children.Count; i++)
			{
				Ships.Children[i].SelfActive = i < maxShips;
			}
			RefreshFundsLabel();
		}
		public void RefreshAddShipButton()
		{
			// Picks the slot after the last filled one, not the first gap. With ships in slots 0
			// and 2 this gives 3, with no ships it gives 0, and with all five filled no button
			// matches.
			var firstEmptyIdx = Ships.Children.FindLastIndex(sb => sb.HasShip) + 1;
			for (var buttonIdx = 0; buttonIdx < Ships.Children.Count; buttonIdx++)
			{
				Ships.Children[buttonIdx].IsFirstEmpty = buttonIdx == firstEmptyIdx;
			}
		}
		public void RefreshFundsLabel()
		{
			// Observers skip this, leaving the hidden funds label as it was.
			if (Team == -5) return;
			_fundsLbl.Text = _gss._curModeConfigGui.GetPlayerRemainingFundsText(this, out var tooltip);
			_fundsLbl.ToolTips.TextProvider = tooltip;
		}
		public void RefreshTeamToggles()
		{
			if (_teamToggles != null)
			{
				foreach (var (teamNumber, toggle) in _teamToggles)
				{
					toggle.SelfActive = _gss._curModeConfigGui.CanSeeTeam(teamNumber);
					toggle.SelfInputActive = _gss._curModeConfigGui.CanPlayerJoinTeam(this, teamNumber, true);
					if (teamNumber == -5)
					{
						toggle.TextProvider = Strings.KeyString("GameSetupScreen/Observers");
					}
					else
					{
						toggle.TextProvider = _gss._curModeConfigGui.GetTeamName(teamNumber);
					}
				}

				var siblings = _teamToggleSeparator.Parent!.Children;
				// Shows the separator only if it is not the menu's last child and at least one
				// team toggle is visible.
				_teamToggleSeparator.SelfActive = siblings[^1] != _teamToggleSeparator && _teamToggles.Values.Any(tt => tt.SelfActive);
			}
		}
		
		public void DisplayLatency(Time latency)
		{
			// _latencyImg exists only for human non-host players, so this applies only to them.
			// The tooltip truncates the latency to whole milliseconds.
			_latencyImg.Sprite.CopySpriteFrom(GameApp.Rules.Menus.GetLatencyLevel(latency).Sprite);
			_latencyImg.ToolTips.Text = Strings.FormatText("LobbyScreen/LatencyFmt", (int)latency.Milliseconds);
		}
		
		int IPlayerInfo.GetShipCost(int shipIndex) => Ships.Children[shipIndex].ShipCost;

		private void OnKickPlayerClicked(object? sender, EventArgs e) {
			// Does nothing if there is no connection for this player. Otherwise the kick reason is
			// serialized into the data sent with the close.
			if (!_gss._connections.Contains(PlayerID)) return;
			
			using (var kickData = MessageData.Alloc(0))
			{
				App.BinarySerializer.Write(kickData.GetWriter(), HostDisconnectReason.Kicked);
				_gss._connections.CloseConnection(PlayerID, kickData);
			}
		}
		private async void OnBanPlayerHostClicked(object? sender, EventArgs e) {
			// After the user confirms, the player is kicked first and then their key is added to
			// the ban set.
			var response = await TwoButtonDialog.Show(Strings.GetText("GameSetupScreen/BanConfirmHost"));
			if (response == TwoButtonDialog.DialogResponse.OK)
			{
				OnKickPlayerClicked(null, null);
				Settings.BannedPlayers.Add(UniquePlayerKey);
				_gss._lobbyPlayersBox?.RefreshBannedAndMuted();
			}
		}

		private void OnRemoveAIClicked(object? sender, EventArgs e) {
			// AI players have no connection, so they are removed through the screen's
			// remove-player RPC with the Kicked cause.
			_gss._removePlayerRpc.Invoke(PlayerID, PlayerLeaveCause.Kicked, false);
		}
		
		private void OnMuted(object? sender, EventArgs e)
		{
			// Mute state lives in Settings by unique key, and the lobby box is refreshed so it
			// shows the same state.
			Settings.MutedPlayers.Add(UniquePlayerKey);
			_gss._lobbyPlayersBox?.RefreshBannedAndMuted();
		}

		private void OnUnmuted(object? sender, EventArgs e)
		{
			Settings.MutedPlayers.Remove(UniquePlayerKey);
			_gss._lobbyPlayersBox?.RefreshBannedAndMuted();
		}
	}
}
