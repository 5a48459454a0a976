using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Crew
{
    /// <summary>
    /// A ship's crew. Assigned holds the crew members whose home is the ship, wherever they are;
    /// OnShip holds the bodies walking inside it, which may include visitors from other ships. A
    /// crew member assigned here is given one of the ship's crew sources with room. Each crew tick
    /// the bodies on board move and work.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    internal class ShipCrewManager : PermanentShipComponent, ShipCrew.IShipCrewManagerMembers
    {
        /// <summary>
        /// Lets the manager set the home ship of a crew member it takes or lets go.
        /// </summary>
        public interface ICrewSoulMembers
        {
            Ship? HomeShip { set; }
        }

        /// <summary>
        /// Lets the manager put a body on its ship or take it off.
        /// </summary>
        public interface IShipCrewMembers
        {
            Ship? Ship { set; }
        }

        private static readonly IReadOnlyList<ShipCrew> s_noCrew = Array.Empty<ShipCrew>();

        private readonly List<CrewSoul> _assigned = new List<CrewSoul>();
        private readonly List<ShipCrew> _onShip = new List<ShipCrew>();
        private readonly Dictionary<IntVector2, List<ShipCrew>> _crewByCell = new Dictionary<IntVector2, List<ShipCrew>>();
        private readonly List<CrewSoul> _offShipAssigned = new List<CrewSoul>();
        private readonly List<ShipCrew> _onShipUnassigned = new List<ShipCrew>();
        private bool _listsDirty;
        private float _accumulatedTicks;

        public event EventHandler<EventArgs>? CrewAssigned;
        public event EventHandler<EventArgs>? CrewUnassigned;

        public CrewRules Rules => GameApp.Rules.Crew;

        /// <summary>
        /// The crew members whose home is this ship, in the order they joined.
        /// </summary>
        public IReadOnlyList<CrewSoul> Assigned => _assigned;

        /// <summary>
        /// The bodies inside this ship, in the order they came aboard.
        /// </summary>
        public IReadOnlyList<ShipCrew> OnShip => _onShip;

        /// <summary>
        /// This ship's crew members who are not aboard it: in space or on another ship.
        /// </summary>
        public IReadOnlyList<CrewSoul> OffShipAssigned
        {
            get
            {
                RefreshLists();
                return _offShipAssigned;
            }
        }

        /// <summary>
        /// Bodies aboard this ship whose home is elsewhere, or nowhere.
        /// </summary>
        public IReadOnlyList<ShipCrew> OnShipUnassigned
        {
            get
            {
                RefreshLists();
                return _onShipUnassigned;
            }
        }

        /// <summary>
        /// Crew members of this ship who died and have not been replaced, for repairs to hire back.
        /// </summary>
        [Serialize(Optional = true)]
        public int KilledCrew { get; set; }

        /// <summary>
        /// Crew capacity of the ship's finished parts.
        /// </summary>
        public int TotalCrewCapacity
        {
            get
            {
                int capacity = Ship.Parts.TotalCrewCapacity;
                foreach (var source in CrewSource.GetAllOnShip(Ship))
                {
                    if (source.Part.IsUnderConstruction)
                    {
                        capacity -= source.Rules.Crew;
                    }
                }
                return capacity;
            }
        }

        public int RemainingCrewCapacity => TotalCrewCapacity - _assigned.Count;

        /// <summary>
        /// Room left counting the parts still under construction as well.
        /// </summary>
        public int RemainingCrewCapacityWithConstruction => Ship.Parts.TotalCrewCapacity - _assigned.Count;

        public int TotalMoneyValue => _assigned.Count * Rules.CostPerCrew;

        public ShipCrewManager(Ship ship)
            : base(ship)
        {
            ship.Components.Add(this);
            FixedUpdatingEnabled = false;
        }

        /// <summary>
        /// Makes this ship the crew member's home: it joins Assigned, takes a crew source of this
        /// ship with room unless it has one here, and drops a job of another ship.
        /// </summary>
        public void AssignCrew(CrewSoul soul)
        {
            if (soul == null)
            {
                throw new ArgumentNullException(nameof(soul));
            }
            if (soul.HomeShip == Ship)
            {
                return;
            }
            if (soul.HomeShip != null)
            {
                throw new InvalidOperationException("The crew member is assigned to another ship.");
            }
            if (soul.Job != null && soul.Job.Ship != Ship)
            {
                soul.Job.UnassignCrew(soul);
            }
            _assigned.Add(soul);
            ((ICrewSoulMembers)soul).HomeShip = Ship;
            if (soul.CrewSource?.Ship != Ship)
            {
                soul.CrewSource?.UnassignCrew(soul);
                foreach (var source in CrewSource.GetAllOnShip(Ship))
                {
                    if (source.RemainingCapacity > 0)
                    {
                        source.AssignCrew(soul);
                        break;
                    }
                }
            }
            if (Ship.Roles.Count > 0 && Ship.Roles.GetRoleByID(soul.RoleID) == null)
            {
                soul.RoleID = Ship.Roles.DefaultRole.ID;
            }
            _listsDirty = true;
            CrewAssigned?.Invoke(soul, EventArgs.Empty);
        }

        /// <summary>
        /// The crew member no longer belongs to this ship: it leaves its job and crew source here
        /// and becomes homeless.
        /// </summary>
        /// <param name="moveHome">Sends it off this ship if it is aboard, to look for a new home;
        /// otherwise it stays where it is.</param>
        /// <param name="fromMultiplayer">A player's input asked for it, which counts as a change of
        /// the ship to save.</param>
        public void UnassignCrew(CrewSoul soul, bool moveHome = true, bool fromMultiplayer = false)
        {
            if (soul == null)
            {
                throw new ArgumentNullException(nameof(soul));
            }
            if (!_assigned.Remove(soul))
            {
                return;
            }
            if (soul.Job?.Ship == Ship)
            {
                soul.Job.UnassignCrew(soul);
            }
            if (soul.CrewSource?.Ship == Ship)
            {
                soul.CrewSource.UnassignCrew(soul);
            }
            ((ICrewSoulMembers)soul).HomeShip = null;
            if (moveHome && soul.ShipCrew?.Ship == Ship)
            {
                soul.Destination = default;
            }
            if (fromMultiplayer)
            {
                Ship.Metadata.HasUnsavedChanges = true;
            }
            _listsDirty = true;
            CrewUnassigned?.Invoke(soul, EventArgs.Empty);
        }

        /// <summary>
        /// Puts a body aboard this ship, where it stands in ship coordinates.
        /// </summary>
        public void AddCrew(ShipCrew crew)
        {
            if (crew == null)
            {
                throw new ArgumentNullException(nameof(crew));
            }
            if (crew.Ship != null)
            {
                throw new InvalidOperationException("The crew member is already on a ship.");
            }
            _onShip.Add(crew);
            ((IShipCrewMembers)crew).Ship = Ship;
            AddToCell(crew, crew.CurrentCell);
            crew.Soul.Form = crew;
            MarkListsDirty(crew.Soul);
            FixedUpdatingEnabled = true;
        }

        /// <summary>
        /// Takes a body off this ship.
        /// </summary>
        /// <param name="discard">The body is done with (the crew member leaves it or dies), so its
        /// soul is told it has none; otherwise it is only moving to another ship.</param>
        public void RemoveCrew(ShipCrew crew, bool discard)
        {
            if (crew == null)
            {
                throw new ArgumentNullException(nameof(crew));
            }
            if (crew.Ship != Ship || !_onShip.Remove(crew))
            {
                throw new InvalidOperationException("The crew member is not on this ship.");
            }
            RemoveFromCell(crew, crew.CurrentCell);
            ((IShipCrewMembers)crew).Ship = null;
            if (discard && crew.Soul.Form == crew)
            {
                crew.Soul.Form = null;
            }
            MarkListsDirty(crew.Soul);
            FixedUpdatingEnabled = _onShip.Count > 0;
        }

        public IReadOnlyList<ShipCrew> GetCrewAt(IntVector2 cell)
        {
            return _crewByCell.TryGetValue(cell, out var list) ? list : s_noCrew;
        }

        public IReadOnlyList<ShipCrew> GetCrewAt(int x, int y) => GetCrewAt(new IntVector2(x, y));

        public IEnumerable<ShipCrew> GetCrewAt(IntRect rect)
        {
            foreach (var cell in rect)
            {
                if (_crewByCell.TryGetValue(cell, out var list))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        yield return list[i];
                    }
                }
            }
        }

        /// <summary>
        /// Makes new crew members, or gives the souls handed over new bodies, at random points of
        /// random parts crew can walk on, and assigns them to this ship.
        /// </summary>
        public void CreateCrewsAtRandomParts(int count, Queue<CrewSoul>? souls = null)
        {
            using var parts = TempList<Part>.Alloc();
            for (int i = 0; i < Ship.Parts.Count; i++)
            {
                var part = Ship.Parts[i];
                if (part.Rules.CrewSpeedFactor.IsNonZero && !part.IsDestroyed)
                {
                    parts.Add(part);
                }
            }
            if (parts.Count == 0)
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                var part = parts[Rand.Int32(0, parts.Count - 1)];
                var rect = ((Rect)part.PhysicalRect).Inflate(-0.25f, -0.25f);
                CreateCrew(souls, Rand.PointInside(rect), null);
            }
        }

        /// <summary>
        /// Makes new crew members, or gives the souls handed over new bodies, at the crew source's
        /// idle spot, assigned to it and to this ship.
        /// </summary>
        public void CreateCrewsAtSource(CrewSource source, int count, Queue<CrewSoul>? souls = null)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            for (int i = 0; i < count && source.RemainingCapacity > 0; i++)
            {
                CreateCrew(souls, source.GetIdleLocation(), source);
            }
        }

        /// <summary>
        /// Hires crew into every crew source with room, and lets go at random of crew beyond the
        /// ship's capacity.
        /// </summary>
        public void AdjustCrewPopulation()
        {
            foreach (var source in new List<CrewSource>(CrewSource.GetAllOnShip(Ship)))
            {
                if (!source.Part.IsUnderConstruction && source.RemainingCapacity > 0 && RemainingCrewCapacity > 0)
                {
                    CreateCrewsAtSource(source, Mathx.Min(source.RemainingCapacity, RemainingCrewCapacity));
                }
            }
            if (RemainingCrewCapacity < 0)
            {
                DeleteRandomAssigned(-RemainingCrewCapacity);
            }
        }

        public void DeleteAllAssigned()
        {
            while (_assigned.Count > 0)
            {
                _assigned[^1].Delete();
            }
        }

        public void DeleteRandomAssigned(int count)
        {
            for (int i = 0; i < count && _assigned.Count > 0; i++)
            {
                _assigned[Rand.Int32(0, _assigned.Count - 1)].Delete();
            }
        }

        /// <summary>
        /// Gives crew whose role was removed their crew source's role, or the default role.
        /// </summary>
        public void FixCrewWithNoRoles()
        {
            foreach (var soul in _assigned)
            {
                if (Ship.Roles.GetRoleByID(soul.RoleID) == null)
                {
                    soul.RoleID = soul.CrewSource is { } source && Ship.Roles.GetRoleByID(source.RoleID) != null
                        ? source.RoleID
                        : Ship.Roles.DefaultRole.ID;
                }
            }
        }

        /// <summary>
        /// Redraws the bodies aboard whose crew have the role, after its colour changed.
        /// </summary>
        public void RefreshCrewGraphicsWithRole(Role role)
        {
            if (role == null)
            {
                throw new ArgumentNullException(nameof(role));
            }
            for (int i = 0; i < _onShip.Count; i++)
            {
                if (_onShip[i].Soul.Role == role)
                {
                    _onShip[i].RefreshGraphics();
                }
            }
        }

        public void GetIntegrityHash(IntegrityHash iHash)
        {
            _assigned.Count.GetIntegrityHash(iHash);
            KilledCrew.GetIntegrityHash(iHash);
            _onShip.Count.GetIntegrityHash(iHash);
            for (int i = 0; i < _onShip.Count; i++)
            {
                _onShip[i].Location.GetIntegrityHash(iHash);
            }
        }

        public void WriteTo(GenericSerialWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            writer.ReflectiveWrite(this);
            writer.WriteToPath("Assigned", _assigned.ToArray());
            var souls = new CrewSoul[_onShip.Count];
            var locations = new Vector2[_onShip.Count];
            for (int i = 0; i < _onShip.Count; i++)
            {
                souls[i] = _onShip[i].Soul;
                locations[i] = _onShip[i].Location;
            }
            writer.WriteToPath("OnShipSouls", souls);
            writer.WriteToPath("OnShipLocations", locations);
        }

        /// <summary>
        /// Restores the crew; crew sources and jobs take their crew back when they are read.
        /// </summary>
        public void ReadFrom(GenericSerialReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            reader.ReflectiveRead(this);
            if (reader.HasValueAt("Assigned"))
            {
                foreach (var soul in reader.ReadFromPath<CrewSoul[]>("Assigned"))
                {
                    if (soul != null && !_assigned.Contains(soul))
                    {
                        _assigned.Add(soul);
                        ((ICrewSoulMembers)soul).HomeShip = Ship;
                    }
                }
            }
            if (reader.HasValueAt("OnShipSouls"))
            {
                var souls = reader.ReadFromPath<CrewSoul[]>("OnShipSouls");
                var locations = reader.ReadFromPath<Vector2[]>("OnShipLocations");
                for (int i = 0; i < souls.Length && i < locations.Length; i++)
                {
                    if (souls[i] != null)
                    {
                        AddCrew(new ShipCrew(souls[i], locations[i]));
                    }
                }
            }
            _listsDirty = true;
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            _accumulatedTicks += Rules.CrewUpdatesPerSecond * (float)fixedUpdater.Interval;
            if (_accumulatedTicks < 1f)
            {
                return;
            }
            var dt = (Time)(1f / Rules.CrewUpdatesPerSecond);
            using var crew = TempList<ShipCrew>.Alloc();
            while (_accumulatedTicks >= 1f)
            {
                _accumulatedTicks -= 1f;
                crew.Clear();
                crew.AddRange(_onShip);
                for (int i = 0; i < crew.Count; i++)
                {
                    // A body an earlier crew member's work took off the ship is skipped.
                    if (crew[i].Ship == Ship)
                    {
                        crew[i].Update(dt);
                    }
                }
            }
        }

        private void CreateCrew(Queue<CrewSoul>? souls, Vector2 location, CrewSource? source)
        {
            CrewSoul soul;
            if (souls != null && souls.Count > 0)
            {
                soul = souls.Dequeue();
                soul.PlayerIndex = Ship.Metadata.PlayerIndex;
            }
            else
            {
                uint seed = CrewSoul.CreateAppearanceSeed(Rand.UInt32(), Rand.UInt32(), Rand.UInt32());
                soul = new CrewSoul(null, seed, Ship.Roles.Count > 0 ? Ship.Roles.DefaultRole.ID : 0, Ship.Metadata.PlayerIndex);
            }
            source?.AssignCrew(soul);
            AssignCrew(soul);
            AddCrew(new ShipCrew(soul, location));
        }

        private void AddToCell(ShipCrew crew, IntVector2 cell)
        {
            if (!_crewByCell.TryGetValue(cell, out var list))
            {
                _crewByCell.Add(cell, list = new List<ShipCrew>());
            }
            list.Add(crew);
        }

        private void RemoveFromCell(ShipCrew crew, IntVector2 cell)
        {
            if (_crewByCell.TryGetValue(cell, out var list))
            {
                list.Remove(crew);
                if (list.Count == 0)
                {
                    _crewByCell.Remove(cell);
                }
            }
        }

        /// <summary>
        /// A body moved or left, so this ship's lists, and those of the soul's home ship, are
        /// built again when next read.
        /// </summary>
        private void MarkListsDirty(CrewSoul soul)
        {
            _listsDirty = true;
            if (soul.HomeShip is { } home && home != Ship)
            {
                home.Crew._listsDirty = true;
            }
        }

        private void RefreshLists()
        {
            if (!_listsDirty)
            {
                return;
            }
            _listsDirty = false;
            _offShipAssigned.Clear();
            foreach (var soul in _assigned)
            {
                if (soul.ShipCrew?.Ship != Ship)
                {
                    _offShipAssigned.Add(soul);
                }
            }
            _onShipUnassigned.Clear();
            foreach (var crew in _onShip)
            {
                if (crew.Soul.HomeShip != Ship)
                {
                    _onShipUnassigned.Add(crew);
                }
            }
        }

        void ShipCrew.IShipCrewManagerMembers.OnCrewCellChanged(ShipCrew crew, IntVector2 oldCell)
        {
            RemoveFromCell(crew, oldCell);
            AddToCell(crew, crew.CurrentCell);
        }
    }
}
