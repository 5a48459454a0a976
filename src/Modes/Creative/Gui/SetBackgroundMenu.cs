using System;
using System.Collections.Generic;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// The creative menu's background choice: one item per background style, checked for the style
/// of the current simulation. Choosing a style, even the current one, gives a new random
/// background of that style. The change is sent as an input so every peer shows the same one.
/// </summary>
internal class SetBackgroundMenu : MenuSubCategory
{
    private readonly GameRoot _game;
    private readonly Dictionary<MenuToggleItem, ID<BackgroundStyleRules>> _items = new Dictionary<MenuToggleItem, ID<BackgroundStyleRules>>();

    public SetBackgroundMenu(GameRoot game)
        : base(WidgetRules.Instance.MenuSubCategory)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        TextProvider = Strings.KeyString("CreativeMode/SetBackground");

        foreach (var style in GameApp.Rules.Game.Backgrounds.Styles)
        {
            var id = style.ID;
            var item = AddToggleItem(ToggleButton.Style.Radio, style.NameKey, false);
            // The check follows the current background (see OnInput), not the click.
            item.SelectionController.EnableSelect = false;
            item.SelectionController.EnableDeselect = false;
            item.Clicked += (a, b) => _game.NetManager.EnqueueInput(new MPSetBackgroundInput(id, App.Rand.UInt64()));
            _items.Add(item, id);
        }
    }

    protected override void OnInput()
    {
        base.OnInput();
        var current = _game.Sim.Rendering.Background.Key.Style;
        foreach (var (item, id) in _items)
            item.IsSelected = id == current;
    }

    /// <summary>
    /// Replaces the background of the current simulation; the seed is drawn by the sender.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetBackground")]
    public class MPSetBackgroundInput : MPInput
    {
        [Serialize]
        public ID<BackgroundStyleRules> Style { get; private set; }

        [Serialize]
        public ulong Seed { get; private set; }

        public MPSetBackgroundInput(ID<BackgroundStyleRules> style, ulong seed)
        {
            Style = style;
            Seed = seed;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            var style = GameApp.Rules.Game.Backgrounds.GetStyleByID(Style);
            if (style != null)
                game.Sim.Rendering.SetBackground(style, Seed);
        }
    }
}
