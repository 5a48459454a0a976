using System;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Rendering;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;

namespace Garvetix.Ships.Crew
{
    /// <summary>
    /// The body of a crew member walking inside a ship, in ship coordinates. Each crew tick its
    /// ship's crew manager calls Update: the soul's job picks the destination, and the body walks
    /// there along a path from the ship's path manager, opening the doors it passes. A destination
    /// outside the ship sends it to an airlock, where it steps out into space as a SpaceCrew.
    /// </summary>
    internal class ShipCrew : ICrewForm, ShipCrewManager.IShipCrewMembers
    {
        /// <summary>
        /// Lets a crew member open a door while it passes and close it again behind itself.
        /// </summary>
        public interface IDoorMembers
        {
            void OpenDoor();
            void CloseDoor();
        }

        /// <summary>
        /// Lets a crew member tell a part that it stepped onto it or off it.
        /// </summary>
        public interface IPartMembers
        {
            void OnCrewEntered(ShipCrew crew);
            void OnCrewLeft(ShipCrew crew);
        }

        /// <summary>
        /// Lets a crew member tell its ship's crew manager that it moved to another cell.
        /// </summary>
        public interface IShipCrewManagerMembers
        {
            void OnCrewCellChanged(ShipCrew crew, IntVector2 oldCell);
        }

        private CrewPath? _path;
        private Destination _pathDestination;
        private bool _hasWaypoint;
        private Door? _openDoor;
        private Time _stunnedUntil = Time.MinValue;
        private int _quadsStartIndex = -1;

        public CrewSoul Soul { get; }

        /// <summary>
        /// Null while the body is on no ship.
        /// </summary>
        public Ship? Ship { get; private set; }

        public SimRoot? Sim => Ship?.Sim;

        public Vector2 Location { get; private set; }

        public Direction Rotation { get; private set; }

        /// <summary>
        /// Walking velocity in ship coordinates, per second.
        /// </summary>
        public Vector2 Velocity { get; private set; }

        public IntVector2 CurrentCell { get; private set; }

        /// <summary>
        /// The part under the crew member, or null when it stands on no part.
        /// </summary>
        public Part? CurrentPart { get; private set; }

        /// <summary>
        /// Where a job shows the crew member instead of where it walks, such as at a station.
        /// </summary>
        public Vector2? OverrideApparentLocation { get; set; }

        public Direction? OverrideApparentRotation { get; set; }

        public Vector2 ApparentLocation => OverrideApparentLocation ?? Location;

        public Direction ApparentRotation => OverrideApparentRotation ?? Rotation;

        /// <summary>
        /// How far the crew member still walks on its path; 0 with no path.
        /// </summary>
        public float RemainingPathLength => _path != null && _path.Crew == this ? _path.RemainingLength + (_hasWaypoint ? Location.DistanceTo(_path.Current) : 0) : 0;

        public bool IsStunned => Sim is { } sim && sim.Clock.Time < _stunnedUntil;

        public Vector2 DetWorldLocation => Ship!.DetTransformPointToWorld(Location);

        public Vector2 WorldVisualLocation => Ship!.TransformPointToWorld(ApparentLocation);

        public ObjectID EnqueueDeterministicID => Ship!.UniqueID;

        public CrewRules Rules => GameApp.Rules.Crew;

        /// <param name="location">Where the crew member stands, in the coordinates of the ship it is
        /// added to (ShipCrewManager.AddCrew).</param>
        public ShipCrew(CrewSoul soul, Vector2 location, Direction rotation = default)
        {
            Soul = soul ?? throw new ArgumentNullException(nameof(soul));
            Location = location;
            Rotation = rotation;
            CurrentCell = Ship.GetCellFromShipLoc(location);
        }

