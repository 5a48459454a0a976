using System;
using System.Collections.Generic;
using Garvetix.Ships;
using Halfling.Gui;

namespace Garvetix.Game.Gui;

/// <summary>
/// Drop list for picking one ship out of a list that its owner refreshes every frame with Update.
/// A selected ship that drops out of the list is deselected, so the owner can pick another.
/// </summary>
internal class ShipSelector : DropList
{
    private readonly Dictionary<Ship, ListItem> _items = new();
    private readonly List<Ship> _ships = new();

    public ShipSelector()
    {
        SelectionChanged += (_, _) => RefreshText();
    }

    /// <summary>
    /// The chosen ship, or null; setting a ship that is not in the list yet adds it.
    /// </summary>
    public Ship? SelectedShip
    {
        get
        {
            SelectableButton? selected = SelectedWidget;
            if (selected == null)
                return null;
            foreach (var (ship, item) in _items)
            {
                if (item == selected)
                    return ship;
            }
            return null;
        }
        set
        {
            if (value == null)
            {
                ListBox.SelectionManager.ClearSelected();
                TextProvider = null;
                return;
            }
            if (!_items.TryGetValue(value, out ListItem item))
                item = AddShip(value);
            SelectedWidget = item;
            RefreshText();
        }
    }

    /// <summary>
    /// Makes the list hold exactly the given ships, in their order, and the item texts follow the
    /// ships' current names.
    /// </summary>
    public void Update(List<Ship> ships)
    {
        if (ships == null)
            throw new ArgumentNullException(nameof(ships));

        Ship? selected = SelectedShip;
        bool changed = ships.Count != _ships.Count;
        for (int i = 0; !changed && i < ships.Count; i++)
            changed = ships[i] != _ships[i];

        if (changed)
        {
            ListBox.Children.Clear();
            var oldItems = new Dictionary<Ship, ListItem>(_items);
            _items.Clear();
            _ships.Clear();
            foreach (Ship ship in ships)
            {
                if (oldItems.TryGetValue(ship, out ListItem item))
                {
                    _items.Add(ship, item);
                    _ships.Add(ship);
                    AddChild(item);
                }
                else
                {
                    AddShip(ship);
                }
            }
            if (selected != null && !_items.ContainsKey(selected))
            {
                ListBox.SelectionManager.ClearSelected();
                TextProvider = null;
            }
        }

        foreach (var (ship, item) in _items)
            item.Text = ship.Metadata.PlainShipName;
        RefreshText();
    }

    private ListItem AddShip(Ship ship)
    {
        var item = new ListItem { Text = ship.Metadata.PlainShipName };
        _items.Add(ship, item);
        _ships.Add(ship);
        AddChild(item);
        return item;
    }

    private void RefreshText()
    {
        Text = SelectedShip?.Metadata.PlainShipName ?? "";
    }
}
