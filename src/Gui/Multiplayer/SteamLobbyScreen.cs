/*
 * Runs a lobby screen backed by Steam. When pushed, it joins the requested lobby, or joins or
 * creates the best lobby of the active type, and then fills a drop list with public lobbies. A
 * successful join removes the connecting placeholder, publishes the connection as
 * SteamLobbyConnection.Current and hands a SteamLobbyProvider to the base screen. Choosing another
 * lobby or lobby type, or the connection closing, swaps this screen for a fresh SteamLobbyScreen.
 * Popping the screen leaves the lobby unless OnTransitioningSameServer has set
 * _transitioningSameServer.
 */
namespace Garvetix.Gui.Multiplayer;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Halfling;
using Halfling.Application;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Localization;
using Garvetix.Multiplayer;
using Garvetix.Steamworks;
using global::Steamworks;
using Halfling.Geometry;

internal partial class SteamLobbyScreen : LobbyScreen
{
	protected readonly LayoutBox _topRowBox;
	private SimpleBox? _connectingBox;
	private Widget? _connectingWidget;
	private Label? _connectionFailureLbl;
	private readonly DropList _lobbyList;
	private readonly ImageButton _refreshLobbiesBtn;
	private Label? _playerCountLbl;
	private SteamLobbyConnection? _lobbyConnection;
	private readonly CSteamID? _connectToLobby;
	private readonly LobbyType _activeLobbyType;
	private bool _transitioningSameServer;

	protected override async void Pushed()
	{
		base.Pushed();

		if (_lobbyConnection == null) {
			// The join is skipped when a connection already exists. The list refresh waits for it,
			// so the current lobby can be marked.
			await ConnectToLobby();
		}

		await RefreshLobbyList();
	}

	protected override void Popped()
	{
		base.Popped();

		if (!_transitioningSameServer) {
			_lobbyConnection?.Leave();
		}
	}

	protected override void OnTransitioningSameServer()
	{
		_transitioningSameServer = true;
	}

	protected override void Update(Action updateParent)
	{
		base.Update(updateParent);

		// _playerCountLbl is created only in OnConnected, which runs after _lobbyConnection is
		// set, so the label serves as a connected check. The counts are read from Steam again on
		// every update.
		if (_playerCountLbl != null) {
			int count = SteamMatchmaking.GetNumLobbyMembers(_lobbyConnection!.LobbyID);
			int max = SteamMatchmaking.GetLobbyMemberLimit(_lobbyConnection.LobbyID);
			_playerCountLbl.Text = Strings.FormatText("LobbyScreen/PlayersFmt", count, max);
		}
	}

	private async Task ConnectToLobby()
	{
		SteamLobbyConnection? lobbyConnection =
			this._connectToLobby is { } lobbyId
				? await SteamLobbyConnection.JoinLobby(lobbyId)
				: await SteamLobbyConnection.JoinOrCreateBestLobby(_activeLobbyType);

		if (lobbyConnection != null) {
			// The awaited join can finish after this screen has been popped; the new connection is
			// then left at once instead of being attached.
			if (!App.Director.States.Contains(this)) {
				lobbyConnection.Leave();
				return;
			}
			_centerColumn.Children.Remove(_connectingBox!);
			_connectingBox = null;
			_connectingWidget = null;
			_connectionFailureLbl = null;

			this._lobbyConnection = lobbyConnection;
			SteamLobbyConnection.Current = this._lobbyConnection;
			this._lobbyConnection.Closed += OnLobbyConnectionClosed;
			OnConnected(new SteamLobbyProvider(this._lobbyConnection));
		}
		else {
			// On failure the connecting widget is hidden and the failure label is shown in its
			// place; the connecting box itself stays.
			_connectingWidget!.SelfActive = false;
			_connectionFailureLbl!.TextProvider = Strings.KeyString("LobbyScreen/LobbyJoinFailed");
			_connectionFailureLbl.SelfActive = true;
		}
	}

	protected override void OnConnected(ILobbyProvider lobbyProvider, ListDataSource<ChatRecord>? chatMessages = null)
	{
		base.OnConnected(lobbyProvider, chatMessages);

		_playerCountLbl = new()
		{
			DockMode = DockMode.Right,
			AutoSize = { AutoWidthMode = AutoSizeMode.ExpandToFitChildren },
			TextRenderer =
			{
				Padding = new(0f, 0f, 10f, 0f),
				VAlignment = VAlignment.Center,
				FontSize = 20,
				Color = Color.Gray,
			},
		};
		_topRowBox.DockedChildren.Add(_playerCountLbl);
	}