        /// <summary>
        /// Stops the crew member for the given time. A cumulative stun adds to one still running;
        /// otherwise the longer of the two counts.
        /// </summary>
        public void Stun(Time duration, bool cumulative)
        {
            if (Sim is not { } sim)
            {
                return;
            }
            Time now = sim.Clock.Time;
            if (cumulative && _stunnedUntil > now)
            {
                _stunnedUntil += duration;
            }
            else
            {
                _stunnedUntil = Mathx.Max(_stunnedUntil, now + duration);
            }
            Velocity = Vector2.Zero;
        }

        /// <summary>
        /// Moves the crew member straight to a point of its ship, dropping its path.
        /// </summary>
        /// <param name="setVelocity">Counts the jump as one crew tick of walking, for the velocity
        /// it carries into space; otherwise the crew member stands still.</param>
        /// <param name="keepStatus">Keeps a running stun.</param>
        /// <param name="debugThrow">Throws when no part is at the point.</param>
        public void SetLocation(Vector2 location, bool setVelocity, bool keepStatus, bool debugThrow)
        {
            if (Ship is not { } ship)
            {
                throw new InvalidOperationException("The crew member is on no ship.");
            }
            var cell = Ship.GetCellFromShipLoc(location);
            if (debugThrow && ship.Parts[cell, PartRectType.Physical] == null)
            {
                throw new InvalidOperationException($"No part at {location} to put the crew member on.");
            }
            ReleasePath();
            Velocity = setVelocity ? (location - Location) * Rules.CrewUpdatesPerSecond : Vector2.Zero;
            if (!keepStatus)
            {
                _stunnedUntil = Time.MinValue;
            }
            Location = location;
            MoveToCell(cell);
            UpdateCurrentPart();
        }

        /// <summary>
        /// Finds the part under the crew member again, after parts were added or removed there. A
        /// part removed from under it leaves it on no part and on its ship: whoever removed the part
        /// deals with the crew (PartsManager.CrewAction), moves them with it or puts a part back.
        /// </summary>
        public void UpdateCurrentPart()
        {
            if (Ship is not { } ship)
            {
                return;
            }
            var part = ship.Parts[CurrentCell, PartRectType.Physical];
            if (part != CurrentPart)
            {
                SetCurrentPart(part);
                ReleasePath();
            }
        }

        /// <summary>
        /// Takes the crew member off its ship and puts it into space where it stands, with the
        /// ship's velocity there. Returns its new body.
        /// </summary>
        public SpaceCrew ConvertToSpaceCrew()
        {
            if (Ship is not { } ship || ship.Sim is not { } sim)
            {
                throw new InvalidOperationException("The crew member is not on a ship in a simulation.");
            }
            var worldLoc = DetWorldLocation;
            var worldRot = ship.DetTransformRotationToWorld(Rotation);
            var velocity = (Vector2)ship.Physics.Body.GetLinearVelocityFromWorldPoint(worldLoc)
                + ship.DetTransformPointToWorld(Location + Velocity) - worldLoc;
            ship.Crew.RemoveCrew(this, true);

            var spaceCrew = new SpaceCrew(Soul, worldLoc, worldRot);
            Soul.Form = spaceCrew;
            sim.Crew.AddSpaceCrew(spaceCrew, true);
            spaceCrew.Physics.LinearVelocity = velocity;
            return spaceCrew;
        }

        /// <summary>
        /// The ship's renderer moved this crew member's quads.
        /// </summary>
        public void OnNewQuadsStartIndex(int startIndex)
        {
            _quadsStartIndex = startIndex;
        }

