namespace Garvetix.Gui.Multiplayer;

using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Localization;
using Garvetix.Multiplayer;
using Garvetix.Steamworks;
using global::Steamworks;

internal partial class SteamLobbyScreen
{
	/// <summary>
	/// The Steam lobby screen. Above the games it has a row with the lobby type, the list of public
	/// lobbies of that type and a button that refreshes it. With a lobby connection already open
	/// (coming back from a game) the screen uses it at once, with the chat carried over; otherwise a
	/// spinner shows until Pushed has joined connectToLobby, or the best lobby of the type.
	/// </summary>
	public SteamLobbyScreen(SteamLobbyConnection? lobbyConnection, MenuBackground background, LobbyType lobbyType,
		ListDataSource<ChatRecord>? chatMessages = null, CSteamID? connectToLobby = null)
		: base(background)
	{
		_activeLobbyType = lobbyType;
		_connectToLobby = connectToLobby;

		_topRowBox = new LayoutBox
		{
			DockMode = DockMode.Top,
			Height = 40,
			NineSlice = { Flags = NineSliceFlags.None },
			DockedChildren = { WidgetPadding = new Vector2(7) },
		};
		_centerColumn.DockedChildren.Add(_topRowBox);

		var lobbyTypeList = new DropList
		{
			DockMode = DockMode.Left,
			Width = 150,
		};
		AddLobbyTypeItem(lobbyTypeList, Strings.KeyString("LobbyScreen/CoOpLobbies"), LobbyType.CoOp);
		AddLobbyTypeItem(lobbyTypeList, Strings.KeyString("LobbyScreen/PvPLobbies"), LobbyType.PvP);
		_topRowBox.DockedChildren.Add(lobbyTypeList);

		_refreshLobbiesBtn = new ImageButton(Rules.RefreshIcon)
		{
			DockMode = DockMode.Right,
			Width = 40,
			ToolTips = { TextProvider = Strings.KeyString("LobbyScreen/RefreshLobbies") },
		};
		_refreshLobbiesBtn.Clicked += OnRefreshLobbiesClicked;
		_topRowBox.DockedChildren.Add(_refreshLobbiesBtn);

		_lobbyList = new DropList
		{
			AnchorRect = AnchorPresets.Fill,
			SelfInputActive = false,
		};
		_lobbyList.ListBox.SelectionManager.WidgetSelected += OnLobbySelected;
		_topRowBox.AddChild(_lobbyList);

		if (lobbyConnection != null)
		{
			_lobbyConnection = lobbyConnection;
			_lobbyConnection.Closed += OnLobbyConnectionClosed;
			_lobbyList.Text = _lobbyConnection.LobbyName;
			OnConnected(new SteamLobbyProvider(_lobbyConnection), chatMessages);
		}
		else
		{
			// ConnectToLobby removes this box once joined, or shows why joining failed.
			_connectingBox = new SimpleBox
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { Flags = NineSliceFlags.None },
			};
			var spinner = new Spinner
			{
				AnchorRect = AnchorPresets.Center,
			};
			spinner.Location = new Vector2(-spinner.Width / 2, -spinner.Height / 2);
			_connectingWidget = spinner;
			_connectingBox.AddChild(_connectingWidget);
			_connectionFailureLbl = new Label
			{
				AnchorRect = AnchorPresets.Fill,
				SelfActive = false,
				TextRenderer =
				{
					HAlignment = HAlignment.Center,
					VAlignment = VAlignment.Middle,
				},
			};
			_connectingBox.AddChild(_connectionFailureLbl);
			_centerColumn.AddChild(_connectingBox);
		}
	}
}
