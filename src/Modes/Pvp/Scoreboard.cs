/*
 * Builds a scrollable PvP scoreboard: an optional header row, then one row per player, with
 * non-observers grouped under a team box when teams are shown. The constructor builds every widget
 * once from a ScoreboardConfig. After that, Update must be called again and again to recompute the
 * width and pull fresh values from each column's delegates and from IScoreboardDataProvider. Each
 * row and team box caches the values it read so that its CompareTo can order siblings when Update
 * sorts the children. Team boxes come before loose rows, and observers come after other players.
 * In interactive mode, other human players' rows get a right-click menu whose mute, kick and ban
 * actions write to Settings or call the host's network manager.
 */
using Garvetix.Localization;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Gui.Triggers;
using Halfling.Input;
using Halfling.Network;
using System;
using System.Collections.Generic;

namespace Garvetix.Modes.Pvp
{
	class Scoreboard : ScrollBox
	{
		/// <summary>
		/// Receives whether the cell belongs to a team box; returning false hides the column there.
		/// The header always asks with false, as does each player row in Update. Team boxes ask
		/// with true in Update.
		/// </summary>
		public delegate bool ShowColumnForRowType(bool isTeamBox);

		/// <summary>
		/// Read only while building the scoreboard. Columns is copied into a new list, so editing
		/// config.Columns afterwards does not reach an existing scoreboard.
		/// </summary>
		public class ScoreboardConfig
		{
			public bool ShowTeams = false;
			/// <summary>
			/// Prefix for localization keys; the header uses it with "/Scoreboard/PlayerName" and
			/// team boxes with "/TeamFmt".
			/// </summary>
			public readonly string KeyStringGroup;
			public readonly List<PlayerInfo> Players = new List<PlayerInfo>();
			public bool ShowLatency = false;
			public bool ShowColumnHeaders = true;
			public HAlignment NameAlignment = HAlignment.Left;
			public Font Font = Font.Default;
			public int HeaderFontSize = 16;
			public int TeamFontSize = 16;
			public int PlayerFontSize = 16;
			public float HeaderHeight = 28;
			public float TeamHeight = 28;
			public float PlayerHeight = 28;
			public float NameWidth = 200;
			public float ValueWidth = 100;
			public HAlignment ValueAlignment = HAlignment.Center;
			public readonly List<ColumnInfo> Columns = new List<ColumnInfo>();
			public bool Interactive = false;
			public bool LocalPlayerIsHost = false;
			public bool EnableScrollbar = false;
			/// <summary>
			/// Number of victory-point icons drawn per row for a VP column; 0 draws none and adds
			/// no extra width in Update.
			/// </summary>
			public int VictoryPointLimit = 0;

			public ScoreboardConfig(string keyStringGroup)
			{
				KeyStringGroup = keyStringGroup;
			}
		}

		/// <summary>
		/// Describes one row. PlayerID is passed to the column delegates and the network manager.
		/// UniquePlayerKey is the key stored in the mute and ban lists, and when it is null those
		/// menu items are left out. Team chooses the TeamBox when teams are shown.
		/// </summary>
		public class PlayerInfo
		{
			public readonly string Name;
			public MessengerID PlayerID;
			public string UniquePlayerKey;
			/// <summary>
			/// When set, tints the name label and every value label in the row.
			/// </summary>
			public Color? Color;
			public int Team;
			public bool IsLocalPlayer;
			public bool IsHost;
			public bool IsHuman;
			public bool IsAIPlayer;
			public bool IsObserver;

			public PlayerInfo(string name) => Name = name;
		}

		/// <summary>
		/// A column reads a float per player or per team. FormatValue turns that float into text,
		/// and ToString is used when it is null. Setting GetShipTexture turns the player cell into
		/// an image, and IsVPColumn turns it into a row of icons.
		/// </summary>
		public class ColumnInfo
		{
			public readonly ITextProvider Name;
			public readonly Func<MessengerID, float> GetValueForPlayer;
			public readonly Func<int, float> GetValueForTeam;
			public Func<float, string> FormatValue;
			public Func<MessengerID, Texture> GetShipTexture;
			public ShowColumnForRowType ShowColumn;
			public bool IsVPColumn;
			public Image VPIcon;
			public Image VPWonIcon;
			public bool SortAscending = false;
			public bool XmlFormatting = false;

			public ColumnInfo(ITextProvider name, Func<MessengerID, float> getValueForPlayer, Func<int, float> getValueForTeam)
			{
				Name = name;
				GetValueForPlayer = getValueForPlayer;
				GetValueForTeam = getValueForTeam;
			}
		}

		/// <summary>
		/// NetManager is tested for BaseMPManager to show connection status, and cast to
		/// MPHostManager to kick a player.
		/// </summary>
		public interface IScoreboardDataProvider
		{
			NetManager NetManager { get; }
			bool IsPlayerDefeated(MessengerID playerID);
			bool IsTeamDefeated(int team);
		}

