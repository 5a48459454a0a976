using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Simulation.Cameras;
using Halfling.Geometry;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Simulation
{
    partial class PlayerInputHandler
    {
        /// <summary>
        /// Turns a point stored relative to the camera (in the selection rectangle's frame of
        /// reference) back into world coordinates.
        /// </summary>
        Vector2 TransformWorldPointFromCamRel(Vector2 camRelPoint)
        {
            Vector2 frPoint = _prevFRViewLoc + camRelPoint;
            return Sim.Camera.ViewController.FrameOfReference?.SelectionRectFrameOfReference.TransformPointToWorld(frPoint) ?? frPoint;
        }

        Vector2 TransformWorldPointToCamRel(Vector2 worldPoint)
        {
            Vector2 frPoint = Sim.Camera.ViewController.FrameOfReference?.SelectionRectFrameOfReference.TransformPointFromWorld(worldPoint) ?? worldPoint;
            return frPoint - _prevFRViewLoc;
        }

        /// <summary>
        /// Tracks the selection rectangle (a point at the cursor until the selection button is
        /// pressed, then dragged from the press point) and, when the button is released, selects
        /// what it covers, or in focus mode focuses the camera on it.
        /// </summary>
        void InputSelectShipsAndParts(bool appendMode, bool focusMode, PartInputMode partsMode)
        {
            // The stored corners are relative to the camera, so the camera's movement since the
            // last frame is taken back out of the start: it stays where it was in the frame.
            Vector2 frViewLoc = Sim.Camera.ViewController.SelectionRectFRLocation;
            if (_camRelSelectionStart != null)
                _camRelSelectionStart = _camRelSelectionStart.Value + (_prevFRViewLoc - frViewLoc);
            _prevFRViewLoc = frViewLoc;

            Vector2 camRelMouse = TransformWorldPointToCamRel(Sim.WorldMouseLoc);
            if (Inputs.Game.Selection.WasPressed)
            {
                _pressedToSelect = true;
                _camRelSelectionStart = camRelMouse;
            }
            else if (!_pressedToSelect || _camRelSelectionStart == null)
                _camRelSelectionStart = camRelMouse;
            _camRelSelectionEnd = camRelMouse;

            if (_pressedToSelect && !Inputs.Game.Selection)
            {
                _pressedToSelect = false;
                if (Inputs.Game.Selection.WasReleased)
                {
                    if (focusMode)
                        FocusOnSelectionRect(appendMode);
                    else
                        SelectInSelectionRect(appendMode, partsMode);
                }
                _camRelSelectionStart = camRelMouse;
            }
        }

        void SelectInSelectionRect(bool appendMode, PartInputMode partsMode)
        {
            using (var ships = TempList<Ship>.Alloc())
            using (var parts = TempList<Part>.Alloc())
            {
                GetShipsInSelectionRect(ships, onlySelectable: true, preferLocalPlayerShips: true);

                // Parts are picked from every ship in the rectangle when parts mode is on, and
                // otherwise only from the one selected ship when it is the only ship there.
                if (partsMode == PartInputMode.On)
                {
                    using (var anyShips = TempList<Ship>.Alloc())
                    {
                        GetShipsInSelectionRect(anyShips);
                        foreach (var ship in anyShips)
                            GetPartsInSelectionRect(ship, parts);
                    }
                }
                else if (partsMode == PartInputMode.SelectedShipOnly)
                {
                    var selectedShip = GetSingleSelectedShip(true);
                    if (selectedShip != null && ships.Count == 1 && ships[0] == selectedShip)
                        GetPartsInSelectionRect(selectedShip, parts);
                }

                if (parts.Count > 0)
                {
                    // A double click adds the ship's parts of the same type and rotation, a
                    // triple click those of the same type in any rotation.
                    if (parts.Count == 1 && (Inputs.Game.SelectSameTypedPartsIgnoreRotation.WasReleased || Inputs.Game.SelectSameTypedParts.WasReleased))
                    {
                        var clickedPart = parts[0];
                        bool ignoreRotation = Inputs.Game.SelectSameTypedPartsIgnoreRotation.WasReleased;
                        parts.Clear();
                        parts.AddRange(clickedPart.Ship.Parts.GetPartsMatchingSelection(clickedPart, ignoreRotation, true)
                            .Where(p => p.IsWithinSightOfLocalPlayer));
                    }
                    // Appending parts that are all selected already deselects them.
                    if (appendMode && parts.All(IsPartSelected))
                        DeselectParts(parts, true);
                    else
                    {
                        if (!appendMode)
                            ClearSelectedParts();
                        SelectParts(parts, true);
                    }
                }
                else if (ships.Count > 0)
                {
                    // Ship and part selection do not mix: selecting ships drops the parts.
                    ClearSelectedParts();
                    if (appendMode && ships.All(IsShipSelected))
                        DeselectShips(ships);
                    else
                    {
                        if (!appendMode)
                            ClearSelectedShips();
                        SelectShips(ships, true);
                    }
                }
                else if (!appendMode)
                {
                    // A click on empty space drops the parts, and the ships only when the setting
                    // allows deselecting them.
                    ClearSelectedParts();
                    if (Settings.AllowShipDeselection)
                        ClearSelectedShips();
                }
            }
        }

        /// <summary>
        /// Focus mode: the camera follows the ship clicked (or the parts clicked, when it already
        /// follows their ship or sits inside it), the ships in the rectangle, or moves to the
        /// point clicked.
        /// </summary>
        void FocusOnSelectionRect(bool appendMode)
        {
            var viewController = Sim.Camera.ViewController;
            using (var ships = TempList<Ship>.Alloc())
            {
                GetShipsInSelectionRect(ships, preferSignificantShips: true);
                if (ships.Count == 1)
                {
                    var ship = ships[0];
                    Vector2 cameraWorldLoc = Sim.Camera.WorldLocation;
                    if (viewController.FrameOfReference == ship || ship.WorldBoundingCircle.Contains(ref cameraWorldLoc))
                    {
                        using (var parts = TempList<Part>.Alloc())
                        {
                            GetPartsInSelectionRect(ship, parts);
                            if (parts.Count > 0)
                            {
                                viewController.FocusOn(parts, appendMode, playSound: true);
                                viewController.SetFrameOfReference(ship);
                                return;
                            }
                        }
                    }
                    viewController.FocusOn(ship, appendMode, playSound: true, setFrameOfReference: true);
                }
                else if (ships.Count > 1)
                    viewController.FocusOn(ships, appendMode, playSound: true);
                else
                {
                    var point = new FixedPointFocusTarget(viewController.FRMouseLoc, viewController.FrameOfReference, viewController);
                    viewController.FocusOn(point, false, playSound: true, cancelOnArrival: true);
                }
            }
        }

        /// <summary>
        /// Adds the ships whose parts overlap the world rectangle, optionally only those within the
        /// local player's sight and those meeting a condition.
        /// </summary>
        public void GetShipsInRect(RotRect worldRect, ICollection<Ship> found, bool inSightOnly = false, Predicate<Ship> condition = null)
        {
            if (found == null)
                throw new ArgumentNullException(nameof(found));
            Sim.Ships.FindIntersectingWith(worldRect, found, false,
                ship => (!inSightOnly || ship.IsWithinSightOfLocalPlayer) && (condition == null || condition(ship)));
        }

        /// <summary>
        /// The ship in the local player's sight under the cursor (and meeting the condition, when
        /// one is given), or null.
        /// </summary>
        public Ship GetShipUnderCursor(Predicate<Ship> condition = null)
        {
            return Sim.Ships.FindUnderPoint(Sim.WorldMouseLoc, ship => ship.IsWithinSightOfLocalPlayer && (condition == null || condition(ship)));
        }
    }
}