        /// <summary>
        /// One crew tick: the soul's job updates the destination, then the crew member walks
        /// towards it, and works there once it has arrived.
        /// </summary>
        public void Update(Time dt)
        {
            if (Ship is not { } ship)
            {
                return;
            }
            Soul.Update();
            // The job may have moved the crew member off this ship.
            if (Ship != ship || Soul.Form != this)
            {
                return;
            }
            if (IsStunned)
            {
                return;
            }

            var dest = Soul.Destination;
            if (!dest.HasDestination)
            {
                ReleasePath();
                Velocity = Vector2.Zero;
                return;
            }

            if (dest.Part is { } destPart && destPart.Ship == ship)
            {
                bool arrived = WalkTowards(dest, dt);
                WriteQuads();
                if (arrived)
                {
                    Soul.OnArrived(dt);
                }
                return;
            }

            // The destination lies outside this ship: out through the nearest airlock.
            var airlock = CurrentPart != null ? Airlock.GetNearestOnShip(ship, DetWorldLocation, CurrentPart, CurrentCell) : null;
            if (airlock == null)
            {
                ReleasePath();
                Velocity = Vector2.Zero;
                return;
            }
            bool atAirlock = WalkTowards(new Destination(airlock.Part, airlock.LocalEnterExitPoint), dt);
            WriteQuads();
            if (atAirlock)
            {
                airlock.OnCrewLeave();
                ConvertToSpaceCrew();
            }
        }

        /// <summary>
        /// Walks one tick towards the destination on this ship. Returns true once the crew member is
        /// there.
        /// </summary>
        private bool WalkTowards(Destination dest, Time dt)
        {
            // A path released by the path manager (a fire or a part in its way) is found again.
            if (_path == null || _path.Crew != this || !_pathDestination.Equals(dest))
            {
                ReleasePath();
                if (IsAt(dest))
                {
                    Velocity = Vector2.Zero;
                    return true;
                }
                var path = Ship!.Paths.FindPath(CurrentCell, dest, true);
                if (path == null)
                {
                    Velocity = Vector2.Zero;
                    return false;
                }
                path.Crew = this;
                path.Reset();
                Ship.Paths.RegisterPath(path);
                _path = path;
                _pathDestination = dest;
                _hasWaypoint = path.MoveNext();
            }

            float factor = CurrentPart?.GetCrewSpeedFactor(0f, GetTravelDirection(), Ship!.Fires.HasFireAt(CurrentCell)) ?? 1f;
            float distance = Rules.BaseSpeed * Mathx.Max(factor, 0.05f) * (float)dt;
            var start = Location;
            while (_hasWaypoint && distance > 0)
            {
                var waypoint = _path.Current;
                float toWaypoint = Location.DistanceTo(waypoint);
                if (toWaypoint > distance)
                {
                    var step = (waypoint - Location) * (distance / toWaypoint);
                    Rotation = new Direction(MathF.Atan2(step.Y, step.X));
                    Location += step;
                    distance = 0;
                }
                else
                {
                    Location = waypoint;
                    distance -= toWaypoint;
                    _hasWaypoint = _path.MoveNext();
                }
                MoveToCell(Ship.GetCellFromShipLoc(Location));
            }
            Velocity = (Location - start) / Mathx.Max((float)dt, 1e-6f);

            if (!_hasWaypoint)
            {
                ReleasePath();
                if (dest.Rotation is { } rotation)
                {
                    Rotation = rotation;
                }
                return true;
            }
            return false;
        }

        private bool IsAt(Destination dest)
        {
            if (dest.SpecificPoint is { } point)
            {
                return Location.DistanceSquaredTo(point) < 1e-4f;
            }
            return dest.Part != null && dest.Part.PhysicalRect.Contains(CurrentCell);
        }

        private TravelDirection GetTravelDirection()
        {
            if (!_hasWaypoint || _path == null)
            {
                return TravelDirection.None;
            }
            var delta = _path.Current - Location;
            if (Mathx.Abs(delta.X) >= Mathx.Abs(delta.Y))
            {
                return delta.X < 0 ? TravelDirection.Left : TravelDirection.Right;
            }
            return delta.Y < 0 ? TravelDirection.Up : TravelDirection.Down;
        }