		/// <summary>
		/// Horizontal gap between cells; Update counts it once per visible column when computing
		/// the width.
		/// </summary>
		const float COLUMN_PADDING = 5;

		readonly IScoreboardDataProvider _data;
		readonly List<ColumnInfo> _columns;
		readonly Label[] _columnHeaders;
		/// <summary>
		/// Holds every row, including those placed inside team boxes, so that Update can refresh
		/// them all.
		/// </summary>
		readonly List<PlayerRow> _players = new List<PlayerRow>();
		/// <summary>
		/// Keyed by team index; a box is created the first time a player of that team is seen.
		/// </summary>
		readonly Dictionary<int, TeamBox> _teams = new Dictionary<int, TeamBox>();
		readonly float _nameWidth;
		readonly float _valueWidth;
		readonly int _vpLimit;
		readonly float _playerHeight;

		public Scoreboard(IScoreboardDataProvider data, ScoreboardConfig config)
		{
			if (data is null)
				throw new ArgumentNullException(nameof(data));
			if (config is null)
				throw new ArgumentNullException(nameof(config));

			_data = data;
			_columns = new List<ColumnInfo>(config.Columns);
			_nameWidth = config.NameWidth;
			_valueWidth = config.ValueWidth;
			_vpLimit = config.VictoryPointLimit;
			_playerHeight = config.PlayerHeight;
			AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			if (config.ShowColumnHeaders)
			{
				var headerBox = new LayoutBox
				{
					NineSlice = { Flags = NineSliceFlags.None },
					AutoSize = { AutoHeightMode = AutoSizeMode.AutoShrink, MinHeight = config.HeaderHeight },
					DockMode = DockMode.Top,
					Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight },
				};
				headerBox.Children.WidgetPadding = new Vector2(COLUMN_PADDING, 0);
				DockedChildren.Add(headerBox);

				var nameLabel = new Label
				{
					Width = config.NameWidth,
					AutoSize = { AutoHeightMode = AutoSizeMode.AutoShrink },
					TextProvider = Strings.KeyString(config.KeyStringGroup + "/Scoreboard/PlayerName"),
					TextRenderer =
					{
						Font = config.Font,
						FontSize = config.HeaderFontSize,
						FontStyle = FontStyle.Shadow | FontStyle.Bold,
						HAlignment = config.NameAlignment,
						VAlignment = VAlignment.Bottom,
						Padding = new Borders(0, 6, 0, 6),
					},
				};
				headerBox.AddChild(nameLabel);

				// Left null when ShowColumnHeaders is false; Update checks for that before
				// touching it.
				_columnHeaders = new Label[_columns.Count];
				for (int i = 0; i < _columns.Count; i++)
				{
					var column = _columns[i];
					var columnLabel = new Label
					{
						Width = _valueWidth,
						AutoSize = { AutoHeightMode = AutoSizeMode.AutoShrink },
						TextProvider = column.Name,
						TextRenderer =
						{
							Font = config.Font,
							FontSize = config.HeaderFontSize,
							FontStyle = FontStyle.Shadow | FontStyle.Bold,
							HAlignment = config.ValueAlignment,
							VAlignment = VAlignment.Bottom,
							Padding = new Borders(0, 6, 0, 6),
						},
					};
					// Header visibility is asked with isTeamBox false, as player rows ask in
					// Update.
					if (column.ShowColumn != null)
						columnLabel.SelfActive = column.ShowColumn(false);

					headerBox.AddChild(columnLabel);
					_columnHeaders[i] = columnLabel;
				}
			}

			// Observers are always added straight to the scoreboard, never into a team box, even
			// when teams are shown.
			for (int i = 0; i < config.Players.Count; i++)
			{
				var playerInfo = config.Players[i];
				if (playerInfo.IsObserver)
				{
					var player = new PlayerRow(this, data, playerInfo, config);
					_players.Add(player);
					AddChild(player);
				}
				else
				{
					var player = new PlayerRow(this, data, playerInfo, config);
					_players.Add(player);
					if (config.ShowTeams)
					{
						int playerTeam = playerInfo.Team;
						if (!_teams.TryGetValue(playerTeam, out var teamBox))
						{
							// Creates the box inside the Add call, so teamBox refers to the new
							// box for the AddChild below.
							_teams.Add(playerTeam, teamBox = new TeamBox(this, playerTeam, config));
							AddChild(teamBox);
						}
						teamBox.AddChild(player);
					}
					else
						AddChild(player);
				}
			}

			if (config.EnableScrollbar)
			{
				ScrollBarController.ShowVertical = ScrollBarShowMode.WhenIncomplete;
				ScrollBarController.ShowHorizontal = ScrollBarShowMode.WhenIncomplete;
			}
			else
			{
				ScrollBarController.ShowVertical = ScrollBarShowMode.Never;
				ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
			}

