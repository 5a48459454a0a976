/*
 * Builds a window of tool buttons, one for each doodad rule not hidden in creative mode, grouped
 * under expandable category headings. The constructor walks GameApp.Rules.Doodads, registers each
 * button's spawner selection state with the game GUI, and asks GetCategory for the box that holds
 * it. GetCategory creates a heading and a tile box the first time a category key appears and
 * caches them in a dictionary that exists only during construction. Categories therefore appear in
 * the order of their first doodad.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Toggles;

namespace Garvetix.Modes.Creative.Gui;

internal class DoodadsToolbox : WindowBox
{
    /// <summary>
    /// One tool button per doodad type that creative mode shows, grouped by category; selecting a
    /// button selects the doodad type's placement state.
    /// </summary>
    public DoodadsToolbox(GameRoot game)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        TitleTextProvider = Strings.KeyString("CreativeMode/Doodads/Title");
        Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        Children.BorderPadding = new Borders(10);
        Children.WidgetPadding = new Vector2(10);

        var categories = new Dictionary<KeyString, LayoutBox>();
        foreach (var rules in GameApp.Rules.Doodads)
        {
            if (rules.HideInCreativeMode)
                continue;

            var item = new ImageListItem(rules.Icon, WidgetRules.Instance.ToolButton);
            item.Size = new Vector2(66, 66);
            item.ToolTips.TextProvider = rules.DescriptionKey;
            item.SelectionController.SelectionManager = game.Gui.StateSelectionManager;
            item.SelectionController.DeselectWhenDeactivated = true;
            item.SelectionController.EnableDeselect = true;
            // Maps the button to the selection state that places this doodad; ConfigureAltClick
            // then lets the rule attach its own alt-click behaviour to the same button.
            game.Gui.SelectionStates.Add(item, rules.CreateSpawnerSelectionState(game));
            rules.ConfigureAltClick(game, item);
            GetCategory(rules.CategoryKey, categories).AddChild(item);
        }
    }

    private LayoutBox GetCategory(KeyString categoryKey, Dictionary<KeyString, LayoutBox> categories)
    {
        if (categories.TryGetValue(categoryKey, out var result))
            return result;

        var categoryContainer = new LayoutBox();
        categoryContainer.NineSlice.Flags = 0;
        categoryContainer.AutoSize.AutoHeightMode = AutoSizeMode.ShrinkAndGrow;
        categoryContainer.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        categoryContainer.Children.WidgetPadding = new(10, 10);

        AddChild(categoryContainer);

        // The heading starts unselected, and the ComponentToggles entry below ties the tile box to
        // that selection.
        var titleButton = new ToggleButton(ToggleButton.Style.Expand) { TextProvider = categoryKey };
        titleButton.IsSelected = false;
        categoryContainer.AddChild(titleButton);

        result = new LayoutBox(WidgetRules.Instance.CategoryBox);
        result.NineSlice.Flags = 0;
        result.AutoSize.AutoHeightMode = AutoSizeMode.ShrinkAndGrow;
        // Buttons tile left to right and wrap onto new rows.
        result.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
        result.Children.WidgetPadding = new(10, 10);
        categoryContainer.AddChild(result);

        titleButton.ComponentToggles[result] = new SelectionStateToggle(titleButton.SelectionController, true);
        categories.Add(categoryKey, result);
        return result;
    }
}
