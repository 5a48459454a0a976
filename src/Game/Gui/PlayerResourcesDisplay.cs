/*
 * Each frame before drawing, the resource counts of all the local player's ships are summed per
 * resource type, the display mode picks which types are shown, and one right-aligned label per
 * shown type is kept in step with that choice. Labels are created the first time a type is shown
 * and dropped from both the dictionary and the children when it is hidden. The building-resources
 * mode reads a set worked out once per ship class. The pooled collections of one refresh are
 * handed back when it ends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Pooling;

namespace Garvetix.Game.Gui;

/// <summary>
/// HUD list under the money label of the resources the local player's ships hold, one line per
/// resource type. Which types are listed follows Settings.ResourceDisplayMode: those held, those
/// the ships build with, all of them, or, in context, the building ones while building with
/// resources and the held ones otherwise.
/// </summary>
internal class PlayerResourcesDisplay : LayoutBox
{
    /// <summary>
    /// The resource types the parts of a ship class are built from, worked out once per class.
    /// </summary>
    private static readonly ConditionalWeakTable<ShipRules, HashSet<ID<ResourceRules>>> s_constructionResources = new();

    /// <summary>
    /// Read only in context mode, to see whether the build toolbox is open.
    /// </summary>
    private readonly GameGui _gui;
    /// <summary>
    /// Holds exactly the labels that are currently children, keyed by resource type, so each type
    /// has at most one label.
    /// </summary>
    private readonly Dictionary<ID<ResourceRules>, Label> _labels = new();

    public GameRoot Game { get; }

    public PlayerResourcesDisplay(GameRoot game, GameGui gui)
    {
        Game = game ?? throw new ArgumentNullException(nameof(game));
        _gui = gui ?? throw new ArgumentNullException(nameof(gui));

        NineSlice.Flags = NineSliceFlags.None;
        InputBlockMode = InputBlockMode.None;
        AnchorRect = AnchorPresets.TopRight;
        Y = 50f;
        AutoSize.AutoWidthMode = AutoSizeMode.OnlyGrow;
        AutoSize.AutoHeightMode = AutoSizeMode.GrowAndShrink;
        AutoSize.Anchor = new Vector2(1f, 0f);
        Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        Children.BorderPadding = new Borders(10f, 0f, 10f, 10f);
        Children.WidgetPadding = new Vector2(4f, 4f);
        ToolTipDisplay = gui.ToolTipLabelLeft;

        this.BeforeDrawWhileActive(OnUpdatingUIState);
    }

    private void OnUpdatingUIState(object sender, EventArgs e)
    {
        // Both are pooled and returned by the using declarations when the method ends, so nothing
        // from one frame carries into the next.
        using var totals = TempDictionary<ID<ResourceRules>, int>.Alloc();
        using var shown = TempHashSet<ID<ResourceRules>>.Alloc();
        ResourceDisplayMode mode = Settings.ResourceDisplayMode;
        // Context mode is turned into Construction or Owned here, so the counting and the choice
        // below never see it.
        if (mode == ResourceDisplayMode.Context)
        {
            // While a ship is being built from resources, what it is built from matters most.
            Ship? single = Game.Sim.PlayerInput.GetSingleSelectedShip();
            // With no single selected ship the construction mode is null, the pattern below fails,
            // and the held types are shown.
            ConstructionMode? conMode = single == null ? null : Game.Sim.Mode.GetConstructionMode(single);
            // Both must hold: the toolbox is open and the ship builds from resources; an instant
            // mode without resources falls back to the held types.
            bool buildingWithResources = _gui.ShipGui.BuildToolbox.SelfActive
                && conMode is ConstructionMode.InstantResources or ConstructionMode.CrewResources;
            mode = buildingWithResources ? ResourceDisplayMode.Construction : ResourceDisplayMode.Owned;
        }

        foreach (Ship ship in Game.Sim.Ships)
        {
            if (!ship.IsLocalPlayerShip)
                continue;
            foreach (ResourceRules resource in GameApp.Rules.Resources)
            {
                int total = ship.Resources.GetResourceTotal(resource.ID);
                // A type not yet in the dictionary reads as 0, so two ships holding 3 and 4 give a
                // total of 7.
                totals.TryGetValue(resource.ID, out int sum);
                totals[resource.ID] = sum + total;
            }
            // The shown set is the union over all local ships, so a type used by any one of their
            // classes is listed.
            if (mode == ResourceDisplayMode.Construction)
            {
                foreach (ID<ResourceRules> id in GetConstructionResources(ship.Rules))
                    shown.Add(id);
            }
        }

        foreach (ResourceRules resource in GameApp.Rules.Resources)
        {
            totals.TryGetValue(resource.ID, out int total);
            // Owned, and any other mode, shows a type only with a total above zero; All also shows
            // types at 0.
            bool show = mode switch
            {
                ResourceDisplayMode.All => true,
                ResourceDisplayMode.Construction => shown.Contains(resource.ID),
                _ => total > 0,
            };
            if (!show)
            {
                // Remove yields a label only if the type was shown before, so hiding a type that
                // had no label is a no-op.
                if (_labels.Remove(resource.ID, out Label old))
                    Children.Remove(old);
                continue;
            }
            if (!_labels.TryGetValue(resource.ID, out Label label))
            {
                label = new Label();
                label.InputBlockMode = InputBlockMode.Normal;
                label.TextRenderer.Font = WidgetRules.Instance.ShadowGlowFont;
                label.TextRenderer.FontSize = 20;
                label.TextRenderer.XmlFormatting = true;
                label.TextRenderer.HAlignment = HAlignment.Right;
                label.TextRenderer.OversizeMode = OversizeMode.GrowFont;
                label.AutoSize.AutoWidthMode = AutoSizeMode.OnlyGrow;
                label.AutoSize.AutoHeightMode = AutoSizeMode.OnlyGrow;
                label.ToolTips.TextProvider = resource.NameKey;
                _labels.Add(resource.ID, label);
                AddChild(label);
            }
            // The text is rewritten every frame from the current total, even when it has not
            // changed.
            label.Text = resource.GetXmlResourceString(total);
        }
    }

    private static HashSet<ID<ResourceRules>> GetConstructionResources(ShipRules shipRules)
    {
        // The set is built on the first call for a ship class and reused after that; the weak
        // table keeps it only while that rules object is alive, and callers only read it.
        return s_constructionResources.GetValue(shipRules, rules =>
        {
            var ids = new HashSet<ID<ResourceRules>>();
            foreach (PartRules part in rules.Parts)
            {
                // Only the resource type is kept; the amount each part needs is discarded.
                foreach (var (id, _) in part.Resources)
                    ids.Add(id);
            }
            return ids;
        });
    }
}
