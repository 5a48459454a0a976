/*
 * Keeps a part colour button in step with the current selection and turns a picked colour into a
 * multiplayer input. On each update before input, OnUpdatingUIState gathers the selection's
 * colours through GetColors. It shows the button only if one of them sits on a ship the local
 * player commands, enables it only if one can be used now, and tints the icon with the first
 * commandable colour. Clicking opens or closes a floating window holding a ColorPicker and, when
 * the rules allow alpha, an AlphaPicker. Each committed change goes through SendColor, which
 * gathers the selection afresh and enqueues one MPSetUIColorsInput for the usable colours.
 */
using System;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.UI;
using Garvetix.Simulation;
using Halfling;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Pooling;

namespace Garvetix.Game.Gui;

/// <summary>
/// Command button for one part colour ID: its icon is tinted with the colour of the selected parts
/// (or of the matching parts of the selected ships), and clicking it opens a colour picker beside
/// it. A colour picked there is sent to every usable colour of the selection.
/// </summary>
internal class PartColorPickerButton : ImageButton
{
    private readonly GameGui _gameGui;
    /// <summary>
    /// The open picker window, or null when none is open; OnClicked uses it to toggle the window,
    /// and the window's Closed handler and ClosePicker both reset it.
    /// </summary>
    private WindowBox? _pickerWindow;

    public GameRoot Game { get; }
    public SimRoot Sim => Game.Sim;

    public PartColorGuiRules Rules { get; }

    public PartColorPickerButton(BaseCommandCard commandCard, GameGui gameGui, PartColorGuiRules rules)
        : base(rules.ColoredSprite, ShipGui.SHIP_COMMAND_BUTTON)
    {
        if (commandCard == null)
            throw new ArgumentNullException(nameof(commandCard));
        _gameGui = gameGui ?? throw new ArgumentNullException(nameof(gameGui));
        Game = commandCard.Game;
        Rules = rules ?? throw new ArgumentNullException(nameof(rules));
        TextProvider = rules.ButtonTextKey;
        ToolTips.TextProvider = rules.ButtonToolTipKey;
        StateNormalTextRenderer.XmlFormatting = true;
        StateHighlightedTextRenderer.XmlFormatting = true;
        StatePressedTextRenderer.XmlFormatting = true;
        StateDisabledTextRenderer.XmlFormatting = true;
        UserData = rules.SortOrder;
        Clicked += OnClicked;
        // Leaving the active state closes any open picker, so a picker does not stay open for a
        // button that is gone.
        Deactivated += (_, _) => ClosePicker();
        // Registers the state refresh with the command card, so it runs before input while the
        // card is active.
        commandCard.BeforeInputWhileActive(OnUpdatingUIState);
    }

    /// <summary>
    /// Selected parts take precedence: if any part is selected, only those parts are asked for a
    /// colour with this ID, and parts without one are skipped; otherwise every colour with this ID
    /// on each selected ship is appended. The list is only appended to, so callers pass a freshly
    /// allocated one.
    /// </summary>
    private void GetColors(TempList<PartUIColor> colors)
    {
        if (Sim.PlayerInput.SelectedParts.Count > 0)
        {
            foreach (Part part in Sim.PlayerInput.SelectedParts)
            {
                PartUIColor color = PartUIColor.GetOnPart(part, Rules.ColorID);
                if (color != null)
                    colors.Add(color);
            }
        }
        else
        {
            foreach (Ship ship in Sim.PlayerInput.SelectedShips)
                PartUIColor.GetAllOnShip(ship, Rules.ColorID, colors);
        }
    }

    /// <summary>
    /// A colour may be changed only when its ship is commandable by the local player and the colour
    /// is operational; colours whose rules require command also need the ship to accept commands
    /// from the local player right now.
    /// </summary>
    private static bool CanUse(PartUIColor color) =>
        color.Ship.Commands.IsCommandableByLocalPlayer && color.IsOperational &&
        (!color.Rules.RequiresCommand || color.Ship.Commands.CanExecuteCommandsFromLocalPlayer);

