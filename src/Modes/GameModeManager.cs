using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Quick;
using Halfling.Input;
using Halfling.Logging;
using Halfling.Network;
using static Halfling.App;
using Halfling.Application;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Game.SelectionStates;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Gui.Multiplayer;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Modes.Pvp;
using Garvetix.Resources;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;

namespace Garvetix.Modes
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, TypeFieldName = "Class", ValueFieldName = "")]
	[SerialDerivedType(TypeName = "None")]	// Backwards-compatibility
	internal class GameModeManager : IDisposable, IGenericSerializable
	{
		#region Constructors and destructor

		/// <summary>
		/// Constructs a GameMode with the given setup information.
		/// </summary>
		/// <param name="game">The game to use the game mode in.</param>
		/// <param name="init">Initialization information. The new GameMode object will keep a copy of this object.</param>
		/// <exception cref="ArgumentNullException"><paramref name="game"/></exception>
		/// <exception cref="ArgumentNullException"><paramref name="init"/></exception>
		public GameModeManager(GameRoot game, GameInit init)
		{
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			if (init == null)
				throw new ArgumentNullException(nameof(init));

			Game = game;
			Init = init;

			InitHumanPlayerIndexes();
			
			// Colour order is a seeded shuffle of all palette indexes, so every peer with the same
			// RandSeed assigns the same colour to each player index.
			_colorSchemeIndexes = new List<int>(Enumerable.Range(0, GameApp.Rules.Game.GameGui.MPPlayerColors.Length));
			new FastRand(Init.RandSeed).RandomizeOrder(_colorSchemeIndexes);
		}

		/// <summary>
		/// Used for deserialization and deep-copying.
		/// </summary>
		[GenericConstructor]
		protected GameModeManager(GenericSerialReader reader)
		{
			Game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();
			
			// This object is registered as the custom object for the nested read, so members
			// deserialized beneath it can reach the mode manager. Game must already be taken from
			// the outer operation before this scope opens.
			using (SerialState operation = SerialState.BeginOperation())
			{
				operation.SetCustomObject(this);
				reader.ReflectiveRead(this);
			}

			// A GameInit on the data stack (for example from a new multiplayer session loading
			// this save) replaces the saved player list, while the rest of the saved Init such as
			// RandSeed is kept. The list is cleared and refilled in place rather than reassigned.
			if (DataStack.TryGetValue<GameInit>(out GameInit newInit))
			{
				if (newInit.MPPlayers != null)
				{
					if (Init.MPPlayers == null)
						Init.MPPlayers = new List<MPPlayerInit>();
					Init.MPPlayers.Clear();
					Init.MPPlayers.AddRange(newInit.MPPlayers);
				}
			}

			// Runs after the read and the player-list merge, so human and observer indexes reflect
			// the final player list.
			InitHumanPlayerIndexes();
			
			// _colorSchemeIndexes is optional in saves; when absent it is rebuilt from the same
			// seed, giving the same order the constructor would have produced.
			if (_colorSchemeIndexes == null)
			{
				_colorSchemeIndexes = new List<int>(Enumerable.Range(0, GameApp.Rules.Game.GameGui.MPPlayerColors.Length));
				new FastRand(Init.RandSeed).RandomizeOrder(_colorSchemeIndexes);
			}
		}

		/// <inheritdoc />
		public virtual void Dispose() { }

		#endregion

		#region Events

		/// <summary>
		/// This event is raised when the locked parts definitions of the game changes.
		/// </summary>
		public event EventHandler<EventArgs> LockedPartsChanged
		{
			add => e_unlockedPartsChanged += value;
			remove => e_unlockedPartsChanged -= value;
		}
		protected EventHandler<EventArgs> e_unlockedPartsChanged;

		#endregion

		#region Fields

		protected Scoreboard _playerBoard;
		[Serialize(Optional = true)]
		protected List<int> _colorSchemeIndexes;

		#endregion

		#region Initialization members

		/// <summary>
		/// Gets the info that was passed in to the constructor.
		/// </summary>
		[Serialize(Optional = true, OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
		public GameInit Init { get; private set; }

		#endregion

		/// <summary>
		/// Gets the game that the game mode is associated to.
		/// </summary>
		public GameRoot Game { get; }

		/// <summary>
		/// Gets the simulation for the current game.
		/// </summary>
		public SimRoot Sim => Game.Sim;

		/// <summary>
		/// Returns true if this game mode allows the player to save the game.
		/// </summary>
		public virtual bool AllowSaveGame => true;

		/// <summary>
		/// Returns true if this game mode allows the player to start a new single-player game.
		/// </summary>
		public virtual bool AllowNewGame => true;

		/// <summary>
		/// Returns true if this game mode allows the player to load a saved single-player game.
		/// </summary>
		public virtual bool AllowLoadGame => true;

		/// <summary>
		/// Returns the galaxy map.
		/// </summary>
		public MapRoot Map => Game.Map;

		/// <summary>
		/// Gets the ship that the local player last locked culling to. 
		/// </summary>
		public Ship LocalCullLock { get; set; }

		/// <summary>
		/// Gets the player key of the current player.
		/// </summary>
		public MetadataPlayerKey LocalMetadataPlayerKey => GetMetadataPlayerKey(Game.NetManager.LocalPlayerID);

		#region Update methods

		/// <summary>
		/// Initializes game-mode-specific parts of the GUI, where the dependencies on the simulation are safe.
		/// </summary>
		protected virtual void CreateModeSpecificGui()
		{
			Game.Gui.AfterFrameInput += OnHandlingHotkeys;
			
			if (Game.NetManager.ShowPlayerBoard)
			{
				_playerBoard = new Scoreboard(GetPlayerBoardDataProvider(), GetPlayerBoardConfig("NONE"));
				_playerBoard.NineSlice.Flags = NineSliceFlags.None;
				_playerBoard.Location = new Vector2(10, 50);
				// Inserted below the floating windows, so those windows draw above the scoreboard.
				Game.Gui.RootWidget.Children.InsertBelow(Game.Gui.FloatingWindows, _playerBoard);

				Game.Gui.IndicatorBlockers.Add(_playerBoard);

				// Moves the chat box below the scoreboard whenever the scoreboard's size or
				// position changes.
				_playerBoard.LocalRectChanged += (a, b) =>
				{
					if (Game.NetManager is BaseMPManager baseMPManager)
						OnPositionChatBox(baseMPManager.ChatBox);
				};
			}

			AddShipMenuItems(Game.Gui.ShipGui.ShipsCard.Menu);
		}

		private void AddShipMenuItems(MenuCategory shipMenu)
		{
			var restockBtn = shipMenu.AddItem(Strings.KeyString("ResourcesBox/RestockResources"));
			// Places the restock button directly after the transfer crew or resources button in
			// the menu.
			shipMenu.MenuBox.Children.MoveChild(restockBtn, shipMenu.MenuBox.Children.IndexOf(Game.Gui.ShipGui.ShipsCard.TransferCrewOrResourcesButton) + 1);
			restockBtn.ToolTips.TextProvider = Strings.KeyString("ResourcesBox/RestockResourcesTip");

			restockBtn.Clicked += (a, b) => {
				// The click handler checks the selection again because it can change after the
				// menu was shown.
				if (Sim.PlayerInput.SelectedShips.Count > 0)
					RestockShip();
			};

			shipMenu.MenuBox.Activated += (a, b) => {
				// Visibility is recomputed each time the menu opens, so it follows the current
				// free-build rule and selection without extra event wiring.
				restockBtn.SelfActive = Sim.Mode.AllowFreeBuild && Sim.PlayerInput.SelectedCommandableShips.Count() > 0;
			};
		}

		private void RestockShip()
		{
			Game.NetManager.EnqueueInput(new MPRestockResourcesInput(Sim.PlayerInput.SelectedShips));
		}

		private void OnHandlingHotkeys(object sender, EventArgs e)
		{
			if (Inputs.Resources.RestockResources.WasPressed && Sim.Mode.AllowFreeBuild && Sim.PlayerInput.SelectedShips.Count > 0)
			{
				Audio.Play(GameApp.Rules.Game.GameGui.Resources.SetResourceTypeSound, AudioGroups.Interface, false);    // Play fx audio for clicking buttons
				RestockShip();
			}
		}

		protected void CreateNewShipButton(IEnumerable<ShipRules> allowedClasses)
		{
			List<ShipRules> classes = new List<ShipRules>(allowedClasses);
			// Throws if allowedClasses is empty; the first class is the default choice.
			var newShipClass = classes[0];
			var newShipBtn = new ImageListItem(Game.Gui.Rules.NewShipIcon, WidgetRules.Instance.ToolButton);
			newShipBtn.CopySettingsFrom(WidgetRules.Instance.FlatButton);
			newShipBtn.Size = new Vector2(40, 40);
			newShipBtn.ToolTips.TextProvider = Strings.KeyString((classes.Count > 1) ? "Hud/NewShipMultipleClassesTip" : "Hud/NewShipTip");
			newShipBtn.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
			newShipBtn.SelectionController.DeselectWhenDeactivated = true;
			newShipBtn.SelectionController.EnableDeselect = true;
			newShipBtn.Components.Add(WidgetFader.ShowWhenMapHidden(Game, true, true, new Vector2(0, -50)));
			Game.Gui.MenuBar.AddChild(newShipBtn);

			// The state reads newShipClass through a closure, so a choice made later from the
			// context menu applies to ships placed afterwards.
			Game.Gui.SelectionStates.Add(newShipBtn, new NewShipState(Game, () => newShipClass));
			Game.Gui.ShipGui.ToolboxOpened += (a, b) => {
				newShipBtn.SelfInputActive = false;
				newShipBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
			};
			Game.Gui.ShipGui.ToolboxClosed += (a, b) => {
				newShipBtn.SelfInputActive = true;
				newShipBtn.ImageSprite.Shader = Game.Gui.Rules.NewShipIcon.Shader;
			};

			if (classes.Count > 1)
			{
				newShipBtn.ConfigureAltClick(Inputs.General.UIAltClick, (a, b) => {
					ContextMenu contextMenu = new ContextMenu();
					
					// Enumerates allowedClasses again rather than the copied list, so the argument
					// must be enumerable more than once with the same result.
					foreach (ShipRules rules in allowedClasses)
					{
						var item = contextMenu.AddToggleItem(ToggleButton.Style.CheckBox, rules.NameKey, rules == newShipClass);
						item.Clicked += (e, g) => {
							newShipClass = rules;
							// Picking a class also selects the button, entering ship-placement
							// mode at once.
							newShipBtn.IsSelected = true;
						};
					}

					contextMenu.ShowNear(Game.Gui, newShipBtn.ScreenRect, Corner.TopLeft, Corner.BottomLeft);
				}, WidgetRules.Instance.RightClickCursor);
			}
		}

		protected virtual void OnPositionChatBox(GameChatBox chatBox)
		{
			// Needs _playerBoard to exist; it is only called from the scoreboard's resize handler.
			chatBox.Location = new Vector2(10, _playerBoard.Bottom + 10);
		}

		protected virtual Scoreboard.IScoreboardDataProvider GetPlayerBoardDataProvider()
		{
			return new SimplePlayerBoardDataProvider(Game);
		}

		protected virtual Scoreboard.ScoreboardConfig GetPlayerBoardConfig(string keyStringGroup)
		{
			Scoreboard.ScoreboardConfig scoreboardConfig = new Scoreboard.ScoreboardConfig(keyStringGroup)
			{
				ShowColumnHeaders = false,
				ShowLatency = true,
				Font = WidgetRules.Instance.ShadowFont,
				HeaderFontSize = 14,
				TeamFontSize = 14,
				PlayerFontSize = 14,
				HeaderHeight = 20,
				TeamHeight = 20,
				PlayerHeight = 20,
				NameWidth = 175,
				ValueWidth = 75,
				ValueAlignment = Halfling.Graphics.Text.HAlignment.Left,
				Interactive = true,
				LocalPlayerIsHost = Game.NetManager.IsHost
			};

			// Init.MPPlayers must not be null here; this is only reached when the net manager
			// shows the player board.
			for (int i = 0; i < Init.MPPlayers.Count; i++)
			{
				MPPlayerInit playerInit = Init.MPPlayers[i];

				var playerInfo = new Scoreboard.PlayerInfo(GetPlayerName(i) ?? Strings.GetText("Misc/Unknown"))
				{
					PlayerID = playerInit.PlayerID,
					UniquePlayerKey = playerInit.UniquePlayerKey,
					Color = GetPlayerScoreboardColor(playerInit.PlayerID),
					Team = playerInit.Team,
					IsLocalPlayer = playerInit.PlayerID == Game.NetManager.LocalPlayerID,
					IsHost = playerInit.IsHost,
					IsHuman = playerInit.IsHuman,
					IsAIPlayer = playerInit.IsAIPlayer,
					IsObserver = playerInit.Team == -5
				};
				scoreboardConfig.Players.Add(playerInfo);
			}

			return scoreboardConfig;
		}

		#endregion

		#region Backgrounds

		protected virtual BackgroundKey GetNewSimBackgroundKey(MapNode mapNode, Rand rand)
		{
			ID<BackgroundStyleRules> styleID = rand.SelectElement(GameApp.Rules.Game.Backgrounds.DefaultInGameStyles).ID;
			return new BackgroundKey(styleID, rand.UInt64());
		}

		#endregion

		#region Game mode functions

		/// <summary>
		/// Sets up the galaxy map and returns the <see cref="MapRoot"/>.
		/// </summary>
		public virtual MapRoot InitGalaxyMap(out MapNode initNode)
		{
			var seedNumber = Init.RandSeed;
			if (GameApp.IsDeveloperMode)
				Logger.Log($"Galaxy seed: {seedNumber}");
			FastRand galaxyRand = new FastRand(seedNumber);

			MapRoot mapRoot = new MapRoot(Game, null);

			// The base mode has one node at the origin, seeded from the galaxy random, so the same
			// RandSeed gives the same node seed.
			mapRoot.Nodes.AddNode(new MapNode(Game, Vector2.Zero, null, galaxyRand.UInt64()));

			initNode = mapRoot.Nodes.GetNodeClosestTo(Vector2.Zero);

			return mapRoot;
		}

		/// <summary>
		/// Creates a simulation root for the given map node.
		/// </summary>
		public virtual SimRoot CreateSimRootForNode(MapNode mapNode)
		{
			if (mapNode == null)
				throw new ArgumentNullException(nameof(mapNode));

			// Background choice comes from the node's sim seed, so a node always gets the same
			// background.
			FastRand rand = new FastRand(mapNode.SimSeed);
			return new SimRoot(Game, mapNode, GetNewSimBackgroundKey(mapNode, rand), sim => CreateSimMode(sim, mapNode), mapNode.SimSeed);
		}

		/// <summary>
		/// Creates a simulation mode that will manage the given simulation.  This method should only be
		/// called by the game mode and the <see cref="Garvetix.Simulation.SimRoot"/> class.
		/// </summary>
		public virtual SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));
			return new SimModeManager(sim);
		}

		/// <summary>
		/// Called by <see cref="GameRoot"/> to let us do pre-sim GUI initialization.
		/// </summary>
		public virtual void FinishInitNewGame()
		{
		}

		/// <summary>
		/// Called by <see cref="GameRoot.StartGame"/> when the game is starting.
		/// </summary>
		/// <param name="loaded">True if the game was just loaded rather than being a new game.</param>
		public virtual void OnGameStarting(bool loaded)
		{
			CreateModeSpecificGui();
		}

		/// <summary>
		/// Called when <see cref="GameRoot"/> is switching to a new simulation.
		/// </summary>
		public virtual void OnSwitchingSimulation()
		{
		}

		/// <summary>
		/// Called when <see cref="GameRoot"/> has just switched to a new simulation.
		/// </summary>
		public virtual void OnSwitchedSimulation()
		{
		}

		/// <summary>
		/// Handles input.
		/// </summary>
		public virtual void Input()
		{
			// Culling is locked to a ship only while a toolbox is open on a single selected ship;
			// otherwise the lock is cleared with null.
			Ship shipToLockCullTo = Game.Gui.ShipGui.HasOpenToolbox ? Sim.PlayerInput.GetSingleSelectedShip(true) : null;
			// The input is sent only when the lock changes, so it is not enqueued every frame.
			if (LocalCullLock != shipToLockCullTo)
			{
				LocalCullLock = shipToLockCullTo;
				Game.NetManager.EnqueueInput(new MPSetCullLockInput(shipToLockCullTo));
			}
		}

		/// <summary>
		/// Handles input within the map screen.
		/// </summary>
		public virtual void InputMap() { }

		/// <summary>
		/// Does input.
		/// </summary>
		/// <param name="dt">The amount of elapsed time; will always be a constant.</param>
		public virtual void OnInputTick(Time dt)
		{
		}

		/// <summary>
		/// Gets a value used for checking whether two different systems are doing the same thing,
		/// or for anticheat.
		/// </summary>
		/// <param name="iHash">An object that input can be appended to.</param>
		public virtual void GetIntegrityHash(IntegrityHash iHash)
		{
		}

		/// <summary>
		/// Updates the state of the game mode.
		/// </summary>
		public virtual void Update()
		{
			_playerBoard?.Update();
		}

		/// <summary>
		/// Perform draw operations for this mode.
		/// </summary>
		public virtual void Draw()
		{
		}

		/// <summary>
		/// Perform draw operations for the galaxy map.
		/// </summary>
		public virtual void DrawMap()
		{
		}

		/// <summary>
		/// Draws special things for node hover.
		/// </summary>
		public virtual void DrawMapNodeExtras(MapNode node, float scale, Direction rot)
		{
		}

		/// <summary>
		/// Gets the text to show when the mouse is hovering over the given map node.  Since this
		/// method is also usually used to get descriptions for nodes that are neighboring the cursor,
		/// all parameters are optional.
		/// </summary>
		public virtual void GetMapNodeText(MapNode node, StringBuilder sb)
		{
			// Add node name
			sb.AppendLine(StringTools.EscapeForXml(node.Name));

			// Controlling faction icon and name
			if (node.ControllingFaction is ID<FactionRules> factionID)
			{
				var faction = GameApp.Rules.GetFactionRules(factionID);
				string icon = faction.TextIconXml;
				sb.Append($"{icon}" + $"<s16><gray>{faction.NameKey}</gray></s16>");
			}
		}

		/// <summary>
		/// Gets the tool-tip text to show when the mouse is hovering over the given map node.
		/// </summary>
		public virtual string GetMapNodeToolTip(MapNode node)
		{
			return null;
		}

		/// <summary>
		/// Returns true if the given node should have a 'fog of war' effect over it due to it being
		/// unvisited and out of visual range.
		/// </summary>
		/// <param name="node">The node to check.</param>
		public virtual bool ShowNodeUnvisited(MapNode node)
		{
			return false;
		}

		/// <summary>
		/// Returns true if the given node should allow the given player to jump to it.
		/// </summary>
		public virtual bool CanJumpBetween(MapNode fromNode, MapNode toNode)
		{
			return true;
		}

		/// <summary>
		/// Returns the amount of money the given player can spend.
		/// </summary>
		public virtual int GetSpendableMoney(int playerIndex)
		{
			// Use our own player state for money
			PlayerState playerState = Game.GetPlayerState(playerIndex, false);
			// Throws if no player state exists for the index, since the state is dereferenced
			// directly.
			return playerState.Money;
		}

		/// <summary>
		/// Returns true if the given ResourceRules is locked, i.e., the player cannot use that resource for construction/repair.
		/// </summary>
		public virtual bool IsResourceLocked(ResourceRules resourceRules, int? playerIndex = null)
		{
			return false;
		}

		/// <summary>
		/// Returns true if the given part is locked, i.e., the player cannot build it.
		/// </summary>
		/// <param name="part">The part to check.</param>
		/// <param name="hasExisting">True if the asking UI knows that the player has at least one of the block.</param>
		/// <param name="isRepair">True if the asking UI needs this part as a repair source.</param>
		/// <param name="tooltip">If not null, points to a tooltip to show for the locked widget.</param>
		/// <param name="playerIndex">The player intending to build the part.</param>
		public virtual bool IsPartLocked(PartRules part, bool hasExisting, bool isRepair, out ITextProvider tooltip, int? playerIndex = null)
		{
			tooltip = null;
			return false;
		}

		/// <summary>
		/// Returns true if the given door is locked.
		/// </summary>
		/// <param name="door">The door to check.</param>
		/// <param name="hasExisting">True if the asking UI knows that the player has at least one of the block.</param>
		/// <param name="isRepair">True if the asking UI needs this door as a repair source.</param>
		/// <param name="tooltip">If not null, points to a tooltip to show for the locked widget.</param>
		public virtual bool IsDoorLocked(DoorRules door, bool hasExisting, bool isRepair, out ITextProvider tooltip)
		{
			tooltip = null;
			return false;
		}

		/// <summary>
		/// Returns true if the given toggle GUI choice of the part is locked.
		/// </summary>
		public virtual bool IsToggleChoiceLocked(PartRules part, ID<PartToggleGuiRules> toggleID, int choice, Ship ship)
		{
			return false;
		}

		/// <summary>
		/// Returns the preferred toggle choice if it is unlocked, otherwise the first unlocked choice.
		/// </summary>
		public int GetValidToggleChoice(PartRules part, ID<PartToggleGuiRules> toggleID, int preferredChoice, Ship ship)
		{
			// Falls back to the first unlocked choice in declared order; if every choice is
			// locked, the first choice is returned anyway, so the result is never an invalid mode
			// number.
			if (!IsToggleChoiceLocked(part, toggleID, preferredChoice, ship))
				return preferredChoice;

			// Throws if toggleID is not in ToggleGuisByID; an empty Choices array would fail at
			// the final fallback.
			PartToggleGuiRules toggle = GameApp.Rules.Game.GameGui.ToggleGuisByID[toggleID];
			for (int i = 0; i < toggle.Choices.Length; i++)
			{
				var choice = toggle.Choices[i].ModeNum;
				if (!IsToggleChoiceLocked(part, toggleID, choice, ship))
					return choice;
			}

			return toggle.Choices[0].ModeNum;
		}

		/// <summary>
		/// Gets the indicator color to use for enemy health bars and some other things.
		/// </summary>
		public virtual Color GetShipIndicatorColor(Ship ship, bool brightenNeutral = false)
		{
			return ship.GetAllegianceColor(brightenNeutral);
		}

		/// <summary>
		/// Gets the color for the player with the given index (0 based).
		/// </summary>
		public Color GetPlayerColor(int playerIndex)
		{
			// Mathx.Wrap folds indexes past the palette size back into range, so with 8 colours
			// player index 9 uses the colour at position 1.
			int colorSchemeIndex = _colorSchemeIndexes[Mathx.Wrap(playerIndex, _colorSchemeIndexes.Count)];
			return Game.Gui.Rules.MPPlayerColors[colorSchemeIndex];
		}

		/// <summary>
		/// Gets the color for the player with the given ID.
		/// </summary>
		public Color GetPlayerColor(MessengerID playerID)
		{
			// A player ID that is not found yields -1 from FindIndex, which Wrap maps to the last
			// palette entry; a null player list falls back to index 0.
			int playerIndex = Init.MPPlayers?.FindIndex(p => p.PlayerID == playerID) ?? 0;
			int colorSchemeIndex = _colorSchemeIndexes[Mathx.Wrap(playerIndex, _colorSchemeIndexes.Count)];
			return Game.Gui.Rules.MPPlayerColors[colorSchemeIndex];
		}

		/// <summary>
		/// Gets the scoreboard color for the player with the given ID.
		/// Scoreboard colors are brighter, so they're visible to players.
		/// </summary>
		public Color GetPlayerScoreboardColor(MessengerID playerID)
		{
			Color color = GetPlayerColor(playerID);
			color.ToHSV(out float h, out float s, out float v);
			// Keeps hue and saturation but forces brightness to full, so dark player colours stay
			// readable on the scoreboard.
			return Color.FromHSV(h, s, 1.0f);
		}

		/// <summary>
		/// Gets the name of the player at the given index; AI players get a numbered name.
		/// </summary>
		public string GetPlayerName(int playerIndex)
		{
			// AI names are numbered by how many AI players come earlier in the list, so the first
			// AI gets 1 no matter how many humans precede it. Only called after the bounds check
			// below.
			int _CountPreviousAiPlayers()
			{
				int playerName = 0;
				for (int i = 0; i < playerIndex; i++)
					if (Init.MPPlayers[i].IsAIPlayer)
						playerName++;
				return playerName;
			}

			// Out-of-range indexes or a missing player list return null; the scoreboard
			// substitutes an "unknown" label in that case.
			if (playerIndex >= 0 && Init.MPPlayers != null && playerIndex < Init.MPPlayers.Count)
			{
				MPPlayerInit playerInit = Init.MPPlayers[playerIndex];

				// Generate a number for AI player names
				if (playerInit.IsAIPlayer)
					return Strings.FormatText("Multiplayer/AINameFmt", _CountPreviousAiPlayers() + 1);

				return playerInit.Name;
			}

			return null;
		}

		/// <summary>
		/// Fills in the given information that will be shown in the save game UI.
		/// </summary>
		public virtual void FillSaveHeaderInfo(GameRoot.SaveHeaderInfo saveHeaderInfo)
		{
		}

		/// <summary>
		/// Returns true if the given player index refers to the local user or a human user.
		/// </summary>
		public virtual bool IsHumanPlayerIndex(int playerIndex)
		{
			return Game.HumanPlayersIndexes.Contains(playerIndex);
		}

		/// <summary>
		/// Decides whether the host can execute MP commands given by the given player.  This function will never be called
		/// if <paramref name="sourcePlayerID"/> is equal to <see cref="NetManager.LocalPlayerID"/>, because then we must
		/// always allow execution of our own commands.  In addition, for the host's pending commands, <paramref name="sourcePlayerID"/>
		/// will be zero and <paramref name="sourcePlayerIndex"/> will be <see cref="NetManager.MetaPlayerIndex"/>.
		/// </summary>
		public virtual bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
		{
			if (mpInput is null)
				throw new ArgumentNullException(nameof(mpInput));

			// Whitelist of remote commands the host accepts from other players; any input type not
			// listed is rejected. Construction and ship-creation inputs are absent here, so
			// derived modes must override this to allow them.
			if (mpInput is BaseMPManager.MPSignalInput ||
				mpInput is MPClearTargetsInput ||
				mpInput is MPEnqueueCommandsInput ||
				mpInput is MPEnqueueTargetsInput ||
				mpInput is MPMakeLeadShipInput ||
				mpInput is MPMultiInput ||
				mpInput is MPRemoveCommandInput ||
				mpInput is MPRemoveTargetsInput ||
				mpInput is MPReplaceCommandInput ||
				mpInput is MPAbandonShipsInput ||
				mpInput is MPSelfDestructShipsInput ||
				mpInput is MPSetAttackDefaultsInput ||
				mpInput is MPSetFlightDirectionInput ||
				mpInput is MPSetUITogglesInput ||
				mpInput is MPSetUIToggleMetadataInput ||
				mpInput is MPSetUIColorsInput ||
				mpInput is MPSetUIColorMetadataInput ||
				mpInput is MPSetWeaponBindingsInput ||
				mpInput is MPUITriggersInput ||
				mpInput is MPSetClockScaleInput ||
				mpInput is MPSetPausedInput ||
				mpInput is MPPlayerLeftInput ||
				mpInput is MPSetShipInfoInput ||
				mpInput is MPSetCrewSourceInput ||
				mpInput is MPSetCrewHomeShipInput ||
				mpInput is MPUpdateRoleInput ||
				mpInput is MPUpdateResourcesInput ||
				mpInput is MPMoveResourcesInput ||
				mpInput is MPCancelMoveResourcesInput ||
				mpInput is MPSalvagePartInput ||
				mpInput is MPCancelSalvagePartInput ||
				mpInput is MPClearDestroyedInput ||
				mpInput is VoteWindow.MPPlayerVoteInput ||
				mpInput is MPSetResourceBannedInput ||
				mpInput is MPSetPartGroupInput ||
				mpInput is MPAddShipGroupInput ||
				mpInput is MPRemoveShipGroupInput ||
				mpInput is MPSetCrewNameInput ||
				mpInput is MPSetCrewBodyTypeInput ||
				mpInput is MPSetCrewHairColorInput ||
				mpInput is MPSetCrewSkinColorInput ||
				mpInput is MPSetCrewFavoriteInput ||
				mpInput is MPSetCrewAppearanceSeedInput ||
				mpInput is MPCancelRepairInput ||
				mpInput is MPClearConstructionsInput ||
				mpInput is MPSetCullLockInput ||
				mpInput is MPRestockResourcesInput ||
				mpInput is MPSetHelpsWithConstructionInput ||
				mpInput is Garvetix.Game.Gui.Resources.ResourceLimitsWindow.MPSetResourceLimitInput
				)
				return true;

			return false;
		}

		/// <summary>
		/// Returns true if actions that the player normally has to command manually are instead done by an AI helper.
		/// </summary>
		public virtual bool AllowAutoSlow()
		{
			return false;
		}

		/// <summary>
		/// Gets a screen that will show match results after the game has ended.  A delegate can be passed through the out parameter, which will
		/// be called when the game is finished showing the match results.  If the method returns null, that means the game mode does not support match
		/// results.
		/// </summary>
		public virtual IAppState GetMatchResultsScreen(out Action disposeMatchResults)
		{
			disposeMatchResults = null;
			return null;
		}

		/// <summary>
		/// Returns the settings tab to show in the settings menu while in a game.
		/// </summary>
		public virtual SettingsTab GetCurrentGameSettingsTab()
		{
			return null;
		}

		/// <summary>
		/// Gets the player key for the player with the given messenger ID.
		/// </summary>
		public virtual MetadataPlayerKey GetMetadataPlayerKey(MessengerID player)
		{
			// Players with no player state get team -5, the same value the scoreboard uses to mark
			// observers.
			int team;
			if (Game.TryGetPlayerState(player, out PlayerState playerState))
				team = playerState.Index;
			else
				team = -5;

			// numInTeam counts earlier players in the list that share this player's state index,
			// giving a stable position within the team. A player not in the list gets position 0.
			int numInTeam = 0;
			if (Init.MPPlayers != null)
			{
				for (int i = 0; i < Init.MPPlayers.Count; i++)
				{
					MPPlayerInit pInit = Init.MPPlayers[i];
					if (pInit.PlayerID == player)
						return new MetadataPlayerKey(team, numInTeam);
					else if (Game.TryGetPlayerState(pInit.PlayerID, out PlayerState otherPlayerState) &&
						otherPlayerState.Index == team)
						numInTeam++;
				}
			}

			return new MetadataPlayerKey(team, 0);
		}

		#endregion

		#region Serialization

		public virtual void OnDebugMenus(QuickGui gui)
		{
		}

		/// <summary>
		/// Called when a player has left the game.
		/// </summary>
		public virtual void OnPlayerLeft(int playerIndex, MessengerID playerID)
		{
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			WriteTo(writer);
		}

		/// <summary>
		/// Saves the state of the game mode to the given writer.
		/// </summary>
		protected virtual void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			if (Game.NetManager.IsViewingReplay && Init.MPPlayers != null)
			{
				// In replay viewing, observers are stripped and recorded humans are saved as
				// humans, so the written player list can be loaded without observers. The live
				// list is swapped out only for the duration of the reflective write and restored
				// afterwards; an exception from ReflectiveWrite would leave the filtered list in
				// place.
				var oldPlayers = Init.MPPlayers;
				var newPlayers = Init.MPPlayers = new List<MPPlayerInit>();
				foreach (var player in oldPlayers)
				{
					// Don't include observers; the game might get loaded without observers and then it would crash.
					if (!player.IsObserver)
					{
						// A copy is built instead of editing the player in place, so the original
						// list restored afterwards keeps its observer and recorded-human flags.
						var newPlayer = new MPPlayerInit(player.PlayerID, player.UniquePlayerKey, player.Name, player.Team,
							player.IsHuman || player.IsRecordedHuman, player.IsHost, player.IsAIPlayer, player.AIType);
						newPlayer.Ships.AddRange(player.Ships);
						newPlayers.Add(newPlayer);
					}
				}

				// Serializes through reflection, so it picks up the temporary Init.MPPlayers list
				// assigned above rather than the original one.
				writer.ReflectiveWrite(this);

				Init.MPPlayers = oldPlayers;
			}
			else
				writer.ReflectiveWrite(this);
		}

		/// <summary>
		/// Initializes the lookups that give human and observer player indexes for players IDs based on the init.
		/// </summary>
		protected virtual void InitHumanPlayerIndexes()
		{
			// Single-player or init without a player list maps only the local player, to index 0.
			if (Init != null && Init.MPPlayers != null && Game.NetManager.IsMultiplayer)
			{
				for (int i = 0; i < Init.MPPlayers.Count; i++)
				{
					MPPlayerInit playerInit = Init.MPPlayers[i];

					// Observers are checked first, so an observer who is also flagged human gets
					// only an observer index.
					if (playerInit.IsObserver)
						Game.SetObserverPlayerIndex(playerInit.PlayerID, GetInitObserverPlayerIndex(playerInit, i));
					else if (playerInit.IsHuman || playerInit.IsRecordedHuman)
						Game.SetHumanPlayerIndex(playerInit.PlayerID, GetInitHumanPlayerIndex(playerInit, i));
				}
			}
			else
			{
				Game.SetHumanPlayerIndex(Game.NetManager.LocalPlayerID, GetInitHumanPlayerIndex(null, 0));
			}
		}

		/// <summary>
		/// Returns the index into <see cref="Garvetix.Game.GameRoot.HumanPlayersIndexes"/> and similar structures that the given player has,
		/// according to the network init.
		/// </summary>
		protected virtual int GetInitHumanPlayerIndex(MPPlayerInit playerInit, int rawIndex)
		{
			return rawIndex;
		}

		/// <summary>
		/// Returns the observer index that the given player has, according to the network init.
		/// </summary>
		protected virtual int GetInitObserverPlayerIndex(MPPlayerInit playerInit, int rawIndex)
		{
			return rawIndex;
		}

		#endregion

		#region Scoreboard player data provider

		private class SimplePlayerBoardDataProvider : Scoreboard.IScoreboardDataProvider
		{
			public NetManager NetManager => _game.NetManager;
			private readonly GameRoot _game;

			public SimplePlayerBoardDataProvider(GameRoot game)
			{
				if (game is null)
					throw new ArgumentNullException(nameof(game));
				_game = game;
			}

			public bool IsPlayerDefeated(MessengerID playerID)
			{
				// If the player ID is not in HumanPlayersByID, that means the player has left or has been eliminated
				return !_game.HumanPlayersByID.ContainsKey(playerID);
			}

			public bool IsTeamDefeated(int team)
			{
				throw new NotSupportedException();
			}
		}

		#endregion
	}
}
