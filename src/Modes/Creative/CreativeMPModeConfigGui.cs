/*
 * Builds the multiplayer lobby panel for creative mode. It holds synced choices for player cap,
 * map size and planet and FTL gate generation, plus a row for picking a creative save to resume.
 * The chosen save's full path stays on the machine that picked it, while only its file name
 * travels over an RPC that writes a shared label. The map and generation controls get a check tied
 * to that label being empty. At launch, CreateMPGameInit yields either a LoadGameInit holding the
 * save's bytes or a CreativeInit built from the synced settings, and the policy overrides keep
 * everyone on one team with no ship picks or budget.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Names;
using Garvetix.Generators.Simulation;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Multiplayer;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.IO;
using Halfling.Network.Rpc;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Garvetix.Modes.Creative;

[MPGameModeConfig("Creative", "CreativeModeConfig/Name", "CreativeModeConfig/Description", LobbyType.CoOp, SortOrder = 1)]
class CreativeMPModeConfigGui : MPModeConfigGui
{
	protected readonly Halfling.Wrapper<int> _maxPlayers;
	protected readonly Halfling.Wrapper<MapSize> _mapSize;
	protected readonly Halfling.Wrapper<bool> _generatePlanets;
	protected readonly Halfling.Wrapper<bool> _generateFtlGates;
	readonly Label _loadGameNameLbl;
	readonly Button _clearLoadedGameBtn;

	/// <summary>
	/// Absolute path of the picked save, where null means a new map is generated. Only the load and
	/// clear handlers change it.
	/// </summary>
	AbsolutePath _loadGamePath;

	/// <summary>
	/// Sends a save's display name, and its handler writes that name into _loadGameNameLbl on the
	/// receiving side. It is not registered for prototype game info.
	/// </summary>
	readonly RpcActionInvoker<string> _setLoadGameNameRpc;

	public override ISprite Icon => Rules.Icon;
	public override int MaxPlayers => _maxPlayers.Value;
	public override bool AllowAIPlayers => false;
	public CreativeModeRules Rules => GameApp.Rules.CreativeMode;

	public CreativeMPModeConfigGui(IGameInfo gameInfo)
		: base(gameInfo)
	{
		// Offers 2 through 8 players, since Enumerable.Range(2, 7) yields seven values starting at
		// 2, with 8 as the default. Changes are forwarded through InvokeMaxPlayersChanged.
		_maxPlayers = CreateSyncedDropList(Strings.KeyString("CreativeModeConfig/MaxPlayers"), Strings.KeyString("CreativeModeConfig/MaxPlayersTip"),
			new List<int>(Enumerable.Range(2, 7)), 8, i_ => new SimpleTextProvider(i_.ToString()),
			nameof(MaxPlayers), (s_, e_) => InvokeMaxPlayersChanged(e_), null, 100, false, true, null, null, null, false);

		// Defaults to the first configured map size. The last lambda argument is true only while
		// no save name is shown, tying this setting to there being no loaded game.
		_mapSize = CreateSyncedDropList(Strings.KeyString("CreativeModeConfig/MapSize"), Strings.KeyString("CreativeModeConfig/MapSizeTip"),
			Rules.MapSizes, Rules.MapSizes[0], ms_ => ms_.NameKey, "MapSize", null, ms_ => ms_.TipKey,
			200, true, true, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), true);

		// Both generation toggles start off and carry the same empty-label check as the map size.
		_generatePlanets = CreateSyncedToggleButton(Strings.KeyString("CreativeModeConfig/GeneratePlanets"), Strings.KeyString("CreativeModeConfig/GeneratePlanetsTip"),
			false, "GeneratePlanets", null, 210, true, true, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), true);

		_generateFtlGates = CreateSyncedToggleButton(Strings.KeyString("CreativeModeConfig/GenerateFtlGates"), Strings.KeyString("CreativeModeConfig/GenerateFtlGatesTip"),
			false, "GenerateFtlGates", null, 211, true, true, null, null, () => string.IsNullOrEmpty(_loadGameNameLbl.Text), true);

		// The load-a-save row is built only when the game info is not a prototype; otherwise the
		// label, clear button and RPC stay null.
		if (!gameInfo.IsPrototype)
		{
			var loadBox = new LayoutBox
			{
				Height = 50
			};
			loadBox.DockedChildren.BorderPadding = new Borders(5);
			loadBox.DockedChildren.RemainderPadding = new Borders(10, 0, 10, 0);
			AddChild(loadBox);

			// Input on the load button is enabled only for the host.
			var loadBtn = new Button
			{
				SelfInputActive = gameInfo.IsHost,
				TextProvider = Strings.KeyString("CreativeModeConfig/LoadGame"),
				DockMode = DockMode.Left
			};
			loadBtn.AutoSize.AutoWidthMode = AutoSizeMode.Wrap;
			loadBtn.AutoSize.WidthPadding = 20;
			loadBtn.Clicked += OnLoadGameClicked;
			loadBox.DockedChildren.Add(loadBtn);

			if (gameInfo.IsHost)
			{
				// The clear button exists only on the host and stays hidden until a save is
				// picked.
				_clearLoadedGameBtn = new Button
				{
					SelfActive = false,
					Text = "X",
					Width = 38,
					DockMode = DockMode.Right
				};
				_clearLoadedGameBtn.Clicked += OnClearLoadedGameClicked;
				loadBox.DockedChildren.Add(_clearLoadedGameBtn);
			}

			_loadGameNameLbl = new Label
			{
				AnchorRect = AnchorPresets.Fill
			};
			_loadGameNameLbl.TextRenderer.FontSize = 20;
			_loadGameNameLbl.TextRenderer.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
			loadBox.AddChild(_loadGameNameLbl);

			_setLoadGameNameRpc = gameInfo.RpcManager.RegisterRpc<string>(SetLoadGameName, nameof(SetLoadGameName));
		}
	}

	/// <summary>
	/// Every player goes to team 0, the only team CanSeeTeam accepts.
	/// </summary>
	public override int GetNewPlayerTeam()
	{
		return 0;
	}

	/// <summary>
	/// Creative lobbies take no ship picks: no ship slots here, no assignment and no legal ships,
	/// while funds and ship value further down are unbounded.
	/// </summary>
	public override int GetMaxShipsForPlayer(IPlayerInfo player)
	{
		return 0;
	}

	public override bool CanAssignPlayerShips(IPlayerInfo player)
	{
		return false;
	}

	public override bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer)
	{
		return false;
	}

	public override bool CanSeePlayerShips(IPlayerInfo player)
	{
		return false;
	}

	public override int GetPlayerRemainingFunds(IPlayerInfo player)
	{
		return int.MaxValue;
	}

	public override Halfling.Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex)
	{
		return new Halfling.Range<int>(0, int.MaxValue);
	}

	/// <summary>
	/// Team 0 is the sole visible team, and IsCurrentTeamValid and CanPlayerJoinTeam both defer
	/// here with the player's present team.
	/// </summary>
	public override bool CanSeeTeam(int team)
	{
		return team == 0;
	}

	public override bool IsCurrentTeamValid(IPlayerInfo player)
	{
		return CanSeeTeam(player.Team);
	}

	public override bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost)
	{
		return CanSeeTeam(player.Team);
	}

	public override ITextProvider GetTeamName(int team)
	{
		return Strings.KeyString("GameSetupScreen/Players");
	}

	public override bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship)
	{
		return false;
	}

	public override bool CanPlayerReady(IPlayerInfo player)
	{
		return true;
	}

	public override int GetNotReadyTeam(IPlayerInfo player)
	{
		return player.Team;
	}

	/// <summary>
	/// Blocks launch with a dialog when a save was picked but its file no longer exists at that
	/// path. With no save picked, launch always passes.
	/// </summary>
	public override bool ValidateGameLaunch()
	{
		if (_loadGamePath != null && !File.Exists(_loadGamePath))
		{
			OneButtonDialog.Show(Strings.GetText("GameSetupScreen/GameDoesntExist"));
			return false;
		}

		return true;
	}

	/// <summary>
	/// A picked save wins: its bytes are read whole and handed to LoadGameInit, and the synced map
	/// and generation settings, as well as randSeed, go unused.
	/// </summary>
	public override GameInit CreateMPGameInit(System.Collections.Generic.List<Game.Multiplayer.MPPlayerInit> players, ulong randSeed)
	{
		if (_loadGamePath != null)
		{
			byte[] gameData = File.ReadAllBytes(_loadGamePath);
			return new LoadGameInit(players, gameData);
		}
		else
		{
			// The toggles fold into flags, so with both on the result is Planets | FtlGates.
			SimGenerationFlags genFlags = SimGenerationFlags.None;
			if (_generatePlanets.Value)
				genFlags |= SimGenerationFlags.Planets;
			if (_generateFtlGates.Value)
				genFlags |= SimGenerationFlags.FtlGates;

			// The map size travels as its position in Rules.MapSizes; for example, the third entry
			// gives 2.
			return new CreativeInit(players, Array.IndexOf(Rules.MapSizes, _mapSize.Value), genFlags, randSeed);
		}
	}

	protected override void OnDisposing()
	{
		base.OnDisposing();

		// Releases the RPC registered in the constructor so the rpc manager does not keep it after
		// this panel is gone.
		_gameInfo.RpcManager.UnregisterRpc(_setLoadGameNameRpc);
	}

	protected override void OnSendingInitialGameState(Halfling.Network.MessengerID playerID)
	{
		base.OnSendingInitialGameState(playerID);

		// A joining player gets the current save name sent to it alone, since names sent earlier
		// went out before it connected.
		_setLoadGameNameRpc.Invoke(_loadGameNameLbl.Text, RpcReceivers.Single(playerID));
	}

	async void OnLoadGameClicked(object sender, EventArgs e)
	{
		// The save-mode tag is the TypeName from CreativeGameModeManager's SerialDerivedType
		// attribute, falling back to the class name when TypeName is null.
		string mode = typeof(CreativeGameModeManager).GetCustomAttribute<SerialDerivedTypeAttribute>(false).TypeName ?? nameof(CreativeGameModeManager);

		// The dialog filter lists only saves with that mode tag. A null path ends the handler with
		// nothing changed.
		string path = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load, false, null, m_ => m_ == mode);
		if (path != null)
		{
			// The header is read again, so a file whose stored mode differs is ignored without any
			// change.
			GameRoot.SaveHeaderInfo headerInfo = GameRoot.GetHeaderInfo(path);
			if (mode != headerInfo.Mode)
				return;

			_loadGamePath = new AbsolutePath(path);
			// Only the file name without its extension goes over the RPC; the full path stays in
			// _loadGamePath on this machine.
			_setLoadGameNameRpc.Invoke(Path.GetFileNameWithoutExtension(path));
			InvokeReadySettingChanged();
			_clearLoadedGameBtn.SelfActive = true;
		}
	}

	/// <summary>
	/// Reverses the load by clearing the path, sending an empty name so the label empties, and
	/// hiding the clear button again.
	/// </summary>
	void OnClearLoadedGameClicked(object sender, EventArgs e)
	{
		_loadGamePath = null;
		_setLoadGameNameRpc.Invoke("");
		InvokeReadySettingChanged();
		_clearLoadedGameBtn.SelfActive = false;
	}

	void SetLoadGameName(string name)
	{
		_loadGameNameLbl.Text = name;
	}
}