			// Fades widgets in and out over 0.10 s when their SelfActive changes: a
			// ColorInfluencer toward transparent white is weighted by 1 minus the tween weight.
			Triggers.Add(new WidgetSelfActiveTweenTrigger(
				(widget, weightFunc) => widget.Animator.AddActiveInfluencer(
					new ColorInfluencer(
						Color.TransparentWhite,
						() => 1 - weightFunc(),
						true,
						ColorChannelMask.All)))
			{
				InTime = 0.10f,
				OutTime = 0.10f,
				DontAnimateAtFull = true,
			});
		}

		/// <summary>
		/// Call after the underlying data changes. Rows and teams update first because CompareTo
		/// reads the values they cache, and only then are their containers sorted.
		/// </summary>
		public void Update()
		{
			// The width is the name width, plus border padding, plus one value slot and padding
			// per column visible with ShowColumn(false), plus the extra space a row of VP icons
			// needs beyond one slot. For example, with NameWidth 200, ValueWidth 100, 3 visible
			// columns, no padding, a limit of 5 and PlayerHeight 28: 200 + 3·105 + max(140−100, 0)
			// = 555.
			Width = _nameWidth + Children.BorderPadding.Left + Children.BorderPadding.Right +
				DockedChildren.BorderPadding.Left + DockedChildren.BorderPadding.Right +
				(_valueWidth + COLUMN_PADDING) * _columns.CountWhere(column => column.ShowColumn is null || column.ShowColumn(false)) +
				(_vpLimit > 0 ? Mathx.Max(_vpLimit * _playerHeight - _valueWidth, 0) : 0);

			foreach (var player in _players)
			{
				player.Update();
			}
			foreach (var team in _teams.Values)
			{
				team.Update();
				// Orders the player rows inside each team by the values just refreshed.
				team.Children.Sort();
			}
			if (_columnHeaders != null)
			{
				for (int i = 0; i < _columnHeaders.Length; i++)
				{
					// A column with no ShowColumn delegate is always shown.
					_columnHeaders[i].SelfActive = _columns[i].ShowColumn?.Invoke(false) ?? true;
				}
			}
			
			// Reorders the top-level team boxes and loose rows; see the CompareTo methods below.
			Children.Sort();
		}

		/// <summary>
		/// A team's header row, holding the team name, the team totals and VP icons, with that
		/// team's player rows as children below it.
		/// </summary>
		class TeamBox : LayoutBox, IComparable, IComparable<TeamBox>
		{
			readonly Scoreboard _scoreboard;
			readonly int _team;
			readonly Label _teamNameLbl;
			readonly Label[] _columnLabels;
			/// <summary>
			/// Values from the last Update, used only for sorting. A column that is hidden for team
			/// boxes is stored as 0.
			/// </summary>
			readonly float[] _columnValues;
			readonly Image[] _victoryPointIcons;
			/// <summary>
			/// Records which icons currently show the won sprite, so a sprite is copied only when
			/// its state changes.
			/// </summary>
			readonly bool[] _victoryPoints;

			public TeamBox(Scoreboard scoreboard, int team, ScoreboardConfig config)
			{
				_scoreboard = scoreboard;
				_team = team;

				NineSlice.Flags = NineSliceFlags.None;
				AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
				Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

				var topRow = new LayoutBox
				{
					NineSlice = { Flags = NineSliceFlags.None },
					Height = config.TeamHeight,
					DockMode = DockMode.Top,
					Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight },
				};
				topRow.Children.WidgetPadding = new Vector2(COLUMN_PADDING, 0);
				DockedChildren.Add(topRow);

				_teamNameLbl = new Label
				{
					Width = config.NameWidth,
					TextProvider = Strings.KeyStringFmt(config.KeyStringGroup + "/TeamFmt", team + 1),
					TextRenderer =
					{
						Font = config.Font,
						FontSize = config.TeamFontSize,
						FontStyle = FontStyle.Bold,
						HAlignment = config.NameAlignment,
						OversizeMode = OversizeMode.Shrink,
					},
				};
				topRow.AddChild(_teamNameLbl);

