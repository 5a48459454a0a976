using System;
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling.Gui;
using Halfling.Network;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// The creative menu's "play as" choice: play as every player at once (the owner player -4, who
/// commands all ships) or as one of players 1 to 8. The play-as hotkeys choose the same. The
/// chosen index is sent as an input, so the other peers know which player this one controls.
/// </summary>
internal class PlayAsMenu : MenuSubCategory
{
    /// <summary>
    /// The owner player, whose ships every player may command.
    /// </summary>
    public const int AllPlayersIndex = -4;

    private readonly GameRoot _game;
    private readonly Dictionary<MenuToggleItem, int> _items = new Dictionary<MenuToggleItem, int>();

    public PlayAsMenu(GameRoot game)
        : base(WidgetRules.Instance.MenuSubCategory)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        TextProvider = Strings.KeyString("CreativeMode/PlayAs");

        AddPlayerItem(Strings.KeyString("CreativeMode/PlayAsAllPlayers"), AllPlayersIndex);
        for (int i = 0; i < Inputs.CreativeMode.PlayAs.Length; i++)
            AddPlayerItem(Strings.KeyStringFmt("CreativeMode/PlayAsFmt", i + 1), i);

        // The hotkeys work while the menu is closed, so they are read with the game's GUI.
        _game.Gui.RootWidget.AfterFrameInput += OnHandlingHotkeys;
    }

    private void AddPlayerItem(Halfling.Gui.Components.Text.ITextProvider text, int playerIndex)
    {
        var item = AddToggleItem(ToggleButton.Style.Radio, text, _game.LocalPlayerIndex == playerIndex);
        // The check follows the confirmed player index (see OnInput), not the click.
        item.SelectionController.EnableSelect = false;
        item.SelectionController.EnableDeselect = false;
        item.Clicked += (a, b) => PlayAs(playerIndex);
        _items.Add(item, playerIndex);
    }

    private void PlayAs(int playerIndex)
    {
        if (_game.LocalPlayerIndex != playerIndex)
            _game.NetManager.EnqueueInput(new MPSetPlayerIndexInput(playerIndex));
    }

    private void OnHandlingHotkeys(object sender, EventArgs e)
    {
        if (Inputs.CreativeMode.PlayAsAllPlayers.WasPressed)
            PlayAs(AllPlayersIndex);
        for (int i = 0; i < Inputs.CreativeMode.PlayAs.Length; i++)
        {
            if (Inputs.CreativeMode.PlayAs[i].WasPressed)
                PlayAs(i);
        }
    }

    protected override void OnInput()
    {
        base.OnInput();
        foreach (var (item, playerIndex) in _items)
            item.IsSelected = _game.LocalPlayerIndex == playerIndex;
    }

    /// <summary>
    /// Makes the sending player play as another player index.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetPlayerIndex")]
    public class MPSetPlayerIndexInput : MPInput
    {
        [Serialize]
        public int PlayerIndex { get; private set; }

        public MPSetPlayerIndexInput(int playerIndex)
        {
            PlayerIndex = playerIndex;
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            game.RemoveHumanPlayerIndex(playerID, false);
            game.SetHumanPlayerIndex(playerID, PlayerIndex);
            // The player's state exists on every peer from now on, so it is part of the hashes.
            game.GetPlayerState(PlayerIndex, true);
        }
    }
}
