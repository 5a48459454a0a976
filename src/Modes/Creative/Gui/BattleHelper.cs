/*
 * Builds a creative-mode window for staging a battle between two sides. Each side keeps a list of
 * ships loaded from the ship library, stored as name, file path and live ship. GetShipTransform
 * stacks added ships in one column per side, and they start paused; the Go button unpauses. Reset
 * and Reset-swap empty the whole simulation and reload every listed ship from its path, so the
 * lists are what carries a battle setup from one run to the next. A title-bar menu picks the AI
 * for new ships, the spacing and the auto camera, and OnAutomateCamera frames the fight once per
 * GUI frame while it runs.
 */
using Garvetix.Bullets;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Commands;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes.Creative.Gui
{
    internal class BattleHelper : QuickWindowBox
    {
        private readonly GameRoot _game;
        /// <summary>
        /// Entries are (display name, ship file path, ship in the sim) for player index 0; the path
        /// lets Reset load a fresh copy of the ship.
        /// </summary>
        private List<(string, string, Ship)> _player1Ships;
        private List<(string, string, Ship)> _player2Ships;
        /// <summary>
        /// Rules used to build a new ShipAI for each placed ship; when null, ships are placed with
        /// no AI.
        /// </summary>
        private ShipAIRules _ai;
        private bool _autoCamera;
        /// <summary>
        /// Horizontal spacing between the sides in world units: player index 0 stands at x = 0 and
        /// player index 1 at x = _playerDist.
        /// </summary>
        private float _playerDist;
        /// <summary>
        /// Vertical gap left between consecutive ships stacked in one side's column.
        /// </summary>
        private float _shipDist;

        public BattleHelper(GameRoot game)
            : base((QuickGuiCallback)null)
        {
            _game = game ?? throw new ArgumentNullException(nameof(game));
            _player1Ships = new List<(string, string, Ship)>();
            _player2Ships = new List<(string, string, Ship)>();
            _playerDist = 1000f;
            _shipDist = 50f;
            // The AI the data marks as creative mode's default is chosen until another is picked.
            _ai = GameApp.Rules.ShipAIs.Values.FirstOrDefault(ai => ai.IsCreativeModeDefault);

            TitleTextProvider = Strings.KeyString("CreativeMode/BattleHelper/Title");
            BoundsProvider = game.Gui.RootWidget;

            // The AI, auto camera and distance settings sit in a menu on the title bar.
            var settingsMenu = new MenuCategory(WidgetRules.Instance.HamburgerMenuDown)
            {
                DockMode = DockMode.Right,
            };
            TitleBox.DockedChildren.Add(settingsMenu);
            settingsMenu.MenuBox.Components.Add(new QuickWidgetManager(OnSettingsMenuGui, settingsMenu.MenuBox));

            QuickWidgetManager.Callback += OnEditorGui;
            // Runs with the game's GUI, so the auto camera hotkey and framing work while the
            // window is closed too.
            game.Gui.RootWidget.AfterFrameInput += OnAutomateCamera;
        }

        private void OnEditorGui(QuickGui gui)
        {
            gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

            gui.Label(Strings.GetText("CreativeMode/BattleHelper/Player1"), QuickWidgetModifiers.FontStyle(Halfling.Graphics.Text.FontStyle.Bold));
            OnPlayerGui(gui, _player1Ships, 0);

            gui.EmptySpace(20f);

            gui.Label(Strings.GetText("CreativeMode/BattleHelper/Player2"), QuickWidgetModifiers.FontStyle(Halfling.Graphics.Text.FontStyle.Bold));
            OnPlayerGui(gui, _player2Ships, 1);

            gui.EmptySpace(20f);

            using (gui.LayoutRegion(LayoutAlgorithms.TileTopLeftHorizontalWrap))
            {
                // Go is offered only while the displayed state is paused and both sides have at
                // least one ship.
                bool startEnabled = _game.Sim.IsPaused.Displayed && _player1Ships.Count > 0 && _player2Ships.Count > 0;
                if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/Go"), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(75f), QuickWidgetModifiers.Height(50f),
                        startEnabled ? null : QuickWidgetModifiers.InputDisabled))
                {
                    _game.Sim.IsPaused = new MPValue<bool>(false);
                }

                // Reset needs both sides populated, while Clear below accepts either side alone.
                bool areShipsAdded = _player1Ships.Count > 0 && _player2Ships.Count > 0;
                if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/Reset"), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(75f), QuickWidgetModifiers.Height(50f),
                        areShipsAdded ? null : QuickWidgetModifiers.InputDisabled))
                {
                    Reset();
                }

                if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/ResetSwap"), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(75f), QuickWidgetModifiers.Height(50f),
                        areShipsAdded ? null : QuickWidgetModifiers.InputDisabled))
                {
                    // Swapping the lists before Reset makes ReAddShips reload each side's ships
                    // under the other player index, so the fleets trade column, facing and
                    // ownership.
                    Halfling.Util.Swap(ref _player1Ships, ref _player2Ships);
                    Reset();
                }

                bool clearEnabled = _player1Ships.Count > 0 || _player2Ships.Count > 0;
                if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/Clear"), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(75f), QuickWidgetModifiers.Height(50f),
                        clearEnabled ? null : QuickWidgetModifiers.InputDisabled))
                {
                    Clear();
                }
            }
        }

        /// <summary>
        /// Copies are taken because the member lists are emptied and rebuilt by ReAddShips; a ship
        /// whose file no longer loads drops out of the lists. Every ship and bullet in the sim is
        /// removed, not just the listed ones, and the sim is left paused with its clock scale at
        /// zero.
        /// </summary>
        private void Reset()
        {
            var p1Ships = new List<(string, string, Ship)>(_player1Ships);
            var p2Ships = new List<(string, string, Ship)>(_player2Ships);

            ClearBattlefield();
            _player1Ships.Clear();
            _player2Ships.Clear();
            ReAddShips(p1Ships, 0);
            ReAddShips(p2Ships, 1);
            _game.Sim.IsPaused = new MPValue<bool>(true);
            _game.Sim.Clock.ScaleFactor = 0f;

            // Frames the rebuilt layout once, even when auto camera is off.
            BoundCurrentShips();
        }

        private void Clear()
        {
            ClearBattlefield();
            _player1Ships.Clear();
            _player2Ships.Clear();
            _game.Sim.IsPaused = new MPValue<bool>(true);
            _game.Sim.Clock.ScaleFactor = 0f;
        }

        /// <summary>
        /// Draws one row per ship with a remove button and a name, cost and crew label, then a side
        /// total and the Add button.
        /// </summary>
        private void OnPlayerGui(QuickGui gui, List<(string, string, Ship)> ships, int playerIndex)
        {
            int totalCost = 0;
            int totalCrew = 0;

            for (int i = 0; i < ships.Count; i++)
            {
                (string shipName, string _, Ship ship) = ships[i];
                using (gui.LayoutRegion((Halfling.Gui.Components.Children.ILayoutAlgorithm)null, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28f)))
                {
                    if (gui.Button("X", QuickWidgetModifiers.Dock(Halfling.Gui.DockMode.Left), QuickWidgetModifiers.Width(28f)))
                    {
                        if (ship.ExistsInSim(_game.Sim))
                        {
                            _game.Sim.Ships.Remove(ship, true, true);
                        }

                        // The loop stops after a removal because later indices have shifted; on
                        // that pass the rows after it and their totals are not drawn.
                        ships.RemoveAt(i);
                        break;
                    }

                    totalCost += ship.TotalPhysicalValue;
                    totalCrew += ship.Crew.Assigned.Count;
                    string shipText = Strings.FormatText("CreativeMode/BattleHelper/ShipFmt", Halfling.StringTools.EscapeForXml(shipName), ship.TotalPhysicalValue.ToXmlCostString(), ship.Crew.Assigned.Count);
                    gui.Label(shipText, QuickWidgetModifiers.TextAlignLeft, QuickWidgetModifiers.XmlFormatting, QuickWidgetModifiers.PercentileRect(0f, 0f, 100f, 100f));
                }
            }

            // The total is shown only for two or more ships; with one ship it would repeat that
            // ship's row.
            if (ships.Count > 1)
            {
                string totalText = Strings.FormatText("CreativeMode/BattleHelper/TotalFmt", totalCost.ToXmlCostString(), totalCrew);
                gui.Label(totalText, QuickWidgetModifiers.TextAlignLeft, QuickWidgetModifiers.XmlFormatting);
            }

            if (gui.Button(Strings.GetText("CreativeMode/BattleHelper/AddShip")))
            {
                OnAddShip(ships, playerIndex);
            }
        }

        /// <summary>
        /// The loaded ship belongs to this method until it joins the sim; the finally disposes it
        /// on every path that leaves it out, such as a declined dialog or an exception.
        /// </summary>
        private async void OnAddShip(List<(string, string, Ship)> ships, int playerIndex)
        {
            string shipPath = await ShipLibraryDialog.Show(ShipDialogMode.Load);
            if (shipPath != null)
            {
                var ship = Ship.TryLoad(shipPath, true, playerIndex);
                if (ship != null)
                {
                    try
                    {
                        // The spawn circle sits where the ship would land as the next one in its
                        // column. Any sim ship that overlaps it blocks spawning unless the user
                        // agrees to delete those ships.
                        var (center, _) = GetShipTransform(ship, playerIndex);
                        var circle = new Circle(ref center, ship.WorldBoundingRadius);
                        using (var intersectingInSim = TempList<Ship>.Alloc())
                        {
                            _game.Sim.Ships.DetFindIntersectingWith(circle, intersectingInSim);
                            if (intersectingInSim.Count > 0)
                            {
                                if (await TwoButtonDialog.Show(Strings.GetText("CreativeMode/BattleHelper/SpawnBlocked"), null, null) != TwoButtonDialog.DialogResponse.Yes)
                                {
                                    return;
                                }

                                foreach (Ship intersecting in intersectingInSim)
                                {
                                    _game.Sim.Ships.Remove(intersecting, true, true);
                                }
                            }

                            // Validity is checked first, so the illegal-ship warning appears only
                            // for an invalid blueprint, and Yes adds the ship anyway.
                            if (ship.UpdateBlueprintValidity() || await TwoButtonDialog.Show(Strings.GetText("CreativeMode/IllegalShipWarning"), null, null) == TwoButtonDialog.DialogResponse.Yes)
                            {
                                _game.Sim.Ships.Add(ship, false, true, false);
                                // InitShip runs before the ship joins the list, so
                                // GetShipTransform gives the same spot the intersection test used.
                                InitShip(ship, playerIndex, ships.Count);
                                ships.Add((ship.Metadata.PlainShipName, shipPath, ship));
                                _game.Sim.IsPaused = new MPValue<bool>(true);
                                _game.Sim.Clock.ScaleFactor = 0f;
                                if (_autoCamera)
                                {
                                    _game.Sim.Camera.ViewController.FocusOn(ship);
                                    // Uses the blueprint's diameter at scale 1 as both sides of
                                    // the square to zoom to.
                                    float boundingLength = ship.BlueprintParts.GetWorldBoundingRadius(1f) * 2f;
                                    _game.Sim.Camera.ViewController.ZoomToFit(new Vector2(boundingLength, boundingLength));
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (ship.Sim == null)
                        {
                            ship.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the ship's rotation and center from GetShipTransform and gives it its own ShipAI
        /// built from the current rules. It then refreshes the ship's position in the sim's ship
        /// collection.
        /// </summary>
        private void InitShip(Ship ship, int playerIndex, int shipIndex)
        {
            var (position, direction) = GetShipTransform(ship, playerIndex);
            ship.WorldRotation = direction;
            ship.WorldCenter = position;
            ship.AI = _ai == null ? null : new ShipAI(_ai);
            _game.Sim.Ships.RefreshShipPosition(ship);
        }

        /// <summary>
        /// X comes only from the player index; Y stacks below the lowest bottom edge among that
        /// side's other listed ships. Example: with the lowest bottom at 120, _shipDist 50 and a
        /// new radius of 30, the center lands at y = 200. The first ship on a side goes to y = 0.
        /// </summary>
        private (Vector2 position, Direction direction) GetShipTransform(Ship ship, int playerIndex)
        {
            var ships = playerIndex == 0 ? _player1Ships : _player2Ships;
            float? maxY = null;
            foreach ((_, _, Ship other) in ships)
            {
                if (other != ship)
                {
                    float otherMaxY = other.WorldBoundingCircle.BoundingRect.Bottom;
                    if (!maxY.HasValue)
                    {
                        maxY = otherMaxY;
                    }
                    else
                    {
                        maxY = Mathx.Max(maxY.Value, otherMaxY);
                    }
                }
            }

            var position = new Vector2(_playerDist * playerIndex, (maxY.HasValue ? maxY.Value + _shipDist + ship.WorldBoundingCircle.Radius : 0f));
            // The ship's flight direction is negated, and player index 1 is turned a further 180
            // degrees, so the two sides face opposite ways.
            var direction = (Direction)(-(float)ship.FlightDirection) + (float)Angle.OneEighty * playerIndex;
            return (position, direction);
        }

        private void OnSettingsMenuGui(QuickGui gui)
        {
            using (gui.MenuSubCategory(Strings.GetText("CreativeMode/BattleHelper/AI")))
            {
                foreach (ShipAIRules ai in GameApp.Rules.ShipAIs.Values)
                {
                    if (ai.IsAvailableInCreativeMode)
                    {
                        string name = ai.NameKey?.Text ?? Strings.GetText("Misc/Unknown");
                        // A new choice applies to ships placed or reloaded afterwards; ships
                        // already in the sim keep the AI they were given.
                        if (gui.MenuToggleItem(ToggleButton.Style.Radio, name, _ai == ai) && _ai != ai)
                        {
                            _ai = ai;
                        }
                    }
                }
            }

            gui.MenuToggleItem(ToggleButton.Style.Check, Strings.GetText("CreativeMode/BattleHelper/AutoCamera"), ref _autoCamera);
            gui.Label(Strings.GetText("CreativeMode/BattleHelper/AutoCameraLbl"), QuickWidgetModifiers.XmlFormatting, QuickWidgetModifiers.TextAlignLeft);

            using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28f), QuickWidgetModifiers.AutoWidth))
            {
                gui.Label(Strings.GetText("CreativeMode/BattleHelper/PlayerDistance"), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.TextAlignLeft);
                // Both distances are edited in place and take effect at the next placement or
                // Reset.
                gui.SingleEditField(ref _playerDist, QuickWidgetModifiers.Dock(Halfling.Gui.DockMode.Right), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(100f));
            }

            using (gui.LayoutRegion(LayoutAlgorithms.StretchLeftToRight, QuickWidgetModifiers.DisableAutoHeight, QuickWidgetModifiers.Height(28f), QuickWidgetModifiers.AutoWidth))
            {
                gui.Label(Strings.GetText("CreativeMode/BattleHelper/ShipDistance"), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.TextAlignLeft);
                gui.SingleEditField(ref _shipDist, QuickWidgetModifiers.Dock(Halfling.Gui.DockMode.Right), QuickWidgetModifiers.AutoWidth, QuickWidgetModifiers.MinAutoWidth(100f));
            }
        }

        private void OnAutomateCamera(object sender, EventArgs eventArgs)
        {
            // The hotkey is read on every GUI frame, so it toggles auto camera even while this
            // window is closed.
            if (Inputs.CreativeMode.AutoBattleCamera.WasPressed)
            {
                _autoCamera = !_autoCamera;
            }

            // Framing runs only while the sim is running and both sides have ships, so the camera
            // stays free during setup.
            if (!_autoCamera || _game.Sim.IsPaused.Displayed || _player1Ships.Count == 0 || _player2Ships.Count == 0)
            {
                return;
            }

            BoundCurrentShips();
        }

        /// <summary>
        /// Collects the ships to frame in a hash set, so a ship reached more than once counts once.
        /// It joins their bounding rectangles and moves the camera to the center of the joined
        /// rectangle, zoomed to fit its size.
        /// </summary>
        private void BoundCurrentShips()
        {
            using (var ships = TempHashSet<Ship>.Alloc())
            {
                void _AddShip(Ship ship)
                {
                    // A listed ship counts only while it is still in the sim and significant;
                    // ships that were destroyed or removed drop out of the frame.
                    if (ship.ExistsInSim(_game.Sim) && ship.IsSignificant)
                    {
                        ships.Add(ship);
                        // A ship's current attack target is framed too, which keeps the camera on
                        // a target that is not itself significant.
                        if ((ship.Commands.CurDisplayedCommand as IAttackCommand)?.Target is Ship target && target.ExistsInSim(_game.Sim))
                        {
                            ships.Add(target);
                        }
                    }
                }

                foreach (Ship ship in _game.Sim.Ships.SignificantShips)
                {
                    _AddShip(ship);
                }
                foreach ((_, _, Ship ship) in _player1Ships)
                {
                    _AddShip(ship);
                }
                foreach ((_, _, Ship ship) in _player2Ships)
                {
                    _AddShip(ship);
                }

                if (ships.Count == 0)
                {
                    return;
                }

                // Example: rects spanning x 0 to 100 and x 900 to 1000 join into one spanning 0 to
                // 1000, centered at x = 500 with a width of 1000.
                Rect? bound = null;
                foreach (Ship ship in ships)
                {
                    var shipRect = ship.WorldBoundingCircle.BoundingRect;
                    if (!bound.HasValue)
                    {
                        bound = shipRect;
                    }
                    else
                    {
                        Rect curBound = bound.Value;
                        bound = Rect.BoundRects(ref curBound, ref shipRect);
                    }
                }

                if (bound.HasValue)
                {
                    _game.Sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(bound.Value.Center, null), false);
                    _game.Sim.Camera.ViewController.ZoomToFit(new Vector2(bound.Value.Width, bound.Value.Height), false);
                }
            }
        }

        private void ClearBattlefield()
        {
            using (var shipsToRemove = TempList<Ship>.Alloc())
            {
                // Ships are copied into a pooled temporary list first, so removing them does not
                // change the collection being iterated; bullets are handled the same way below.
                shipsToRemove.AddRange(_game.Sim.Ships);
                foreach (Ship ship in shipsToRemove)
                {
                    _game.Sim.Ships.Remove(ship, true, true);
                }

                using (var bulletsToRemove = TempList<Bullet>.Alloc())
                {
                    bulletsToRemove.AddRange(_game.Sim.Bullets);
                    foreach (Bullet bullet in bulletsToRemove)
                    {
                        _game.Sim.Bullets.Remove(bullet);
                    }
                }
            }
        }

        private void ReAddShips(List<(string, string, Ship)> ships, int playerIndex)
        {
            for (int i = 0; i < ships.Count; i++)
            {
                (string shipName, string path, _) = ships[i];
                // Each ship is loaded fresh from its saved path, with the same arguments as in
                // OnAddShip but the player index given here, which is how Reset-swap changes
                // sides.
                Ship ship = Ship.TryLoad(path, true, playerIndex);
                if (ship != null)
                {
                    _game.Sim.Ships.Add(ship, false, true, false);
                    // The ship joins the member list only after InitShip, so it stacks below the
                    // ships already re-added for its side, in the original order.
                    InitShip(ship, playerIndex, i);
                    var shipList = playerIndex == 0 ? _player1Ships : _player2Ships;
                    shipList.Add((shipName, path, ship));
                }
            }
        }
    }
}
