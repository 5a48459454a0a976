/*
 * Keeps a toggle equal to whether a door stands between the part and one neighbouring cell,
 * updated by door add and remove notifications instead of polling. On attach the current state is
 * read and only the handler for the opposite change is registered. Each handler flips the toggle
 * and swaps itself for the other one. Detaching uses the toggle to know which single handler to
 * drop.
 */
using Garvetix.Data;
using Garvetix.Ships.Doors;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using System;

namespace Garvetix.Ships.Parts.Logic
{
    /// <summary>
    /// A toggle will trigger if there is a door in the cell adjacent to the parts location.
    /// The rotation of the part, flip x, and the cell offset are used to determine the rotated
    /// location of the adjacent cell.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), ReflectivePortableHashing(Explicit = true)]
    [SerialDerivedType(TypeName = "DoorPresenceToggle")]
    class DoorPresenceToggleRules : PartComponentRules
    {
        /// <summary>
        /// Offset of the neighbouring cell in the part's own unrotated frame; GetDoorLocation maps
        /// it into ship cells.
        /// </summary>
        [Serialize, PortableHash]
        public IntVector2 AdjacentCell;
        public override PartComponent CreateComponent()
        {
            return new DoorPresenceToggle(this);
        }
    }

    class DoorPresenceToggle : PartComponent, IPartComponentToggle
    {
        public event EventHandler<EventArgs> ToggleChanged;

        public DoorPresenceToggleRules Rules { get; }

        private bool p_isToggleOn = false;
        public bool IsToggleOn
        {
            get => p_isToggleOn;
            private set
            {
                if (value != p_isToggleOn)
                {
                    p_isToggleOn = value;
                    ToggleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        bool IPartComponentToggle.IsToggleOnAnticipated 
            => IsToggleOn;

        public DoorPresenceToggle(DoorPresenceToggleRules rules)
            : base(rules)
        {
            Rules = rules;
        }

        protected sealed override void OnPartAttached()
        {
            DoorLocation doorLocation = GetDoorLocation();
            if (Ship.Doors.HasDoorAt(doorLocation, null))
            {
                IsToggleOn = true;
                Ship.Doors.RegisterDoorRemoveHandler(doorLocation, OnDoorRemoved);
            }
            else
            {
                IsToggleOn = false;
                Ship.Doors.RegisterDoorAddHandler(doorLocation, OnDoorAdded);
            }
        }

        /// <summary>
        /// The toggle mirrors which handler is registered, so it selects the one to remove. The
        /// door location is recomputed here and must match the one used on attach.
        /// </summary>
        protected sealed override void OnPartDetaching()
        {
            DoorLocation doorLocation = GetDoorLocation();
            if (IsToggleOn)
            {
                IsToggleOn = false;
                Ship.Doors.UnregisterDoorRemoveHandler(doorLocation, OnDoorRemoved);
            }
            else
            {
                Ship.Doors.UnregisterDoorAddHandler(doorLocation, OnDoorAdded);
            }
        }

        /// <summary>
        /// Swapping handlers keeps one registration per location at a time, matching the new toggle
        /// state.
        /// </summary>
        private void OnDoorAdded(Door obj)
        {
            IsToggleOn = true;
            DoorLocation doorLocation = GetDoorLocation();
            Ship.Doors.UnregisterDoorAddHandler(doorLocation, OnDoorAdded);
            Ship.Doors.RegisterDoorRemoveHandler(doorLocation, OnDoorRemoved);
        }

        private void OnDoorRemoved(Door obj)
        {
            IsToggleOn = false;
            DoorLocation doorLocation = GetDoorLocation();
            Ship.Doors.UnregisterDoorRemoveHandler(doorLocation, OnDoorRemoved);
            Ship.Doors.RegisterDoorAddHandler(doorLocation, OnDoorAdded);
        }

        /// <summary>
        /// Maps AdjacentCell through the part's location, rotation and horizontal flip into a ship
        /// cell. It then takes the door location on the boundary between the part's rect and that
        /// cell.
        /// </summary>
        private DoorLocation GetDoorLocation()
        {
            IntVector2 absoluteCell = Part.Rules.GetShipRelativeCell(Rules.AdjacentCell, Part.Location, Part.Rotation, Part.FlipX);
            return DoorLocation.BetweenRectAndCell(Part.Rect, absoluteCell);
        }
    }
}
