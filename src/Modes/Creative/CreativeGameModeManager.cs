/*
 * Drives the creative game mode on top of GameModeManager: it generates the galaxy map from a
 * seeded random source, creates player states, and resets every player's money to the starting
 * amount on each input tick. It also decides which networked inputs are accepted. Its GUI setup
 * adds toolboxes, tool buttons backed by selection states, ship and part menu entries, and a main
 * menu whose checkboxes are re-synced each frame from the serialized settings. User actions are
 * not applied here; they become MPInput objects queued on Game.NetManager and are later filtered
 * by AllowMPInput. Other players' cursor positions arrive through an unreliable RPC sent every
 * input tick and are kept per sender until that player leaves.
 */
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.Gui;
using static Garvetix.Modes.Creative.Gui.PlanetDoodadConfigWindow;
using static Garvetix.Modes.Creative.Gui.PlayAsMenu;
using static Garvetix.Modes.Creative.Gui.POIDoodadConfigWindow;
using static Garvetix.Modes.Creative.Gui.SetBackgroundMenu;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Modes.Creative.SelectionStates;
using static Garvetix.Modes.Creative.SelectionStates.EditConnectionsState;
using static Garvetix.Modes.Creative.SelectionStates.EditNodesState;
using static Garvetix.Modes.Creative.SelectionStates.PlaceCrewDoodadState;
using static Garvetix.Modes.Creative.SelectionStates.PlacePlanetDoodadState;
using static Garvetix.Modes.Creative.SelectionStates.PlaceResourceDoodadState;
using static Garvetix.Modes.Creative.SelectionStates.PlaceShipState;
using Garvetix.Modes.Creative.SelectionStates.SelectObjects;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using static Garvetix.Simulation.Doodads.PlacePOIDoodadState;
using static Garvetix.Simulation.Doodads.PlaceRingedPOIDoodadState;
using Halfling;
using static Halfling.App;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Halfling.Logging;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Modes.Creative
{
    [SerialDerivedType(TypeName = "CreativeMode")]
    internal class CreativeGameModeManager : GameModeManager
    {
        /// <summary>
        /// Hidden list item that is never added to a visible parent here; it exists only as the key
        /// for the PlaceShipState registered in CreateModeSpecificGui, so OnDragEnter can activate
        /// ship placement by selecting it.
        /// </summary>
        Halfling.Gui.ListItem _loadStateItem;
        /// <summary>
        /// Disposed and cleared in Dispose after the base class has been disposed.
        /// </summary>
        readonly List<IDisposable> _toDispose = new List<IDisposable>();

        /// <summary>
        /// Bound to SetMouseLocRpc through the attribute; OnInputTick calls it with ?. so nothing
        /// is sent while it is unassigned.
        /// </summary>
        [RpcInvoker(nameof(SetMouseLocRpc))]
        RpcActionInvoker<Vector2, bool> _setMouseLocRpc;

        /// <summary>
        /// Last reported cursor of another player. Current and Target both start at the first
        /// reported position. Later RPCs change only Target and IsMap, and nothing in this class
        /// moves Current afterwards.
        /// </summary>
        public class CursorLoc
        {
            public Vector2 Current;
            public Vector2 Target;
            /// <summary>
            /// True when the sender was viewing the galaxy map, so the position is in map space
            /// rather than simulation space.
            /// </summary>
            public bool IsMap;

            public CursorLoc(Vector2 loc, bool isMap)
            {
                Current = loc;
                Target = loc;
                IsMap = isMap;
            }
        }

        public CreativeModeRules Rules => GameApp.Rules.CreativeMode;
        /// <summary>
        /// Hard cast; it holds because CreateSimMode is the factory for this manager's simulations
        /// and returns a CreativeSimModeManager.
        /// </summary>
        public CreativeSimModeManager SimMode => (CreativeSimModeManager)Sim.Mode;

        [Serialize(Optional = true)]
        public bool FogOfWar { get; set; } = false;

        [Serialize(Optional = true)]
        public bool FriendlyFire { get; set; } = false;

        [Serialize(Optional = true)]
        public ConstructionMode ConstructionMode { get; set; } = ConstructionMode.InstantCredits;

        [Serialize(Optional = true)]
        public bool DestructionDropsResources { get; set; } = false;

        /// <summary>
        /// Set from CreativeInit in the main constructor; on load it comes from the save only if
        /// the field is present.
        /// </summary>
        [Serialize(Optional = true)]
        public SimGenerationFlags SimGenerationFlags { get; private set; }

        /// <summary>
        /// Keyed by the remote sender's MessengerID. Entries are added or updated by SetMouseLocRpc
        /// and removed in OnPlayerLeft.
        /// </summary>
        public Dictionary<MessengerID, CursorLoc> OtherPlayerWorldMouseLocs { get; } = new Dictionary<MessengerID, CursorLoc>();

        /// <summary>
        /// Serialized under the name NodeData. Entries are created lazily by GetMapNodeData, so
        /// nodes never visited have no entry.
        /// </summary>
        [Serialize(Alias = "NodeData", ReadContentOnly = true)]
        readonly Dictionary<MapNode, MapNodeData> _nodeData = new Dictionary<MapNode, MapNodeData>();
        [ReflectiveSerialization(Explicit = true)]
        public class MapNodeData
        {
            /// <summary>
            /// Ship count recorded when the game leaves this node's simulation; see
            /// OnSwitchingSimulation.
            /// </summary>
            [Serialize(Optional = true)]
            public int NumShips = 0;
        }

        [Serialize(Optional = true)]
        public Gui.BenchmarkHelper.ConfigState BenchmarkHelperConfig { get; set; }

        /// <summary>
        /// Created only in developer mode, so it stays null otherwise.
        /// </summary>
        public Gui.CameraHelper CameraHelper { get; private set; }
        /// <summary>
        /// Assigned during CreateModeSpecificGui and null before that runs.
        /// </summary>
        public SelectObjectsState SelectObjectsState { get; private set; }

        public CreativeGameModeManager(GameRoot game, CreativeInit init)
            : base(game, init)
        {
            SimGenerationFlags = init.SimGenFlags;
        }

        [GenericConstructor]
        protected CreativeGameModeManager(GenericSerialReader reader)
            : base(reader)
        {
            // A missing field deserializes as None, which is then treated the same as the default
            // InstantCredits rather than left as a distinct mode.
            if (ConstructionMode == ConstructionMode.None)
                // Old saved games don't have this field
                ConstructionMode = ConstructionMode.InstantCredits;
        }

        public override void Dispose()
        {
            base.Dispose();
            foreach (IDisposable disp in _toDispose)
                disp.Dispose();
            _toDispose.Clear();
        }

        /// <summary>
        /// Adds exactly the four rule toggles to the base hash, so peers that disagree on any of
        /// them produce different hashes.
        /// </summary>
        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            base.GetIntegrityHash(iHash);
            FogOfWar.GetIntegrityHash(iHash);
            FriendlyFire.GetIntegrityHash(iHash);
            ConstructionMode.GetIntegrityHash(iHash);
            DestructionDropsResources.GetIntegrityHash(iHash);
        }

        public override MapRoot InitGalaxyMap(out MapNode initNode)
        {
            // The map is generated from Init.RandSeed alone. The seed is logged in developer mode
            // so a map can be identified by it.
            var map = new MapRoot(Game, null);
            var seed = Init.RandSeed;
            if (GameApp.IsDeveloperMode)
                Logger.Log($"Galaxy seed: {seed}");

            var rand = new FastRand(seed);
            // MapSizeIndex selects an entry from the rules' MapSizes list, and that entry's
            // generator fills the empty map. An index outside the list throws here.
            Rules.MapSizes[((CreativeInit)Init).MapSizeIndex].MapGenerator.Generate(map, rand);
            // The game starts at whichever generated node lies closest to the world origin.
            initNode = map.Nodes.GetNodeClosestTo(Vector2.Zero);
            return map;
        }

        public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode)
        {
            return new CreativeSimModeManager(sim);
        }

        public override void OnGameStarting(bool loaded)
        {
            base.OnGameStarting(loaded);

            // Create owner player
            Game.GetPlayerState(-4, true);
            for (int i = 0; i < 8; i++)
                Game.GetPlayerState(i, true);
        }

        public override void OnInputTick(Time dt)
        {
            base.OnInputTick(dt);

            // Money is overwritten on every input tick, so spending is undone on the next tick and
            // balances never drift from Rules.StartingMoney.
            Game.GetPlayerState(-4, true).Money = Rules.StartingMoney;
            for (int i = 0; i < 8; i++)
                Game.GetPlayerState(i, true).Money = Rules.StartingMoney;

            // Broadcasts this client's cursor to the other peers every tick, using map coordinates
            // while the map is shown and simulation coordinates otherwise. The bool tells
            // receivers which space the position belongs to.
            if (Game.ShowMap)
                _setMouseLocRpc?.Invoke(Map.WorldMouseLoc, true, RpcReceivers.Others);
            else
                _setMouseLocRpc?.Invoke(Sim.WorldMouseLoc, false, RpcReceivers.Others);
        }

        public override void OnSwitchingSimulation()
        {
            // Update number of ships in the map node
            var nodeData = GetMapNodeData(Game.CurrentMapNode);
            nodeData.NumShips = Sim.Ships.SignificantShips.Count();
        }

        /// <summary>
        /// Never returns null: a missing node gets a fresh MapNodeData with NumShips 0, which is
        /// stored before being returned.
        /// </summary>
        public MapNodeData GetMapNodeData(MapNode node)
        {
            if (!_nodeData.TryGetValue(node, out var data))
                _nodeData.Add(node, data = new MapNodeData());
            return data;
        }

        public override void InputMap()
        {
            // Map clicks are ignored while the GUI consumed the input, while a tool selection
            // state is active, or while a node jump is in progress.
            if (Game.Gui.Reacted || Game.Gui.GetSelectionState(false) != null || Game.IsDoingNodeJump)
                return;

            if (Inputs.General.UIClick.WasPressed)
            {
                var nodeUnderCursor = Map.Nodes.GetNodeUnderCursor();
                // A click on empty space or on the current node does nothing. Jumps go through the
                // networked input queue, so they are also checked by AllowMPInput.
                if (nodeUnderCursor != null && nodeUnderCursor != Game.CurrentMapNode)
                    Game.NetManager.EnqueueInput(new MPJumpToNodeInput(nodeUnderCursor));
            }
        }

        public override void OnPlayerLeft(int playerIndex, MessengerID playerID)
        {
            base.OnPlayerLeft(playerIndex, playerID);
            // Drops the departed player's cursor so it is no longer kept or shown.
            OtherPlayerWorldMouseLocs.Remove(playerID);
        }

        public override bool AllowMPInput(MPInput mpInput, int sourcePlayerIndex, MessengerID sourcePlayerID)
        {
            if (mpInput == null)
                throw new ArgumentNullException(nameof(mpInput));

            // The base rules are checked first. Anything they allow is accepted before the
            // creative-mode lists are consulted.
            if (base.AllowMPInput(mpInput, sourcePlayerIndex, sourcePlayerID))
                return true;

            // Any player can do these
            if (mpInput is MPSelfDestructPartsInput
                || mpInput is MPPlaceShipInput
                || mpInput is MPPlacePlanetDoodadInput
                || mpInput is MPPlaceCrewDoodadInput
                || mpInput is MPPlaceResourceNuggetInput
                || mpInput is MPAddResourcesToSinkInput
                || mpInput is MPAddToNuggetInput
                || mpInput is MPPlacePOIDoodadInput
                || mpInput is MPPlaceRingedPOIDoodadInput
                || mpInput is MPNewShipInput
                || mpInput is MPSetPlayerIndexInput
                || mpInput is MPSetBackgroundInput
                || mpInput is MPUpdateShipInput
                || mpInput is MPUpdatePaintInput
                || mpInput is MPClearObjectsInput
                || mpInput is MPSetFogOfWarInput
                || mpInput is MPSetFriendlyFireInput
                || (mpInput is MPSetConstructionModeInput csmInput && (csmInput.ConstructionMode == ConstructionMode.InstantCredits || csmInput.ConstructionMode == ConstructionMode.CrewResources))
             ) return true;

            // Reached only when a construction mode input asked for a mode other than
            // InstantCredits or CrewResources, which the first list already accepted; such a
            // request is rejected outright.
            if (mpInput is MPSetConstructionModeInput)
                return false;

            // Creative mode options
            if (mpInput is MPSetDestructionDropsResourcesInput
                // Object manipulation
                || mpInput is MPDeleteObjectsInput
                || mpInput is MPTransformObjectsInput
                || mpInput is MPSetInvulnerableInput
                || mpInput is MPResetCrewInput
                // Map
                || mpInput is MPReadyFtlJumpInput
                || mpInput is MPJumpToNodeInput
                || mpInput is MPSetDestinationMapNodeInput
                // Object menus
                || mpInput is ShipAllegianceMenu.MPSetAllegianceInput
                || mpInput is ShipAiMenu.MPSetAIInput
                || mpInput is MPSetPlanetDoodadStyleInput
                || mpInput is MPSetPlanetDoodadSeedInput
                || mpInput is MPSetPlanetDoodadDistanceInput
                || mpInput is MPSetPOICustomNameInput
                || mpInput is MPSetPOIShowOnlyInFogInput
                || mpInput is MPSetPOIUndiscoveredInput
                // Map editor
                || mpInput is MPMoveMapNodeInput
                || mpInput is MPCreateMapNodeInput
                || mpInput is MPRenameMapNodeInput
                || mpInput is MPSetMapNodeFactionInput
                || mpInput is MPDeleteMapNodeInput
                || mpInput is MPCreateMapNodeConnectionInput
                || mpInput is MPDeleteMapNodeConnectionInput
                ) return true;

            // Inputs in neither list are refused. No check in this method depends on the source
            // player, so both lists are accepted from anyone who reaches them.
            return false;
        }

        public override MetadataPlayerKey GetMetadataPlayerKey(MessengerID player)
        {
            // i advances in step with j, so the key is the player's position in MPPlayers. For
            // example, the third entry gives (0, 2). A player not in the list, or a missing list,
            // gives (0, 0), the same key as the first player.
            if (Init.MPPlayers != null)
            {
                int i = 0;
                for (int j = 0; j < Init.MPPlayers.Count; j++)
                {
                    var playerInit = Init.MPPlayers[j];
                    if (playerInit.PlayerID == player)
                        return new MetadataPlayerKey(0, i);
                    i++;
                }
            }
            return new MetadataPlayerKey(0, 0);
        }

        protected override int GetInitHumanPlayerIndex(MPPlayerInit playerInit, int rawIndex)
        {
            // Every human player starts on the shared index -4 regardless of their position in the
            // init list.
            return -4;
        }

        protected override int GetInitObserverPlayerIndex(MPPlayerInit playerInit, int rawIndex)
        {
            // Observers are placed on the same shared index -4 as human players.
            return -4;
        }

        protected override void CreateModeSpecificGui()
        {
            base.CreateModeSpecificGui();

            // Moves the resources display to 10 pixels from the top.
            Game.Gui.PlayerResourcesDisplay.Y = 10f;

            AddShipMenuItems(Game.Gui.ShipGui.ShipsCard.Menu);
            AddPartMenuItems(Game.Gui.ShipGui.PartsCard.Menu);

            CreateNewShipButton(GameApp.Rules.Ships);

            var shipsToolbox = new Gui.ShipsToolbox(Game);
            // The toolbox starts hidden; the library button below only shows it and raises it, so
            // hiding is left to the window itself.
            shipsToolbox.SelfActive = false;
            shipsToolbox.Rect = new(10, 70, 274, 500);
            shipsToolbox.ResizeController.MinSize = new(274, 274);
            Game.Gui.FloatingWindows.AddChild(shipsToolbox);
            _toDispose.Add(shipsToolbox);

            var shipLibraryButton = new ImageButton(Rules.Gui.ShipLibraryIcon);
            shipLibraryButton.CopySettingsFrom(WidgetRules.Instance.FlatButton);
            shipLibraryButton.Size = new Vector2(40, 40);
            shipLibraryButton.ToolTips.TextProvider = Strings.KeyString("CreativeMode/ShipLibraryTip");
            // Like the other menu bar tools, the button is shown only while the galaxy map is
            // hidden.
            shipLibraryButton.Components.Add(WidgetFader.ShowWhenMapHidden(Game, offset: new Vector2(0f, -50f)));
            shipLibraryButton.Clicked += (a, b) =>
            {
                shipsToolbox.SelfActive = true;
                Game.Gui.FloatingWindows.Children.RaiseToFront(shipsToolbox);
            };
            Game.Gui.MenuBar.AddChild(shipLibraryButton);

            // Set up like the ship library toolbox and opened by the doodads button below.
            var doodadsToolbox = new Gui.DoodadsToolbox(Game);
            doodadsToolbox.SelfActive = false;
            doodadsToolbox.Rect = new(10, 70, 274, 500);
            doodadsToolbox.ResizeController.MinSize = new(274, 274);
            Game.Gui.FloatingWindows.AddChild(doodadsToolbox);

            var doodadsButton = new ImageButton(Rules.Gui.DoodadsIcon);
            doodadsButton.CopySettingsFrom(WidgetRules.Instance.FlatButton);
            doodadsButton.Size = new Vector2(40, 40);
            doodadsButton.ToolTips.TextProvider = Strings.KeyString("CreativeMode/DoodadsTip");
            doodadsButton.Components.Add(WidgetFader.ShowWhenMapHidden(Game, offset: new Vector2(0f, -50f)));
            doodadsButton.Clicked += (a, b) =>
            {
                doodadsToolbox.SelfActive = true;
                Game.Gui.FloatingWindows.Children.RaiseToFront(doodadsToolbox);
            };
            Game.Gui.MenuBar.AddChild(doodadsButton);

            ImageListItem selectBtn = new ImageListItem(Rules.Gui.SelectObjectsIcon, WidgetRules.Instance.ToolButton);
            selectBtn.ImageSprite.ScaleMode = Halfling.Gui.SpriteScaleMode.FitOutside;
            selectBtn.Size = new Vector2(40, 40);
            selectBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/SelectObjectsTip");
            // The hotkey and the StateSelectionManager let the button toggle SelectObjectsState.
            // Deselection on deactivation means the tool turns off when the button is hidden.
            selectBtn.Hotkey = Inputs.CreativeMode.SelectTool;
            selectBtn.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
            selectBtn.SelectionController.DeselectWhenDeactivated = true;
            selectBtn.SelectionController.EnableDeselect = true;
            selectBtn.Components.Add(WidgetFader.ShowWhenMapHidden(Game, offset: new Vector2(0f, -50f)));
            Game.Gui.MenuBar.AddChild(selectBtn);
            SelectObjectsState = new SelectObjectsState(Game);
            Game.Gui.SelectionStates.Add(selectBtn, SelectObjectsState);

            // Disable 'Select Objects' when toolbox is opened
            Game.Gui.ShipGui.ToolboxOpened += (a, b) =>
            {
                selectBtn.SelfInputActive = false;
                selectBtn.ImageSprite.Shader = WidgetRules.Instance.DisabledIconShader;
            };
            Game.Gui.ShipGui.ToolboxClosed += (a, b) =>
            {
                selectBtn.SelfInputActive = true;
                selectBtn.ImageSprite.Shader = Rules.Gui.SelectObjectsIcon.Shader;
            };

            ImageListItem editNodesBtn = new ImageListItem(Rules.Gui.EditNodesIcon, WidgetRules.Instance.ToolButton);
            editNodesBtn.Size = new Vector2(50, 50);
            editNodesBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/EditNodesTip");
            editNodesBtn.Hotkey = Inputs.CreativeMode.EditNodesTool;
            editNodesBtn.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
            editNodesBtn.SelectionController.DeselectWhenDeactivated = true;
            editNodesBtn.SelectionController.EnableDeselect = true;
            // Node and connection tools live in the map GUI rather than the menu bar, because they
            // act on the galaxy map.
            Game.Gui.MapGui.AddChild(editNodesBtn);
            var editNodesState = new EditNodesState(Game);
            Game.Gui.SelectionStates.Add(editNodesBtn, editNodesState);
            // Alt-clicking the node tool opens a radio menu that picks the faction editNodesState
            // will use. The first entry clears it to null, and the current choice is shown as the
            // selected entry.
            editNodesBtn.ConfigureAltClick(Inputs.General.UIAltClick, (a, b) =>
            {
                var menu = new ContextMenu();
                menu.AddToggleItem(ToggleButton.Style.Radio, Strings.KeyString("Factions/None"), editNodesState.Faction == null, onClick: (g, p) =>
                {
                    editNodesState.Faction = null;
                });
                foreach (var fr in GameApp.Rules.Factions)
                {
                    // The label combines the faction icon markup with its name key, so XML
                    // formatting is turned on for every visual state of the button.
                    var btn = menu.AddToggleItem(ToggleButton.Style.Radio, fr.TextIconXml + fr.NameKey, editNodesState.Faction == fr.ID, onClick: (r, s) =>
                    {
                        editNodesState.Faction = fr.ID;
                    });
                    btn.StateNormalTextRenderer.XmlFormatting = true;
                    btn.StateHighlightedTextRenderer.XmlFormatting = true;
                    btn.StatePressedTextRenderer.XmlFormatting = true;
                    btn.StateDisabledTextRenderer.XmlFormatting = true;
                }
                menu.ShowNear(editNodesBtn.Root, editNodesBtn.ScreenRect, Corner.BottomLeft, Corner.TopLeft);
            }, WidgetRules.Instance.RightClickCursor);

            ImageListItem editConnectionsBtn = new ImageListItem(Rules.Gui.EditConnectionsIcon, WidgetRules.Instance.ToolButton);
            editConnectionsBtn.Size = new Vector2(50, 50);
            editConnectionsBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/EditConnectionsTip");
            editConnectionsBtn.Hotkey = Inputs.CreativeMode.EditConnectionsTool;
            editConnectionsBtn.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
            editConnectionsBtn.SelectionController.DeselectWhenDeactivated = true;
            editConnectionsBtn.SelectionController.EnableDeselect = true;
            Game.Gui.MapGui.AddChild(editConnectionsBtn);
            Game.Gui.SelectionStates.Add(editConnectionsBtn, new EditConnectionsState(Game));

            var mainMenu = new MenuCategory(WidgetRules.Instance.HamburgerButtonDown);
            mainMenu.CopySettingsFrom(WidgetRules.Instance.FlatButton);
            mainMenu.Size = new Vector2(40, 40);
            mainMenu.IconSprite.ScaleMode = SpriteScaleMode.FitOutside;
            mainMenu.IconRectController.InnerRectMode = InnerRectMode.Stretch;
            mainMenu.Components.Add(WidgetFader.ShowWhenMapHidden(Game, offset: new Vector2(0f, -50f)));
            Game.Gui.MenuBar.AddChild(mainMenu);

            mainMenu.MenuBox.AddChild(new PlayAsMenu(Game));
            mainMenu.MenuBox.AddChild(new SetBackgroundMenu(Game));
            mainMenu.AddSeparator();

            var freeBuild = mainMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CreativeMode/FreeBuild"));
            // The checkbox cannot change its own selection. Its checked state is written only by
            // the BeforeFrameInput handler from the synchronized properties, so it shows the
            // agreed value rather than the local click.
            freeBuild.SelectionController.EnableSelect = false;
            freeBuild.SelectionController.EnableDeselect = false;
            freeBuild.CloseWhenClicked = false;
            freeBuild.Clicked += (a, b) =>
            {
                // The checkbox is checked while the mode is InstantCredits or None, so a click
                // while checked requests CrewResources and a click while unchecked requests
                // InstantCredits. Both values are ones AllowMPInput accepts from any player.
                ConstructionMode csm = freeBuild.IsSelected ? ConstructionMode.CrewResources : ConstructionMode.InstantCredits;
                Game.NetManager.EnqueueInput(new MPSetConstructionModeInput(csm));
            };

            var fogOfWar = mainMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CreativeMode/FogOfWar"));
            fogOfWar.SelectionController.EnableSelect = false;
            fogOfWar.SelectionController.EnableDeselect = false;
            fogOfWar.CloseWhenClicked = false;
            fogOfWar.Clicked += (a, b) =>
            {
                // Requests the opposite of the currently shown state; the actual change arrives
                // through the networked input.
                Game.NetManager.EnqueueInput(new MPSetFogOfWarInput(!fogOfWar.IsSelected));
            };

            var friendlyFire = mainMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CreativeMode/FriendlyFire"));
            friendlyFire.SelectionController.EnableSelect = false;
            friendlyFire.SelectionController.EnableDeselect = false;
            friendlyFire.CloseWhenClicked = false;
            friendlyFire.Clicked += (a, b) =>
            {
                Game.NetManager.EnqueueInput(new MPSetFriendlyFireInput(!friendlyFire.IsSelected));
            };

            var destructionDropsResources = mainMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CreativeMode/DestructionDropsResources"));
            destructionDropsResources.SelectionController.EnableSelect = false;
            destructionDropsResources.SelectionController.EnableDeselect = false;
            destructionDropsResources.CloseWhenClicked = false;
            destructionDropsResources.Clicked += (a, b) =>
            {
                Game.NetManager.EnqueueInput(new MPSetDestructionDropsResourcesInput(!destructionDropsResources.IsSelected));
            };
            mainMenu.AddSeparator();

            mainMenu.AddItem(Strings.KeyString("CreativeMode/ClearEverything"), null, async (a, b) =>
            {
                // Holding the suppress-confirmation input skips the dialog and acts as if the
                // first option was chosen.
                var resp = Inputs.General.SuppressConfirmation ? TwoButtonDialog.DialogResponse.Option1 : await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ClearEverythingConfirm"));
                if (resp == TwoButtonDialog.DialogResponse.Option1)
                {
                    Game.NetManager.EnqueueInput(new MPClearObjectsInput(MPClearObjectsInput.ObjectTypes.All));
                }
            });
            mainMenu.AddItem(Strings.KeyString("CreativeMode/ClearDebris"), null, async (a, b) =>
            {
                var resp = Inputs.General.SuppressConfirmation ? TwoButtonDialog.DialogResponse.Option1 : await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ClearDebrisConfirm"));
                if (resp == TwoButtonDialog.DialogResponse.Option1)
                {
                    // Debris counts as insignificant ships together with resource nuggets,
                    // combined as flags into a single clear request.
                    Game.NetManager.EnqueueInput(new MPClearObjectsInput(MPClearObjectsInput.ObjectTypes.InsignificantShips | MPClearObjectsInput.ObjectTypes.Nuggets));
                }
            });
            mainMenu.AddItem(Strings.KeyString("CreativeMode/ClearProjectiles"), null, async (a, b) =>
            {
                var resp = Inputs.General.SuppressConfirmation ? TwoButtonDialog.DialogResponse.Option1 : await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ClearProjectilesConfirm"));
                if (resp == TwoButtonDialog.DialogResponse.Option1)
                {
                    Game.NetManager.EnqueueInput(new MPClearObjectsInput(MPClearObjectsInput.ObjectTypes.Projectiles));
                }
            });

            mainMenu.AddSeparator();

            // Shown only when inputs do not have to go through the network.
            if (!Game.NetManager.RequiresNetworkedInputs)
            {
                var battleHelper = new BattleHelper(Game);
                battleHelper.SelfActive = false;
                battleHelper.Rect = new(10, 70, 400, 600);
                Game.Gui.FloatingWindows.AddChild(battleHelper);

                var battleHelperBtn = mainMenu.AddItem(Strings.KeyString("CreativeMode/BattleHelper/Title"));
                battleHelperBtn.Clicked += (a, b) =>
                {
                    battleHelper.SelfActive = !battleHelper.SelfActive;
                    Game.Gui.FloatingWindows.Children.RaiseToFront(battleHelper);
                };
            }

            if (GameApp.IsDeveloperMode)
            {
                // Stored in the CameraHelper property so it is reachable from outside, unlike the
                // other helper windows.
                CameraHelper = new CameraHelper(Game);
                CameraHelper.SelfActive = false;
                CameraHelper.Rect = new(10, 70, 450, 600);
                Game.Gui.FloatingWindows.AddChild(CameraHelper);

                var showToolboxBtn = mainMenu.AddItem(Strings.KeyString("CreativeMode/CameraHelper/Title"));
                showToolboxBtn.Clicked += (a, b) =>
                {
                    CameraHelper.SelfActive = !CameraHelper.SelfActive;
                    Game.Gui.FloatingWindows.Children.RaiseToFront(CameraHelper);
                };
            }

            // The benchmark helper's settings are persisted through the serialized
            // BenchmarkHelperConfig property.
            if (GameApp.IsDeveloperMode)
            {
                var bh = new Gui.BenchmarkHelper(Game);
                bh.SelfActive = false;
                bh.Rect = new(10, 70, 450, 400);
                Game.Gui.FloatingWindows.AddChild(bh);

                var benchBtn = mainMenu.AddItem(Strings.KeyString("CreativeMode/BenchmarkHelper/Title"));
                benchBtn.Clicked += (a, b) =>
                {
                    bh.SelfActive = !bh.SelfActive;
                    Game.Gui.FloatingWindows.Children.RaiseToFront(bh);
                };
            }

            // Needs both developer mode and non-networked inputs.
            if (GameApp.IsDeveloperMode && !Game.NetManager.RequiresNetworkedInputs)
            {
                var autoBuilder = new AutoBuilder(Game);
                autoBuilder.SelfActive = false;
                autoBuilder.Rect = new(10, 70, 450, 600);
                Game.Gui.FloatingWindows.AddChild(autoBuilder);

                var showToolboxBtn = mainMenu.AddItem(Strings.KeyString("CreativeMode/AutoBuilder/Title"));
                showToolboxBtn.Clicked += (a, b) =>
                {
                    autoBuilder.SelfActive = !autoBuilder.SelfActive;
                    Game.Gui.FloatingWindows.Children.RaiseToFront(autoBuilder);
                };
            }

            _loadStateItem = new();
            _loadStateItem.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
            // The indexer is used, so this sets or replaces the state for the hidden item. A null
            // prototype means no ship is loaded until OnDragEnter supplies one.
            Game.Gui.SelectionStates[_loadStateItem] = new PlaceShipState(Game, null);

            Game.Gui.PlayerMoneyLabel.Unparent();

            // Hotkeys are handled after the rest of the frame's input, and dragging text onto the
            // window starts a ship download.
            Game.Gui.AfterFrameInput += OnHandlingHotkeys;
            Game.Gui.DragEnter += OnDragEnter;

            // Update selection toggles
            Game.Gui.BeforeFrameInput += (a, b) =>
            {
                // Runs before each frame's input so the four checkboxes always match the current
                // settings, including changes made by other players.
                freeBuild.IsSelected = ConstructionMode == ConstructionMode.None || ConstructionMode == ConstructionMode.InstantCredits;
                fogOfWar.IsSelected = FogOfWar;
                friendlyFire.IsSelected = FriendlyFire;
                destructionDropsResources.IsSelected = DestructionDropsResources;
            };
        }

        void AddShipMenuItems(MenuCategory shipMenu)
        {
            var aiMenu = new Gui.ShipAiMenu(Game);
            shipMenu.MenuBox.AddChild(aiMenu);
            var allegianceMenu = new Gui.ShipAllegianceMenu(Game);
            shipMenu.MenuBox.AddChild(allegianceMenu);

            var invulnerableBtn = shipMenu.AddToggleItem(ToggleButton.Style.Checkbox, Strings.KeyString("CreativeMode/Invulnerable"));
            // Placed directly after the destruct button in the ships card menu.
            shipMenu.MenuBox.Children.MoveChild(invulnerableBtn, shipMenu.MenuBox.Children.IndexOf(Game.Gui.ShipGui.ShipsCard.DestructButton) + 1);
            invulnerableBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/InvulnerableTip");
            invulnerableBtn.SelectionController.EnableSelect = false;
            invulnerableBtn.SelectionController.EnableDeselect = false;
            invulnerableBtn.Clicked += OnInvulnerableToggled;

            var resetCrewBtn = shipMenu.AddItem(Strings.KeyString("CreativeMode/ResetCrew"));
            // Placed two positions after the transfer button.
            shipMenu.MenuBox.Children.MoveChild(resetCrewBtn, shipMenu.MenuBox.Children.IndexOf(Game.Gui.ShipGui.ShipsCard.TransferCrewOrResourcesButton) + 2);
            resetCrewBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/ResetCrewTip");
            resetCrewBtn.Clicked += OnResetCrewClicked;

            MenuItem removeBtn = shipMenu.AddItem(Strings.KeyString("CreativeMode/RemoveShip"));
            // Takes the abandon button's index, which puts it just before that button.
            shipMenu.MenuBox.Children.MoveChild(removeBtn, shipMenu.MenuBox.Children.IndexOf(Game.Gui.ShipGui.ShipsCard.AbandonButton));
            removeBtn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/RemoveShipTip");
            removeBtn.Clicked += (a, b) => DeleteSelectedShips();

            Game.Gui.ShipGui.ShipsCard.BeforeInputWhileActive(OnUpdateShipMenu);

            void OnUpdateShipMenu(object a, EventArgs b)
            {
                // Ship-specific entries are hidden when nothing is selected. The invulnerable
                // checkbox shows as checked if at least one selected ship is invulnerable.
                int selectedCount = Sim.PlayerInput.SelectedShips.Count;
                allegianceMenu.SelfActive = selectedCount > 0;
                aiMenu.SelfActive = selectedCount > 0;
                invulnerableBtn.SelfActive = selectedCount > 0;
                invulnerableBtn.IsSelected = Sim.PlayerInput.SelectedShips.Any(s => s.SelfInvulnerable);
                removeBtn.SelfActive = selectedCount > 0;
            }
        }

        void OnInvulnerableToggled(object sender, EventArgs e)
        {
            // A mixed selection is made vulnerable. For example, with three selected ships of
            // which one is invulnerable, invuln is false and all three are sent as vulnerable.
            // Only a selection with no invulnerable ship is made invulnerable.
            bool invuln = !Sim.PlayerInput.SelectedShips.Any(s => s.SelfInvulnerable);
            Game.NetManager.EnqueueInput(new MPSetInvulnerableInput(Sim.PlayerInput.SelectedShips, invuln));
        }

        void OnResetCrewClicked(object sender, EventArgs e)
        {
            // Applies to all currently selected ships in one networked input.
            Game.NetManager.EnqueueInput(new MPResetCrewInput(Sim.PlayerInput.SelectedShips));
        }

        void AddPartMenuItems(MenuCategory partMenu)
        {
            MenuItem btn = partMenu.AddItem(Strings.KeyString("CreativeMode/PartDestruct"), null, OnPartDestructClicked);
            btn.ToolTips.TextProvider = Strings.KeyString("CreativeMode/PartDestructTip");
        }

        async void OnPartDestructClicked(object sender, EventArgs e)
        {
            // The confirmation dialog is skipped when suppression is held. The selected parts are
            // read only after the dialog closes.
            bool partDestructionConfirmed = Inputs.General.SuppressConfirmation;
            if (!partDestructionConfirmed)
            {
                var resp = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ConfirmPartDestruct"), Strings.GetText("CreativeMode/PartDestructOkay"));
                partDestructionConfirmed = resp == TwoButtonDialog.DialogResponse.Option1;
            }
            if (partDestructionConfirmed)
            {
                MPSelfDestructPartsInput destroyParts = new MPSelfDestructPartsInput(Sim.PlayerInput.SelectedParts);

                Game.NetManager.EnqueueInput(destroyParts);
            }
        }

        void OnHandlingHotkeys(object sender, EventArgs e)
        {
            // Hotkeys are ignored while a ship toolbox is open or a selection state is active.
            // Both hotkeys can still fire in the same frame.
            if (Game.Gui.ShipGui.HasOpenToolbox || Game.Gui.GetSelectionState(false) != null)
                return;

            if (Inputs.CreativeMode.Delete.WasPressed && Sim.PlayerInput.SelectedShips.Count > 0)
            {
                DeleteSelectedShips();
            }
            if (Inputs.CreativeMode.MoveShip.WasPressed && Sim.PlayerInput.SelectedShips.Count > 0)
            {
                MoveSelectedShipsToDests();
            }
        }

        async void DeleteSelectedShips()
        {
            // The selection is read after the optional confirmation, so it reflects what is
            // selected when the player confirms.
            bool destroyObjectConfirmed = Inputs.General.SuppressConfirmation;
            if (!destroyObjectConfirmed)
            {
                var resp = await TwoButtonDialog.Show(Strings.GetText("CreativeMode/ConfirmRemoveObject"), Strings.GetText("CreativeMode/RemoveObjectOkay"));
                destroyObjectConfirmed = resp == TwoButtonDialog.DialogResponse.Option1;
            }
            if (destroyObjectConfirmed)
            {
                // Ships the sim mode does not allow to be culled are filtered out before the
                // delete request is built.
                Game.NetManager.EnqueueInput(new MPDeleteObjectsInput(Sim.PlayerInput.SelectedShips.Where(s => SimMode.AllowCullShip(s))));
            }
        }

        void MoveSelectedShipsToDests()
        {
            var input = new MPTransformObjectsInput();
            // Ships without a valid displayed command, or whose command yields no destinations,
            // are left out of the transform.
            foreach (var ship in Sim.PlayerInput.SelectedShips)
            {
                Command cmd = ship.Commands.CurDisplayedCommand;
                if (cmd != null && cmd.IsValid())
                {
                    using (var dests = TempList<(Vector2 loc, Direction facing, Time waitTime, Color tint)>.Alloc())
                    {
                        // Destinations are computed from the ship's current center, and only the
                        // last one is used as the target position and facing.
                        cmd.GetWorldDestinations(dests, ship.WorldCenter);
                        if (dests.Count > 0)
                        {
                            var lastDest = dests[dests.Count - 1];
                            Vector2 loc = lastDest.loc;
                            Direction facing = lastDest.facing;
                            // The current scale is passed through unchanged, so only position and
                            // facing move.
                            input.Objects.Add((ship, loc, facing, ship.WorldUniformScale));
                        }
                    }
                }
            }
            Game.NetManager.EnqueueInput(input);
        }

        async void OnDragEnter(object sender, DragEventArgs e)
        {
            // Dropped text is treated as a ship image location. Drops are ignored while the build
            // toolbox is open.
            if (e.Text == null || Game.Gui.ShipGui.BuildToolbox.SelfActive)
                return;

            // Selecting the hidden item activates PlaceShipState, which is cleared first so a
            // previously loaded prototype is not placed while the download runs.
            _loadStateItem.IsSelected = true;
            var state = (PlaceShipState)Game.Gui.SelectionStates[_loadStateItem];
            state.SetShipPrototype(null, true);

            e.Accept = true;
            try
            {
                // Download and decoding run on the thread pool so the UI keeps running while the
                // image loads.
                Ship ship = await Task.Run(async () =>
                {
                    await using var ms = new MemoryStream();
                    await Halfling.Util.DownloadFileAsync(Ship.FixShipDownloadURL(e.Text), ms);
                    // The download leaves the stream at its end, so it is rewound before the image
                    // is decoded from it.
                    ms.Position = 0;
                    using (var img = TextureData.LoadFrom(ms))
                    {
                        string name = Ship.GetNameFromFilename(e.Text);
                        // The loaded ship is assigned to the local player's index, and its name
                        // comes from the dropped filename.
                        return Ship.Load(img, name, Game.LocalPlayerIndex, true);
                    }
                });
                // The build toolbox may have opened during the download. In that case placement is
                // cancelled instead of handing over the ship.
                if (!Game.Gui.ShipGui.BuildToolbox.SelfActive)
                {
                    state.SetShipPrototype(ship, true);
                }
                else
                {
                    _loadStateItem.IsSelected = false;
                }
            }
            catch (Exception ex)
            {
                _loadStateItem.IsSelected = false;
                // Waits until the game is the top state again, so the error dialog appears over
                // the game rather than over another state.
                while (Director.PeekState() != Game)
                {
                    await Game.UntilInput();
                }
                // The exception message is escaped because the formatted text is interpreted as
                // XML.
                OneButtonDialog.Show(Strings.FormatText("Misc/LoadShipError", StringTools.EscapeForXml(ex.Message)), null);
            }
        }

        protected override BackgroundKey GetNewSimBackgroundKey(MapNode mapNode, Rand rand)
        {
            // Every new simulation uses the first background style, varied only by a 64-bit value
            // drawn from rand.
            var bgRule = GameApp.Rules.Game.Backgrounds.Styles[0].ID;
            return new(bgRule, rand.UInt64());
        }

        /// <summary>
        /// Unreliable but ordered delivery: lost cursor updates are not resent, which suits a
        /// position that is sent again on every tick.
        /// </summary>
        [Rpc(Mode = TransmitMode.UnreliableOrdered)]
        void SetMouseLocRpc(Vector2 worldMouseLoc, bool isMap, RpcInfo rpcInfo)
        {
            // The first message from a sender creates its entry with Current and Target equal.
            // Later messages update only Target and IsMap.
            if (OtherPlayerWorldMouseLocs.TryGetValue(rpcInfo.SenderID, out var loc))
            {
                loc.Target = worldMouseLoc;
                loc.IsMap = isMap;
            }
            else
            {
                OtherPlayerWorldMouseLocs[rpcInfo.SenderID] = new CursorLoc(worldMouseLoc, isMap);
            }
        }
    }
}
