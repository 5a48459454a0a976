using System.Collections.Generic;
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
    /// Returns the item panel for a category, creating a collapsible header and panel once per key
    /// and caching the panel in the caller's dictionary.
    /// </summary>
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

        var titleButton = new ToggleButton(ToggleButton.Style.Expand) { TextProvider = categoryKey };
        // Categories start collapsed.
        titleButton.IsSelected = false;
        categoryContainer.AddChild(titleButton);

        result = new LayoutBox(WidgetRules.Instance.CategoryBox);
        result.NineSlice.Flags = 0;
        result.AutoSize.AutoHeightMode = AutoSizeMode.ShrinkAndGrow;
        result.Children.LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap;
        result.Children.WidgetPadding = new(10, 10);
        categoryContainer.AddChild(result);

        // Ties the panel's visibility to the header's selected state, so expanding the header
        // shows the items.
        titleButton.ComponentToggles[result] = new SelectionStateToggle(titleButton.SelectionController, true);
        categories.Add(categoryKey, result);
        return result;
    }
}