	private async Task RefreshLobbyList()
	{
		// Both controls are disabled before the first await, so a second refresh cannot start
		// while one is in flight.
		_lobbyList.SelfInputActive = false;

		_lobbyList.ListBox.Children.Clear();
		_refreshLobbiesBtn.SelfInputActive = false;

		var publicLobbies = await SteamLobbyConnection.GetAllPublicLobbies(_lobbyConnection?.LobbyID, _activeLobbyType);
		publicLobbies.Sort((l1, l2) => string.Compare(l1.LobbyName, l2.LobbyName,
			StringComparison.CurrentCultureIgnoreCase));

		foreach (var lobby in publicLobbies) {
			// Matching _connectToLobby as well marks the requested lobby even when no connection
			// exists.
			bool isCurLobby = lobby.LobbyID == _lobbyConnection?.LobbyID
				|| lobby.LobbyID == _connectToLobby;
			var item = new ListItem
			{
				Height = 32f,
			};
			if (isCurLobby) {
				// The current lobby shows only its name; every other lobby uses the format that
				// includes member counts.
				item.Text = lobby.LobbyName;
			}
			else {
				item.TextProvider = Strings.KeyStringFmt("LobbyScreen/LobbyItemFmt",
					lobby.LobbyName, lobby.CurMembers, lobby.MaxMembers);
			}
			item.StateNormalTextRenderer.XmlFormatting = true;
			item.StateHighlightedTextRenderer.XmlFormatting = true;
			item.StatePressedTextRenderer.XmlFormatting = true;
			item.StateDisabledTextRenderer.XmlFormatting = true;
			item.SelectedTextRenderer.XmlFormatting = true;
			// OnLobbySelected reads this PublicLobbyInfo back from the selected widget.
			item.UserData = lobby;
			_lobbyList.AddChild(item);
			if (isCurLobby) {
				item.IsSelected = true;
			}
		}

		// The list stays disabled when no lobbies came back.
		_lobbyList.SelfInputActive = _lobbyList.ListBox.Children.Count > 0;
		_refreshLobbiesBtn.SelfInputActive = true;
	}

	private void OnLobbyConnectionClosed(object? sender, EventArgs e)
	{
		SteamLobbyConnection.Current = null;
		_lobbyConnection = null;

		// The fields are cleared first, so a later Popped finds no connection to leave. If this
		// screen is still held by the director, the stack is unwound to it and a new screen with
		// no target lobby is pushed.
		if (App.Director.ContainsState(this)) {

			App.Director.PopStatesUntil(this, true);
			App.Director.PushState(
				new SteamLobbyScreen(null, Background.Clone(true), Settings.PreferredLobbyType));
		}
	}

	private void OnLobbySelected(object sender, WidgetEventArgs e)
	{
		// Selections made while another state covers this screen are ignored.
		if (App.Director.PeekState() != this) {
			return;
		}

		var selectedLobby = (PublicLobbyInfo)_lobbyList.SelectedWidget!.UserData!;

		// Choosing the lobby already connected only restores the drop list text. Any other lobby
		// replaces this screen with one that joins the chosen LobbyID.
		if (selectedLobby.LobbyID != _lobbyConnection?.LobbyID) {
			App.Director.PopState(this);
			App.Director.PushState(new SteamLobbyScreen(
				null,
				Background.Clone(true),
				Settings.PreferredLobbyType,
				null,
				selectedLobby.LobbyID));
		}

		_lobbyList.Text = _lobbyConnection?.LobbyName ?? "failed";
	}

	private void AddLobbyTypeItem(DropList lobbyListType, Halfling.Gui.Components.Text.ITextProvider name, LobbyType itemLobbyType)
	{
		var item = new ListItem
		{
			TextProvider = name,
		};
		lobbyListType.AddChild(item);

		// The active type is pre-selected before the Selected handler is attached, so marking it
		// does not restart the screen.
		if (itemLobbyType == _activeLobbyType) {
			item.IsSelected = true;
		}

		item.Selected += (_, _) => {
			if (App.Director.PeekState() != this) {
				return;
			}

			Settings.PreferredLobbyType = itemLobbyType;
			App.Director.PopState(this);
			App.Director.PushState(new SteamLobbyScreen(null, Background.Clone(true), itemLobbyType));
		};
	}

	private void OnRefreshLobbiesClicked(object? sender, EventArgs e)
	{
		// The task is not awaited; RefreshLobbyList disables this button before its first await,
		// which stops refreshes from overlapping.
		RefreshLobbyList();
	}
}
