using System;
using Garvetix.Game;
using Garvetix.Modes.Creative.MPInputs;
using Garvetix.Simulation.Doodads;
using Halfling.Gui;
using Halfling.Gui.Quick;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// Creative window for one point of interest: whether it is shown only in the fog of war, and
/// whether it is undiscovered. Changes go out as inputs, so every player of the game sees them.
/// </summary>
internal class POIDoodadConfigWindow : QuickWindowBox
{
    private readonly GameRoot _game;
    private readonly POIDoodad _poi;

    public POIDoodadConfigWindow(GameRoot game, POIDoodad poi)
        : base((QuickGuiCallback)null)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        _poi = poi ?? throw new ArgumentNullException(nameof(poi));
        TitleTextProvider = Localization.Strings.KeyString("CreativeMode/POIConfig/Title");
        QuickWidgetManager.Callback += OnEditorGui;
    }

    private void OnEditorGui(QuickGui gui)
    {
        gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

        bool showOnlyInFog = _poi.ShowOnlyInFog;
        if (gui.ToggleButton(ToggleButton.Style.Check, Localization.Strings.GetText("CreativeMode/POIConfig/ShowOnlyInFog"), showOnlyInFog) != showOnlyInFog)
            _game.NetManager.EnqueueInput(new MPSetPOIShowOnlyInFogInput(_poi, !showOnlyInFog));

        bool undiscovered = _poi.IsUndiscovered;
        if (gui.ToggleButton(ToggleButton.Style.Check, Localization.Strings.GetText("CreativeMode/POIConfig/Undiscovered"), undiscovered) != undiscovered)
            _game.NetManager.EnqueueInput(new MPSetPOIUndiscoveredInput(_poi, !undiscovered));
    }
}
