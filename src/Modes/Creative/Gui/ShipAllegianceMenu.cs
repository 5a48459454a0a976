/*
 * Eight radio items map to player indexes 0 to 7, shown to the player as 1 to 8. Clicking one
 * sends an MPSetAllegianceInput with a copy of the current selection. OnInput sets the checks
 * again from the ships' player indexes. Execute first makes sure the target player's state exists.
 * It then changes the player index of each listed ship still in the simulation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// The creative ship menu's allegiance choice: gives the selected ships to one of players 1 to 8.
/// An item is checked when every selected ship belongs to its player.
/// </summary>
internal class ShipAllegianceMenu : MenuSubCategory
{
    public const int PlayerCount = 8;

    private readonly GameRoot _game;
    private readonly Dictionary<MenuToggleItem, int> _items = new Dictionary<MenuToggleItem, int>();

    public ShipAllegianceMenu(GameRoot game)
        : base(WidgetRules.Instance.MenuSubCategory)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        TextProvider = Strings.KeyString("CreativeMode/ShipAllegiance");

        for (int i = 0; i < PlayerCount; i++)
        {
            // Copied per iteration because a for loop's variable is shared by all iterations; a
            // lambda capturing i would see 8 when clicked.
            int playerIndex = i;
            // Uses the same "player N" text as the play-as menu.
            var item = AddToggleItem(ToggleButton.Style.Radio, Strings.KeyStringFmt("CreativeMode/PlayAsFmt", i + 1), false);
            item.SelectionController.EnableSelect = false;
            item.SelectionController.EnableDeselect = false;
            item.Clicked += (a, b) =>
            {
                // Empty selections send nothing.
                var ships = _game.Sim.PlayerInput.SelectedShips.ToList();
                if (ships.Count > 0)
                    _game.NetManager.EnqueueInput(new MPSetAllegianceInput(ships, playerIndex));
            };
            _items.Add(item, playerIndex);
        }
    }

    protected override void OnInput()
    {
        base.OnInput();
        var ships = _game.Sim.PlayerInput.SelectedShips;
        foreach (var (item, playerIndex) in _items)
            item.IsSelected = ships.Count > 0 && ships.All(s => s.Metadata.PlayerIndex == playerIndex);
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetAllegiance")]
    public class MPSetAllegianceInput : MPInput
    {
        /// <summary>
        /// An input with no ships counts as empty.
        /// </summary>
        public override bool IsEmpty => Ships.Count == 0;

        [Serialize(ReadContentOnly = true)]
        public List<Ship> Ships { get; } = new List<Ship>();

        [Serialize]
        public int PlayerIndex { get; private set; }

        public MPSetAllegianceInput(IEnumerable<Ship> ships, int playerIndex)
        {
            Ships.AddRange(ships);
            PlayerIndex = playerIndex;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            // Called before the loop, so the player's state is made even if none of the listed
            // ships still exists, as MPSetPlayerIndexInput does.
            game.GetPlayerState(PlayerIndex, true);
            foreach (var ship in Ships)
            {
                if (ship == null || !ship.ExistsInSim(game.Sim))
                    continue;
                // Null entries and ships no longer in this simulation were skipped above; the rest
                // move to the new player index.
                ship.Metadata.PlayerIndex = PlayerIndex;
            }
        }
    }
}
