using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Garvetix.Simulation.Stasis;

[ReflectiveSerialization(Explicit = true)]
[SerialBaseType, TrackMultipleReferences]
internal abstract class StasisSpawner : IGenericSerializable
{
    [Serialize]
    public Vector2 Location
    {
        get => p_location;
        set
        {
            // NaN coordinates and unchanged values are ignored, so listeners only hear real moves.
            if (!value.Equals(ref p_location) && !float.IsNaN(value.X) && !float.IsNaN(value.Y))
            {
                Vector2 oldLoc = p_location;
                p_location = value;
                if (Node != null)
                    Node.Location = value;
                // Listeners get the previous location as well as the new one.
                LocationChanged?.Invoke(this, oldLoc, value);
            }
        }
    }
    [Serialize(Optional = true)]
    public Direction Direction
    {
        get => p_direction;
        set
        {
            p_direction = value;
            if (Node != null)
                Node.Rotation = value;
        }
    }
    private Vector2 p_location;
    private Direction p_direction;
    public event Action<StasisSpawner, Vector2/*old location*/, Vector2/*new location*/>? LocationChanged;

    [Serialize]
    public ObjectID ReservedObjectID { get; set; }
    public virtual int SpawnSortOrder => 0;
    public virtual string? ObjectName => null;
    public virtual int? ObjectTier => null;
    public virtual int ObjectFame => 0;
    public virtual int ObjectMaxFame => 0;
    public virtual int ObjectAllegiance => -1;
    public virtual bool SupportsPreloading => false;
    /// <summary>
    /// Only meaningful when SupportsPreloading is true; callers must check that first.
    /// </summary>
    public virtual bool IsPreloaded => throw new NotSupportedException();
    public virtual bool EnableFixedUpdating => false;
    public virtual SceneNode? Node => null;

    protected StasisSpawner(Vector2 loc)
    {
        Location = loc;
    }
    protected StasisSpawner(GenericSerialReader reader)
    {
        reader.ReflectiveRead(this);
    }

    /// <summary>
    /// Writes the location and orientation hash.
    /// </summary>
    /// <param name="iHash">Integrity hash.</param>
    public virtual void GetIntegrityHash(IntegrityHash iHash)
    {
        Location.GetIntegrityHash(iHash);
        Direction.GetIntegrityHash(iHash);
        // Preload status is hashed only where supported, since reading IsPreloaded otherwise
        // throws.
        if (SupportsPreloading)
            IsPreloaded.GetIntegrityHash(iHash);
    }

    public virtual void Preload(SimRoot sim)
    {
        throw new NotSupportedException();
    }

    public virtual void CancelPreload() => throw new NotSupportedException();

    public abstract bool UsePreciseSpawnRange { get; }

    public abstract void Spawn(SimRoot sim);

    public virtual void FixedUpdate(SimRoot sim)
    {
    }
    public MissionAssociation GetMissionAssociation(GameRoot game, out Mission? mission)
    {
        // Missions exist only in career games; other modes and a null game report no association.
        if (game?.Mode is CareerGameModeManager campaign)
            return campaign.Missions.GetMissionAssociation(this, out mission);
        else
        {
            mission = null;
            return MissionAssociation.None;
        }
    }
    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
    {
        WriteTo(writer);
    }
    public virtual void WriteTo(GenericSerialWriter writer)
    {
        writer.ReflectiveWrite(this);
    }

    public struct DestAvoidanceState
    {
        public Time NextUpdate;
        public List<Circle>? AvoidCircles;
    }
}