				_columnLabels = new Label[scoreboard._columns.Count];
				_columnValues = new float[scoreboard._columns.Count];
				// One icon and one flag per possible victory point.
				_victoryPointIcons = new Image[config.VictoryPointLimit];
				_victoryPoints = new bool[config.VictoryPointLimit];
				for (int i = 0; i < _columnLabels.Length; i++)
				{
					// A VP column gets no label here: _columnLabels[i] stays null, and its icons
					// live in a child layout box.
					if (scoreboard._columns[i].IsVPColumn)
					{
						var layoutBox = new LayoutBox
						{
							Height = config.PlayerHeight,
							AutoSize = { AutoWidthMode = AutoSizeMode.AutoShrink },
							NineSlice = { Flags = NineSliceFlags.None },
							Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight },
						};
						topRow.AddChild(layoutBox);

						for (int j = 0; j < config.VictoryPointLimit; j++)
						{
							var vpIcon = new Image(scoreboard._columns[i].VPIcon)
							{
								NineSlice = { Flags = NineSliceFlags.None },
								Width = config.PlayerHeight,
								Sprite = { ScaleMode = SpriteScaleMode.Fit },
							};
							_victoryPointIcons[j] = vpIcon;
							layoutBox.AddChild(vpIcon);
						}
					}
					else
					{
						var columnLabel = new Label
						{
							Width = config.ValueWidth,
							TextRenderer =
							{
								Font = config.Font,
								FontSize = config.TeamFontSize,
								FontStyle = FontStyle.Bold,
								HAlignment = config.ValueAlignment,
								OversizeMode = OversizeMode.Shrink,
								XmlFormatting = scoreboard._columns[i].XmlFormatting,
							},
						};
						var showColumn = scoreboard._columns[i].ShowColumn;
						if (showColumn != null)
							columnLabel.SelfActive = showColumn(config.ShowTeams);

						topRow.AddChild(columnLabel);
						_columnLabels[i] = columnLabel;
					}
				}
			}

			/// <summary>
			/// Reads each visible column's team value, caches it, and draws it as text or as won
			/// and plain VP icons. It also marks a defeated team with strike-through.
			/// </summary>
			public void Update()
			{
				bool defeated = _scoreboard._data.IsTeamDefeated(_team);

				for (int i = 0; i < _columnLabels.Length; i++)
				{
					var column = _scoreboard._columns[i];
					var columnLabel = _columnLabels[i];
					if (column.ShowColumn is null || column.ShowColumn(isTeamBox: true))
					{
						float value = column.GetValueForTeam(_team);
						_columnValues[i] = value;

						// The cast truncates the value; for example, 2.7 lights 2 icons.
						int intValue = (int)value;
						if (column.IsVPColumn)
						{
							// With a limit of 3 and a value of 2, icons 0 and 1 switch to
							// VPWonIcon and icon 2 stays plain. If the value later drops to 1,
							// icon 1 switches back to VPIcon.
							for (int vpI = 0; vpI < _victoryPoints.Length; vpI++)
							{
								if (vpI < intValue)
								{
									if (!_victoryPoints[vpI])
									{
										_victoryPoints[vpI] = true;
										var icon = _victoryPointIcons[vpI];
										icon.Sprite.CopySpriteFrom(column.VPWonIcon.Sprite);
									}
								}
								else if (_victoryPoints[vpI])
								{
									_victoryPoints[vpI] = false;
									var icon = _victoryPointIcons[vpI];
									icon.Sprite.CopySpriteFrom(column.VPIcon.Sprite);
								}
							}
						}
						else
						{
							columnLabel.SelfActive = true;
							columnLabel.Text = column.FormatValue?.Invoke(value) ?? value.ToString();
							// The flag is OR-ed into the style, and nothing in Update takes it out
							// again.
							if (defeated)
								columnLabel.TextRenderer.FontStyle |= FontStyle.Strikethrough;
						}
					}
					else
					{
						columnLabel.SelfActive = false;
						// Zeroing keeps a hidden column from deciding the order when two boxes are
						// compared.
						_columnValues[i] = 0;
					}
				}

				if (defeated)
					_teamNameLbl.TextRenderer.FontStyle |= FontStyle.Strikethrough;
			}

			/// <summary>
			/// Sorts team boxes before loose player rows. Any other object is cast to TeamBox, and
			/// the cast throws if it is something else.
			/// </summary>
			int IComparable.CompareTo(object other)
			{
				if (other is PlayerRow)
					return -1;
				else
					return CompareTo((TeamBox)other);
			}

			/// <summary>
			/// The first column whose values differ decides the order, and the order is descending
			/// unless SortAscending is set. For example, [5, 10] against [5, 7] with the second
			/// column descending: 10.CompareTo(7) is 1, which gives −1, so this box comes first.
			/// </summary>
			public int CompareTo(TeamBox other)
			{
				for (int i = 0; i < _columnValues.Length; i++)
				{
					int result = _columnValues[i].CompareTo(other._columnValues[i]);
					if (result != 0)
					{
						if (_scoreboard._columns[i].SortAscending)
							return result;
						else
							return -result;
					}
				}
				return 0;
			}
		}

		/// <summary>
		/// One player's row: status icon, name, then one cell per column. Observers get only the
		/// icons and the name.
		/// </summary>
		class PlayerRow : LayoutBox, IComparable, IComparable<PlayerRow>
		{
			readonly Scoreboard _scoreboard;
			readonly PlayerInfo _playerInfo;
			readonly Image _hostImg;
			readonly Image _latencyImg;
			readonly Image _disconnectedImg;
			readonly Image _waitingImg;
			readonly Label _nameLbl;
			readonly Label[] _columnLabels;
			readonly float[] _columnValues;
			/// <summary>
			/// The widget that is shown or hidden for each column: the label itself, or the layout
			/// box that wraps a ship image. It stays null for VP cells.
			/// </summary>
			readonly Widget[] _columnWidgets;
			readonly Image[] _shipImages;
			readonly Image[] _victoryPointIcons;
			readonly bool[] _victoryPoints;
			/// <summary>
			/// When teams are shown, VP columns are drawn only by the team box, so Update skips
			/// them here.
			/// </summary>
			readonly bool _showTeams;
			
			public PlayerRow(Scoreboard scoreboard, IScoreboardDataProvider data, PlayerInfo playerInfo, ScoreboardConfig config)
			{
				_scoreboard = scoreboard;
				_playerInfo = playerInfo;
				_showTeams = config.ShowTeams;

				NineSlice.Flags = NineSliceFlags.None;
				AutoSize.AutoHeightMode = AutoSizeMode.AutoShrink;
				AutoSize.MinHeight = config.PlayerHeight;
				Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
				Children.WidgetPadding = new Vector2(COLUMN_PADDING, 0);

				float nameWidth = config.NameWidth;
				// Team members are indented 25 units, and the same amount comes off the name width
				// so their columns line up with the header: 200 becomes 175.
				if (config.ShowTeams && !_playerInfo.IsObserver)
				{
					Children.BorderPadding = new Borders(25, 0, 0, 0);
					nameWidth -= Children.BorderPadding.Left;
				}

				if (config.Interactive)
				{
					var bg = new DynamicWidget()
					{
						AnchorRect = AnchorPresets.Fill,
						IgnoreInLayout = true,
					};
					// The normal nine-slice settings are copied to the highlighted and pressed
					// states before the normal flags are changed to None, so those states start
					// from the original normal look.
					bg.StateHighlightedNineSlice.CopySettingsFrom(bg.StateNormalNineSlice);
					bg.StatePressedNineSlice.CopySettingsFrom(bg.StateNormalNineSlice);
					bg.StateNormalNineSlice.Flags = NineSliceFlags.None;
					bg.StateHighlightedNineSlice.Flags = NineSliceFlags.ROpacity;
					bg.StatePressedNineSlice.Flags = NineSliceFlags.ROpacity;
					bg.StateHighlightedNineSlice.SelfActive = false;
					bg.StatePressedNineSlice.SelfActive = false;
					bg.InputStateAudio.PressedSound = null;
					AddChild(bg);

					// The menu is offered only on other players' rows, and only for humans.
					if (!playerInfo.IsLocalPlayer && _playerInfo.IsHuman)
					{
						var menu = new ContextMenu();
						// Muting is stored by UniquePlayerKey, so the item is left out when there
						// is no key.
						if (_playerInfo.UniquePlayerKey != null)
						{
							var muteToggle = menu.AddToggleItem(
								ToggleButton.Style.Toggle,
								Strings.KeyString("LobbyScreen/Mute"),
								false);
							muteToggle.ToolTips.TextProvider = Strings.KeyString("LobbyScreen/MuteTip");
							muteToggle.IsSelected = Settings.MutedPlayers.Contains(_playerInfo.UniquePlayerKey);
							muteToggle.Selected += OnMuted;
							muteToggle.Deselected += OnUnmuted;
							// Keeps the menu open after the toggle is clicked.
							muteToggle.CloseWhenClicked = false;
						}

						// The host can kick and ban; a client gets only a ban toggle, stored in
						// its local BannedPlayers list.
						if (config.LocalPlayerIsHost)
						{
							menu.AddItem(Strings.KeyString("GameSetupScreen/KickPlayer"), null, OnKickPlayerClicked);
							if (_playerInfo.UniquePlayerKey != null)
							{
								menu.AddItem(Strings.KeyString("GameSetupScreen/BanPlayerHost"), null, OnBanPlayerHostClicked);
							}
						}
						else
						{
							if (_playerInfo.UniquePlayerKey != null)
							{
								// Declared before being assigned so that the callback can capture
								// it; by the time the callback runs, it holds the toggle.
								MenuToggleItem banToggle = null;
								banToggle = menu.AddToggleItem(
									ToggleButton.Style.Toggle,
									Strings.KeyString("GameSetupScreen/BanPlayerClient"),
									Settings.BannedPlayers.Contains(_playerInfo.UniquePlayerKey),
									null,
									(sender, e) =>
									{
										if (banToggle.IsSelected)
											Settings.BannedPlayers.Add(_playerInfo.UniquePlayerKey);
										else
											Settings.BannedPlayers.Remove(_playerInfo.UniquePlayerKey);
									});
							}
						}

						// Opens the menu near the cursor on the general alt-click input.
						bg.ConfigureAltClick(
							Input.Inputs.General.UIAltClick,
							(sender, args) => menu.ShowNearCursor(Root),
							WidgetRules.Instance.RightClickCursor,
							false);
					}
				}

				// Picks one status slot: a host icon, an AI icon, or latency and disconnected
				// icons for other humans, plus a waiting icon for every human.
				if (config.ShowLatency)
				{
					if (_playerInfo.IsHost)
					{
						_hostImg = new Image(GameApp.Rules.Menus.HostIcon)
						{
							Width = config.PlayerHeight,
							ToolTips = { TextProvider = Strings.KeyString("Multiplayer/Host") },
							Sprite = { ScaleMode = SpriteScaleMode.Fit },
						};
						AddChild(_hostImg);
					}
					else if (_playerInfo.IsAIPlayer)
					{
						var aiImg = new Image(GameApp.Rules.Menus.AiIcon)
						{
							Width = config.PlayerHeight,
							ToolTips = { TextProvider = Strings.KeyString("Multiplayer/AI") },
							Sprite = { ScaleMode = SpriteScaleMode.Fit },
						};
						AddChild(aiImg);
					}
					else if (_playerInfo.IsHuman)
					{
						_latencyImg = new Image()
						{
							Width = config.PlayerHeight,
							Sprite = { ScaleMode = SpriteScaleMode.Fit },
						};
						AddChild(_latencyImg);

						_disconnectedImg = new Image(GameApp.Rules.Menus.DisconnectedIcon)
						{
							SelfActive = false,
							Width = config.PlayerHeight,
							ToolTips = { TextProvider = Strings.KeyString("Multiplayer/Disconnected") },
							Sprite = { ScaleMode = SpriteScaleMode.Fit },
						};
						AddChild(_disconnectedImg);
					}

					if (_playerInfo.IsHuman)
					{
						_waitingImg = new Image(GameApp.Rules.Menus.WaitingIcon)
						{
							SelfActive = false,
							Width = config.PlayerHeight,
							ToolTips = { TextProvider = Strings.KeyString("Multiplayer/Waiting") },
							Sprite = { ScaleMode = SpriteScaleMode.Fit },
						};
						AddChild(_waitingImg);
					}

					// The name loses one icon slot; for example, 175 − (28 + 5) = 142.
					nameWidth -= config.PlayerHeight + COLUMN_PADDING;
				}

				if (_playerInfo.IsObserver)
				{
					var observerImg = new Image(GameApp.Rules.Menus.ObserverIcon)
					{
						Width = config.PlayerHeight,
						ToolTips = { TextProvider = Strings.KeyString("Multiplayer/Observer") },
						Sprite = { ScaleMode = SpriteScaleMode.Fit },
					};
					AddChild(observerImg);

					nameWidth -= observerImg.Width + COLUMN_PADDING;
				}

				_nameLbl = new Label
				{
					Width = nameWidth,
					AutoSize = { AutoHeightMode = AutoSizeMode.ShrinkHeight },
					Text = _playerInfo.Name,
					TextRenderer =
					{
						Font = config.Font,
						FontSize = config.PlayerFontSize,
						HAlignment = config.NameAlignment,
						OversizeMode = OversizeMode.Clip,
					},
				};
				if (_playerInfo.Color.HasValue)
					_nameLbl.TextRenderer.Color = _playerInfo.Color.Value;
				AddChild(_nameLbl);

				// Observers get no column arrays. Update and CompareTo check IsObserver before
				// using them.
				if (!_playerInfo.IsObserver)
				{
					_columnLabels = new Label[scoreboard._columns.Count];
					_columnValues = new float[scoreboard._columns.Count];
					_columnWidgets = new Widget[scoreboard._columns.Count];
					_shipImages = new Image[scoreboard._columns.Count];
					_victoryPointIcons = new Image[config.VictoryPointLimit];
					_victoryPoints = new bool[config.VictoryPointLimit];

					for (int i = 0; i < _columnLabels.Length; i++)
					{
						// Each column becomes one of three cells: a ship image with a label, a row
						// of VP icons, or a plain label.
						if (scoreboard._columns[i].GetShipTexture == null)
						{
							if (scoreboard._columns[i].IsVPColumn && !config.ShowTeams)
							{
								var layoutBox = new LayoutBox
								{
									Height = config.PlayerHeight,
									AutoSize = { AutoWidthMode = AutoSizeMode.AutoShrink },
									NineSlice = { Flags = NineSliceFlags.None },
									Children = { LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight },
								};
								AddChild(layoutBox);

								for (int j = 0; j < config.VictoryPointLimit; j++)
								{
									var vpIcon = new Image(scoreboard._columns[i].VPIcon)
									{
										NineSlice = { Flags = NineSliceFlags.None },
										Width = config.PlayerHeight,
										Sprite = { ScaleMode = SpriteScaleMode.Fit },
										SelfActive = true,
									};
									_victoryPointIcons[j] = vpIcon;
									layoutBox.AddChild(vpIcon);
								}
							}
							else if (!scoreboard._columns[i].IsVPColumn || !config.ShowTeams)
							{
								var columnLabel = new Label
								{
									Width = config.ValueWidth,
									TextRenderer =
									{
										Font = config.Font,
										FontSize = config.PlayerFontSize,
										HAlignment = config.ValueAlignment,
										OversizeMode = OversizeMode.Shrink,
										XmlFormatting = scoreboard._columns[i].XmlFormatting,
									},
								};
								if (_playerInfo.Color.HasValue)
									columnLabel.TextRenderer.Color = _playerInfo.Color.Value;
								if (config.ShowTeams)
									columnLabel.TextRenderer.FontSize = 14;
								var showColumn = scoreboard._columns[i].ShowColumn;
								if (showColumn != null)
									columnLabel.SelfActive = showColumn(config.ShowTeams);
								AddChild(columnLabel);
								_columnLabels[i] = columnLabel;
								_columnWidgets[i] = columnLabel;
							}
						}
						else
						{
							var layout = new LayoutBox<Widget, Widget>
							{
								NineSlice = { Flags = NineSliceFlags.None },
								Children = { LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByColumn },
								Width = config.ValueWidth,
								AutoSize = { AutoHeightMode = AutoSizeMode.AutoShrink },
							};
							// This sets the row's own MinHeight, not the layout box's, so a row
							// with a ship column is at least ValueWidth tall.
							AutoSize.MinHeight = config.ValueWidth;

							var image = new Image(GameApp.Rules.Menus.ShipLibraryIcon)
							{
								Width = config.ValueWidth,
								Height = config.ValueWidth,
								Sprite = { ScaleMode = SpriteScaleMode.Fit },
								SelfActive = true,
							};
							var columnLabel = new Label
							{
								Width = config.ValueWidth,
								AutoSize = { AutoHeightMode = AutoSizeMode.AutoShrink },
								TextRenderer =
								{
									Font = config.Font,
									FontSize = config.PlayerFontSize,
									HAlignment = config.ValueAlignment,
									OversizeMode = OversizeMode.Shrink,
									XmlFormatting = scoreboard._columns[i].XmlFormatting,
								},
							};
							if (_playerInfo.Color.HasValue)
								columnLabel.TextRenderer.Color = _playerInfo.Color.Value;
							if (config.ShowTeams)
								columnLabel.TextRenderer.FontSize = 14;

							layout.AddChild(image);
							layout.AddChild(columnLabel);

							var showColumn = scoreboard._columns[i].ShowColumn;
							if (showColumn != null)
								layout.SelfActive = showColumn(config.ShowTeams);

							AddChild(layout);
							_columnLabels[i] = columnLabel;
							_columnWidgets[i] = layout;
							_shipImages[i] = image;
						}
					}
				}
			}

			/// <summary>
			/// Refreshes connection icons from the multiplayer manager, then column values and
			/// cached sort keys, then the defeat strike-through.
			/// </summary>
			public void Update()
			{
				// The pattern test is false when NetManager is null or is not a BaseMPManager, and
				// then the status icons are left as they are.
				if (_playerInfo.IsHuman && _scoreboard._data.NetManager is BaseMPManager mpManager)
				{
					var player = mpManager.GetPlayer(_playerInfo.PlayerID);
					if (_waitingImg != null)
						_waitingImg.SelfActive = !player.HasLeftGame && player.IsDelayingGame;
					if (_disconnectedImg != null)
						_disconnectedImg.SelfActive = player.HasLeftGame;
					if (_hostImg != null)
						_hostImg.SelfActive = !player.IsDelayingGame;
					if (_latencyImg != null)
					{
						_latencyImg.SelfActive = !player.HasLeftGame && !player.IsDelayingGame;
						// The latency sprite is chosen by GetLatencyLevel from the current
						// latency, and the tooltip shows whole milliseconds.
						_latencyImg.Sprite.CopySpriteFrom(GameApp.Rules.Menus.GetLatencyLevel(player.Latency).Sprite);
						_latencyImg.ToolTips.Text = Strings.FormatText("LobbyScreen/LatencyFmt", (int)player.Latency.Milliseconds);
					}
				}

				// IsPlayerDefeated is never called for observers; they always count as not
				// defeated.
				bool defeated = !_playerInfo.IsObserver && _scoreboard._data.IsPlayerDefeated(_playerInfo.PlayerID);
				if (!_playerInfo.IsObserver)
				{
					for (int i = 0; i < _columnLabels.Length; i++)
					{
						var column = _scoreboard._columns[i];
						// The cached value for a skipped VP column stays at 0.
						if (column.IsVPColumn && _showTeams)
							continue;

						if (column.ShowColumn is null || column.ShowColumn(isTeamBox: false))
						{
							var columnLabel = _columnLabels[i];
							float value = column.GetValueForPlayer(_playerInfo.PlayerID);
							_columnValues[i] = value;
							// In a ship column the image shows and its label is hidden. The ship
							// is drawn in grayscale when the value is 0 or less.
							if (column.GetShipTexture != null)
							{
								var image = _shipImages[i];
								var newImage = column.GetShipTexture(_playerInfo.PlayerID);
								image.Sprite.CopySpriteFrom(newImage);
								columnLabel.SelfActive = false;
								_columnWidgets[i].SelfActive = true;

								if (value <= 0)
								{
									image.Sprite.Shader = WidgetRules.Instance.GrayscaleIconShader;
								}
								else
								{
									image.Sprite.Shader = null;
								}
							}
							else if (column.IsVPColumn)
							{
								int intValue = (int)value;
								for (int vpI = 0; vpI < _victoryPoints.Length; vpI++)
								{
									if (vpI < intValue)
									{
										if (!_victoryPoints[vpI])
										{
											_victoryPoints[vpI] = true;
											var icon = _victoryPointIcons[vpI];
											icon.Sprite.CopySpriteFrom(column.VPWonIcon.Sprite);
										}
									}
									else if (_victoryPoints[vpI])
									{
										_victoryPoints[vpI] = false;
										var icon = _victoryPointIcons[vpI];
										icon.Sprite.CopySpriteFrom(column.VPIcon.Sprite);
									}
								}
							}
							else
							{
								columnLabel.Text = column.FormatValue?.Invoke(value) ?? value.ToString();
								columnLabel.SelfActive = true;
								_columnWidgets[i].SelfActive = true;
								if (defeated)
									columnLabel.TextRenderer.FontStyle |= FontStyle.Strikethrough;
							}
						}
						else
							_columnWidgets[i].SelfActive = false;
					}
				}

				if (defeated)
					_nameLbl.TextRenderer.FontStyle |= FontStyle.Strikethrough;
			}

			/// <summary>
			/// The mirror of TeamBox's rule: a row placed after a team box.
			/// </summary>
			int IComparable.CompareTo(object other)
			{
				if (other is TeamBox)
					return 1;
				else
					return CompareTo((PlayerRow)other);
			}

			/// <summary>
			/// Observers go last and are equal to one another. Other players are ordered column by
			/// column, as team boxes are.
			/// </summary>
			public int CompareTo(PlayerRow other)
			{
				if (_playerInfo.IsObserver)
				{
					if (other._playerInfo.IsObserver)
						return 0;
					else
						return 1;
				}
				else
				{
					if (other._playerInfo.IsObserver)
						return -1;
				}

				for (int i = 0; i < _columnValues.Length; i++)
				{
					int result = _columnValues[i].CompareTo(other._columnValues[i]);
					if (result != 0)
					{
						if (_scoreboard._columns[i].SortAscending)
							return result;
						else
							return -result;
					}
				}
				return 0;
			}

			/// <summary>
			/// Fires when the mute toggle is selected; the key is stored in Settings, so the mute
			/// outlives this menu.
			/// </summary>
			void OnMuted(object sender, EventArgs e)
			{
				Settings.MutedPlayers.Add(_playerInfo.UniquePlayerKey);
			}

			void OnUnmuted(object sender, EventArgs e)
			{
				Settings.MutedPlayers.Remove(_playerInfo.UniquePlayerKey);
			}

			/// <summary>
			/// Casts NetManager to MPHostManager; this item is added only when LocalPlayerIsHost is
			/// set.
			/// </summary>
			void OnKickPlayerClicked(object sender, EventArgs e)
			{
				var mpManager = (MPHostManager)_scoreboard._data.NetManager;
				mpManager.KickPlayer(_playerInfo.PlayerID);
			}

			/// <summary>
			/// Asks for confirmation first. Only on OKAY does it kick the player and then add their
			/// key to the ban list.
			/// </summary>
			async void OnBanPlayerHostClicked(object sender, EventArgs e)
			{
				var response = await TwoButtonDialog.Show(Strings.GetText("GameSetupScreen/BanConfirmHost"), null, null);
				if (response == TwoButtonDialog.DialogResponse.OKAY)
				{
					OnKickPlayerClicked(null, null);
					Settings.BannedPlayers.Add(_playerInfo.UniquePlayerKey);
				}
			}
		}
	}
}