    private void OnUpdatingUIState(object sender, EventArgs e)
    {
        bool shipCommandable = false;
        bool active = false;
        Color? shown = null;
        using (TempList<PartUIColor> colors = TempList<PartUIColor>.Alloc())
        {
            GetColors(colors);
            foreach (PartUIColor color in colors)
            {
                if (!color.Ship.Commands.IsCommandableByLocalPlayer)
                    continue;
                shipCommandable = true;
                // The icon takes the first colour found on a commandable ship, even if that colour
                // is not usable, and later colours do not change it; with no commandable colour
                // the icon keeps its previous tint.
                shown ??= color.Color;
                if (CanUse(color))
                    active = true;
            }
        }
        // Example: a selected commandable ship whose only colour is not operational gives a
        // visible but disabled button; a selection with no commandable ship hides the button.
        SelfActive = shipCommandable;
        SelfInputActive = active;
        if (shown is Color c)
            ImageSprite.Color = c;
        // Losing the last usable colour closes an open picker, so no colour can be committed for a
        // selection that cannot take it.
        if (!active)
            ClosePicker();
    }

    private void OnClicked(object sender, EventArgs e)
    {
        // A second click on the button closes the open picker instead of opening another.
        if (_pickerWindow != null)
        {
            ClosePicker();
            return;
        }

        // Both pickers start from the icon's tint, which is the colour of the first commandable
        // part found in the last update.
        Color current = ImageSprite.Color;
        var window = new WindowBox(WidgetRules.Instance.FixedWindowBox);
        window.TitleTextProvider = Rules.ButtonTextKey;
        // The window is 40 units taller when the alpha slider is added below the colour picker.
        window.Size = new Vector2(260f, Rules.AllowAlpha ? 300f : 260f);
        window.ResizeController.SelfActive = false;
        window.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        window.Children.BorderPadding = new Borders(10f);
        window.Children.WidgetPadding = new Vector2(10f);
        // Opens above the button, inside the screen.
        Rect rect = ScreenRect;
        window.Location = new Vector2(rect.Left, rect.Top - window.Height);
        // Clearing the field whenever the window closes keeps the next click from trying to close
        // a window that is already gone.
        window.Closed += (_, _) => _pickerWindow = null;

        var picker = new ColorPicker(Game, current)
        {
            HueRange = Rules.HueRange,
            SaturationRange = Rules.SaturationRange,
            ValueRange = Rules.ValueRange,
            Height = 200f,
        };
        // Each committed colour is sent to the selection as it is at that moment, not as it was
        // when the window opened.
        picker.ColorChangeCommitted += (_, args) => SendColor(args.NewColor);
        window.AddChild(picker);

        if (Rules.AllowAlpha)
        {
            var alphaPicker = new AlphaPicker(Game, current.A)
            {
                AlphaRange = Rules.AlphaRange,
                Height = 24f,
            };
            alphaPicker.AlphaChangeCommitted += (_, args) =>
            {
                // An alpha change keeps the colour picker's current RGB and replaces only alpha,
                // so the two pickers together produce one combined colour.
                Color c = picker.Color;
                SendColor(new Color(c.R, c.G, c.B, args.NewAlpha));
            };
            window.AddChild(alphaPicker);
        }

        _gameGui.FloatingWindows.AddChild(window);
        // Once the window stops rendering, it is removed from the floating windows container, so
        // closed pickers do not accumulate there.
        window.SelfRenderingDeactivated += (_, _) => _gameGui.FloatingWindows.Children.Remove(window);
        _pickerWindow = window;
    }

    private void ClosePicker()
    {
        if (_pickerWindow == null)
            return;
        // Closing is done by deactivating the window; removal from the floating windows is left to
        // the SelfRenderingDeactivated handler set in OnClicked.
        _pickerWindow.SelfActive = false;
        _pickerWindow = null;
    }

    /// <summary>
    /// Every usable colour of the current selection gets the same value in one input; if none is
    /// usable, nothing is enqueued and no sound plays.
    /// </summary>
    private void SendColor(Color color)
    {
        var input = new MPSetUIColorsInput();
        using (TempList<PartUIColor> colors = TempList<PartUIColor>.Alloc())
        {
            GetColors(colors);
            foreach (PartUIColor uiColor in colors)
            {
                if (CanUse(uiColor))
                    input.ColorValues.Add((uiColor, color));
            }
        }
        if (input.IsEmpty)
            return;
        Game.NetManager.EnqueueInput(input);
        App.Audio.Play(Rules.ColorChangeSound, AudioGroups.Interface);
    }
}