        private void MoveToCell(IntVector2 cell)
        {
            if (cell == CurrentCell)
            {
                return;
            }
            var oldCell = CurrentCell;
            CurrentCell = cell;
            CloseOpenDoor();
            // Stepping over an edge that holds a door opens it until the next step.
            if (Ship is { } ship)
            {
                var delta = cell - oldCell;
                if (Mathx.Abs(delta.X) + Mathx.Abs(delta.Y) == 1)
                {
                    var doorLoc = DoorLocation.BetweenRectAndCell(new IntRect(oldCell, IntVector2.One), cell);
                    if (ship.Doors[doorLoc] is { } door)
                    {
                        ((IDoorMembers)door).OpenDoor();
                        _openDoor = door;
                    }
                }
                ((IShipCrewManagerMembers)ship.Crew).OnCrewCellChanged(this, oldCell);
                var part = ship.Parts[cell, PartRectType.Physical];
                if (part != CurrentPart)
                {
                    SetCurrentPart(part);
                }
            }
        }

        private void SetCurrentPart(Part? part)
        {
            if (CurrentPart != null)
            {
                ((IPartMembers)CurrentPart).OnCrewLeft(this);
            }
            CurrentPart = part;
            if (part != null)
            {
                ((IPartMembers)part).OnCrewEntered(this);
            }
        }

        private void CloseOpenDoor()
        {
            if (_openDoor != null)
            {
                // A door removed meanwhile no longer counts its opens.
                if (_openDoor.Ship == Ship)
                {
                    ((IDoorMembers)_openDoor).CloseDoor();
                }
                _openDoor = null;
            }
        }

        private void ReleasePath()
        {
            if (_path != null)
            {
                if (_path.Crew == this)
                {
                    Ship?.Paths.ReleasePath(_path, true);
                }
                _path = null;
            }
            _hasWaypoint = false;
            _pathDestination = default;
        }

        /// <summary>
        /// Writes the crew member's quads: where it is drawn, and its role's colour.
        /// </summary>
        private void WriteQuads()
        {
            if (Ship is not { } ship || _quadsStartIndex < 0)
            {
                return;
            }
            var renderer = ship.Renderer;
            var color = Soul.Role?.Color.Displayed ?? Color.White;
            float r = Rules.Radius;
            var loc = ApparentLocation;
            var right = ApparentRotation.Vector * r;
            var down = new Vector2(-right.Y, right.X);
            for (int i = 0; i < 2; i++)
            {
                var quad = renderer.CrewQuadsStatic[_quadsStartIndex + i];
                quad.V1.Color = quad.V2.Color = quad.V3.Color = quad.V4.Color = color;
                renderer.CrewQuadsStatic[_quadsStartIndex + i] = quad;

                var dyn = renderer.CrewQuadsDynamic[_quadsStartIndex + i];
                dyn.V1.Location = loc - right - down;
                dyn.V2.Location = loc + right - down;
                dyn.V3.Location = loc - right + down;
                dyn.V4.Location = loc + right + down;
                renderer.CrewQuadsDynamic[_quadsStartIndex + i] = dyn;
            }
        }

        /// <summary>
        /// Redraws the crew member, for a change of its role's colour or of where it stands.
        /// </summary>
        public void RefreshGraphics() => WriteQuads();

        Ship? ShipCrewManager.IShipCrewMembers.Ship
        {
            set
            {
                if (value == Ship)
                {
                    return;
                }
                if (Ship is { } oldShip)
                {
                    ReleasePath();
                    CloseOpenDoor();
                    SetCurrentPart(null);
                    if (_quadsStartIndex >= 0)
                    {
                        oldShip.Renderer.ReleaseCrewQuads(_quadsStartIndex);
                        _quadsStartIndex = -1;
                    }
                }
                Ship = value;
                if (value != null)
                {
                    CurrentCell = Ship.GetCellFromShipLoc(Location);
                    SetCurrentPart(value.Parts[CurrentCell, PartRectType.Physical]);
                    _quadsStartIndex = value.Renderer.AllocCrewQuads(this);
                    WriteQuads();
                }
            }
        }
    }
}
