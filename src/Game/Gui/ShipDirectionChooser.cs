/*
 * Lays out eight arrow buttons around a central ship icon and uses them to set the flight
 * direction of the player's selected ships. A click does not change a ship directly; it queues one
 * multiplayer input per selected ship through the game's net manager. While the widget is active,
 * a refresh runs before input each time. It points the icon at the single selected ship and
 * highlights every arrow that matches the displayed direction of at least one selected ship.
 */
using Garvetix.Gui;
using Garvetix.Ships;
using Halfling.Gui;
using Garvetix.Game.Multiplayer.MPInputs;
using System;
using System.Linq;

namespace Garvetix.Game.Gui
{
    /// <summary>
    /// Each child's Rect puts it in a 48-unit cell of a 3 by 3 grid spanning 144 by 144, so the
    /// right arrow at (96, 48) is column 2, row 1, and the icon takes the centre cell at (48, 48).
    /// </summary>
    class ShipDirectionChooser : LayoutBox
    {
        private readonly GameRoot _game;

        private readonly ListItem _upLeft;
        private readonly ListItem _up;
        private readonly ListItem _upRight;
        private readonly ListItem _right;
        private readonly ListItem _downRight;
        private readonly ListItem _down;
        private readonly ListItem _downLeft;
        private readonly ListItem _left;
        private readonly ShipIconButton _icon;

        public ShipDirectionChooser(GameRoot game)
        {
            // The click handlers and the refresh both reach through _game to the simulation and
            // the net manager, so a null game is rejected here.
            _game = game ?? throw new ArgumentNullException(nameof(game));

            NineSlice.Flags = Halfling.Gui.NineSliceFlags.None;

            AutoSize.AutoWidthMode = Halfling.Gui.AutoSizeMode.OnLayoutDownAndResizing;
            AutoSize.AutoHeightMode = Halfling.Gui.AutoSizeMode.OnLayoutDownAndResizing;

            // The arrows are created clockwise, starting from the top-left corner. Each click
            // handler passes its own fixed direction to SetFlightDirection.
            _upLeft = new ListItem(WidgetRules.Instance.ArrowUpLeft)
            {
                Rect = new Halfling.Geometry.Rect(0, 0, 48f, 48f)
            };
            _upLeft.Clicked += (a, b) =>
            {
                SetFlightDirection(ShipFlightDirection.UpLeft);
            };
            AddChild(_upLeft);

            _up = new ListItem(WidgetRules.Instance.ArrowUp)
            {
                Rect = new Halfling.Geometry.Rect(48f, 0f, 48f, 48f)
            };
            _up.Clicked += (a, b) =>
            {
                SetFlightDirection(ShipFlightDirection.Up);
            };
            AddChild(_up);

            _upRight = new ListItem(WidgetRules.Instance.ArrowUpRight)
            {
                Rect = new Halfling.Geometry.Rect(96f, 0f, 48f, 48f)
            };
            _upRight.Clicked += (a, b) =>
            {
                SetFlightDirection(ShipFlightDirection.UpRight);
            };
            AddChild(_upRight);

            _right = new ListItem(WidgetRules.Instance.ArrowRight)
            {
                Rect = new Halfling.Geometry.Rect(96f, 48f, 48f, 48f)
            };
            _right.Clicked += (a, b) =>
            {
                SetFlightDirection(ShipFlightDirection.Right);
            };
            AddChild(_right);

            _downRight = new ListItem(WidgetRules.Instance.ArrowDownRight)
            {
                Rect = new Halfling.Geometry.Rect(96f, 96f, 48f, 48f)
            };
            _downRight.Clicked += (a, b) =>
            {
                SetFlightDirection(ShipFlightDirection.DownRight);
            };
            AddChild(_downRight);

            _down = new ListItem(WidgetRules.Instance.ArrowDown)
            {
                Rect = new Halfling.Geometry.Rect(48f, 96f, 48f, 48f)
            };
            _down.Clicked += (a, b) =>
            {
                SetFlightDirection(ShipFlightDirection.Down);
            };
            AddChild(_down);

            _downLeft = new ListItem(WidgetRules.Instance.ArrowDownLeft)
            {
                Rect = new Halfling.Geometry.Rect(0f, 96f, 48f, 48f)
            };
            _downLeft.Clicked += (a, b) =>
            {
                SetFlightDirection(ShipFlightDirection.DownLeft);
            };
            AddChild(_downLeft);

            _left = new ListItem(WidgetRules.Instance.ArrowLeft)
            {
                Rect = new Halfling.Geometry.Rect(0f, 48f, 48f, 48f)
            };
            _left.Clicked += (a, b) =>
            {
                SetFlightDirection(ShipFlightDirection.Left);
            };
            AddChild(_left);

            // The icon starts with no ship; OnUpdatingUIState assigns one on every refresh.
            _icon = new ShipIconButton(game, null, Settings.GetCurrentPlayerColor, true)
            {
                Rect = new Halfling.Geometry.Rect(48f, 48f, 48f, 48f),
            };
            _icon.StateNormalNineSlice.Flags = Halfling.Gui.NineSliceFlags.None;
            // The icon's input state controller is switched off, so the centre cell only shows the
            // ship chosen in OnUpdatingUIState.
            _icon.InputStateController.SelfActive = false;
            AddChild(_icon);

            // The refresh is registered to run before input while the chooser is active, so the
            // icon and highlights reflect the current selection when a click is handled.
            this.BeforeInputWhileActive(OnUpdatingUIState);
        }

        private void OnUpdatingUIState(object sender, EventArgs e)
        {
            // This runs on every refresh, so the icon follows changes in the selection.
            _icon.Ship = _game.Sim.PlayerInput.GetSingleSelectedShip(true);

            // Each arrow is checked on its own, so a mixed selection lights several arrows; one
            // ship flying Up and one flying Left light both _up and _left. Any returns false on an
            // empty selection, which leaves every arrow unlit.
            _upLeft.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.FlightDirection.Displayed == ShipFlightDirection.UpLeft);
            _up.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.FlightDirection.Displayed == ShipFlightDirection.Up);
            _upRight.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.FlightDirection.Displayed == ShipFlightDirection.UpRight);
            _right.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.FlightDirection.Displayed == ShipFlightDirection.Right);
            _downRight.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.FlightDirection.Displayed == ShipFlightDirection.DownRight);
            _down.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.FlightDirection.Displayed == ShipFlightDirection.Down);
            _downLeft.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.FlightDirection.Displayed == ShipFlightDirection.DownLeft);
            _left.IsSelected = _game.Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.FlightDirection.Displayed == ShipFlightDirection.Left);
        }

        /// <summary>
        /// Queues one input per selected ship and sends nothing when nothing is selected. The
        /// direction is not applied here, so a highlight moves only once a ship's displayed
        /// direction changes.
        /// </summary>
        void SetFlightDirection(ShipFlightDirection sfd)
        {
            foreach (var s in _game.Sim.PlayerInput.SelectedShips)
            {
                _game.NetManager.EnqueueInput(new MPSetFlightDirectionInput(s, sfd));
            }
        }
    }

}
