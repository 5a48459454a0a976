/*
 * A menu item is kept for each AI choice, mapped to its rules ID, or to null for no AI. Clicking
 * an item sends an MPSetAIInput with the ships selected at that moment. OnInput sets every check
 * again from the selected ships' current AIs, so a click changes the check only once the input has
 * run. Execute looks up the rules once and gives each listed ship still in the simulation a new
 * AI, or removes its AI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// The creative ship menu's AI choice: no AI, or one of the AIs available in creative mode, for
/// the selected ships. An item is checked when every selected ship has its AI.
/// </summary>
internal class ShipAiMenu : MenuSubCategory
{
    private readonly GameRoot _game;
    private readonly Dictionary<MenuToggleItem, ID<ShipAIRules>?> _items = new Dictionary<MenuToggleItem, ID<ShipAIRules>?>();

    public ShipAiMenu(GameRoot game)
        : base(WidgetRules.Instance.MenuSubCategory)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        TextProvider = Strings.KeyString("CreativeMode/ShipAI");

        // The null entry stands for no AI; a ship without an AI yields null in OnInput and so
        // matches it.
        AddAIItem(Strings.KeyString("CreativeMode/NoAI"), null);
        foreach (ShipAIRules ai in GameApp.Rules.ShipAIs.Values)
        {
            if (ai.IsAvailableInCreativeMode)
                AddAIItem(ai.NameKey, ai.ID);
        }
    }

    private void AddAIItem(Halfling.Gui.Components.Text.ITextProvider text, ID<ShipAIRules>? ai)
    {
        var item = AddToggleItem(ToggleButton.Style.Radio, text, false);
        // The check is driven only by OnInput, not by clicking.
        item.SelectionController.EnableSelect = false;
        item.SelectionController.EnableDeselect = false;
        item.Clicked += (a, b) =>
        {
            // The selection is copied when clicked; an empty selection sends no input.
            var ships = _game.Sim.PlayerInput.SelectedShips.ToList();
            if (ships.Count > 0)
                _game.NetManager.EnqueueInput(new MPSetAIInput(ships, ai));
        };
        _items.Add(item, ai);
    }

    protected override void OnInput()
    {
        base.OnInput();
        var ships = _game.Sim.PlayerInput.SelectedShips;
        // With two selected ships, one with a given AI and one with none, no item is checked.
        foreach (var (item, ai) in _items)
            item.IsSelected = ships.Count > 0 && ships.All(s => s.AI?.Rules.ID == ai);
    }

    /// <summary>
    /// Gives each listed ship a new AI of the given rules, or takes its AI away.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetAI")]
    public class MPSetAIInput : MPInput
    {
        /// <summary>
        /// An input with no ships counts as empty.
        /// </summary>
        public override bool IsEmpty => Ships.Count == 0;

        [Serialize(ReadContentOnly = true)]
        public List<Ship> Ships { get; } = new List<Ship>();

        [Serialize(Optional = true)]
        public ID<ShipAIRules>? AI { get; private set; }

        public MPSetAIInput(IEnumerable<Ship> ships, ID<ShipAIRules>? ai)
        {
            Ships.AddRange(ships);
            AI = ai;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            ShipAIRules? rules = AI is { } id ? GameApp.Rules.ShipAIs[id] : null;
            foreach (var ship in Ships)
            {
                // Null entries and ships that no longer exist in this simulation are skipped.
                if (ship == null || !ship.ExistsInSim(game.Sim))
                    continue;
                // Each ship gets its own ShipAI built from the shared rules.
                ship.AI = rules == null ? null : new ShipAI(rules);
            }
        }
    }
}
