/*
 * Defines the base for one settings tab: a subclass reports pending changes, applies them, and
 * builds its widgets into a scroll page it is given. It can also flag that a restart is needed and
 * undo unapplied edits. The static helpers build collapsible categories: a toggle button above a
 * content box whose visibility follows the button's selection. CreateCategoryBox wraps that pair
 * in a padded outer box, adds it to the parent and returns the inner box for the caller to fill.
 */
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Selection;

namespace Garvetix.Gui.SettingsConfig {
    abstract class SettingsTab {
        public abstract bool HasChanges();
        public abstract void ApplySettings();
        public abstract void CreateSettingsGui(ScrollBox page);

        /// <summary>
        /// The dialog reads this before applying and, if any tab returns true, asks whether to
        /// restart.
        /// </summary>
        public virtual bool RequiresRestart => false;

        /// <summary>
        /// Does nothing by default, so tabs that don't override it keep any edits when the dialog
        /// is cancelled.
        /// </summary>
        public virtual void RevertSettings() {}

        /// <summary>
        /// The initial expanded state comes from the expanded argument, through the button's
        /// IsSelected value.
        /// </summary>
        protected static Widget CreateToggledCategory(ITextProvider name, bool expanded, out LayoutBox box, out ToggleButton btn) {
            LayoutBox category = new() {
                NineSlice = { Flags = NineSliceFlags.None },
                AutoSize = {
                    AutoHeightMode = AutoSizeMode.GrowAndShrink
                },
                Children = {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    WidgetPadding = new Vector2(10, 10)
                }
            };
            btn = new ToggleButton(ToggleButton.Style.CategoryBox) {
                TextProvider = name,
                IsSelected = expanded
            };
            category.AddChild(btn);
            box = new LayoutBox(WidgetRules.Instance.CategoryBox) {
                NineSlice = { Flags = NineSliceFlags.None },
                AutoSize = {
                    AutoHeightMode = AutoSizeMode.GrowAndShrink
                },
                Children = {
                    LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                    WidgetPadding = new Vector2(10, 10)
                }
            };
            category.AddChild(box);
            // Ties the content box to the button's selection state, so selecting or deselecting
            // the button shows or hides the box.
            btn.ComponentToggles[box] = new SelectionStateToggle(btn.SelectionController, true);
            return category;
        }
        
        protected static LayoutBox CreateCategoryBox(LayoutBox<Widget, Widget> parent, ITextProvider name,
                bool expanded = true) {
            LayoutBox category = new();
            category.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
            category.AutoSize.AutoHeightMode = AutoSizeMode.GrowAndShrink;
            category.Children.BorderPadding = new Borders(10);
            category.Children.WidgetPadding = new Vector2(10, 10);
            category.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            parent.AddChild(category);

            // The toggle pair is nested inside the hollow outer box, and that outer box is what
            // the parent holds.
            category.AddChild(CreateToggledCategory(name, expanded, out LayoutBox box, out var btn));
            // Enlarges the header text to size 20 in the normal, highlighted, pressed and disabled
            // states.
            btn.StateNormalTextRenderer.FontSize = 20;
            btn.StateHighlightedTextRenderer.FontSize = 20;
            btn.StatePressedTextRenderer.FontSize = 20;
            btn.StateDisabledTextRenderer.FontSize = 20;
            
            return box;
        }
    }
}
