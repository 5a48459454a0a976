/*
 * Base for records that keep an object's place outside the simulation: a location, a direction and
 * a reserved object ID, while derived types decide how to spawn it and whether it can be
 * preloaded. Setting Location or Direction also moves any scene node a derived type supplies, and
 * Location raises LocationChanged. MoveTowards moves a spawner one fixed-update step at a time
 * while steering around matching avoidable doodads.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.Missions;
using Garvetix.Ships;
using Garvetix.Data;
using Garvetix.Simulation.Doodads;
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
            // Equal values and values with a NaN coordinate are ignored, so neither the node nor
            // LocationChanged sees them.
            if (!value.Equals(ref p_location) && !float.IsNaN(value.X) && !float.IsNaN(value.Y))
            {
                Vector2 oldLoc = p_location;
                p_location = value;
                if (Node != null)
                    Node.Location = value;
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
            // Direction has no equality check and no event; it always updates the node's rotation.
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
    /// Reading this throws unless a derived type supports preloading, so GetIntegrityHash checks
    /// SupportsPreloading first.
    /// </summary>
    public virtual bool IsPreloaded => throw new NotSupportedException();
    public virtual bool EnableFixedUpdating => false;
    public virtual SceneNode? Node => null;

    protected StasisSpawner(Vector2 loc)
    {
        // Node is read through the virtual property here, so a derived type that builds its node
        // later sets its position itself.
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
        // Only career games have missions; any other or null game yields None with a null mission.
        if (game?.Mode is CareerGameModeManager campaign)
            return campaign.Missions.GetMissionAssociation(this, out mission);
        else
        {
            mission = null;
            return MissionAssociation.None;
        }
    }
    /// <summary>
    /// The interface write goes through the virtual WriteTo so derived types can add their own data
    /// after the reflective write.
    /// </summary>
    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
    {
        WriteTo(writer);
    }
    public virtual void WriteTo(GenericSerialWriter writer)
    {
        writer.ReflectiveWrite(this);
    }

    /// <summary>
    /// Moves the spawner toward a destination at the given speed (world units per second) for
    /// one fixed update, steering around the avoidable doodads that match the tags. The doodads
    /// to avoid are looked up again once a second and kept in the state.
    /// </summary>
    /// <returns>Whether the destination was reached.</returns>
    public bool MoveTowards(Vector2 dest, float speed, SimRoot sim, HashSet<ID<IAvoidableDoodad>>? avoidTags, ref DestAvoidanceState avoidState, float avoidBuffer = 0)
    {
        if (sim == null)
            throw new ArgumentNullException(nameof(sim));

        // The step is speed times the fixed-update interval: 50 units per second at 0.02 seconds
        // gives 1 unit. A destination within one step is reached exactly and reported as true.
        float stepLength = speed * (float)sim.FixedUpdater.Interval;
        Vector2 loc = Location;
        if (loc.DistanceSquaredTo(dest) <= stepLength * stepLength)
        {
            Location = dest;
            return true;
        }

        // The doodad list is rebuilt at most once a logical second and only when tags are given;
        // the circles, inflated by the buffer, persist in the caller's state.
        if (avoidTags != null && sim.LogicalTime >= avoidState.NextUpdate)
        {
            avoidState.NextUpdate = sim.LogicalTime + Time.FromSeconds(1);
            avoidState.AvoidCircles ??= new List<Circle>();
            avoidState.AvoidCircles.Clear();
            foreach (var doodad in sim.Doodads.AvoidableDoodads)
            {
                if (doodad.MatchesTags(avoidTags))
                    avoidState.AvoidCircles.Add(doodad.WorldCircle.Inflate(avoidBuffer));
            }
        }

        Vector2 dir = (dest - loc).Normalize();
        // Circles are tested in order against the possibly already turned direction, so a later
        // circle can override an earlier turn.
        if (avoidState.AvoidCircles != null)
        {
            foreach (var circle in avoidState.AvoidCircles)
            {
                // A circle that holds the destination is not steered around, or the spawner could
                // never arrive.
                if (circle.Contains(dest))
                    continue;
                Vector2 next = loc + dir * stepLength;
                if (circle.Contains(next))
                {
                    // Slides along the circle's edge, turning the way that keeps closer to the
                    // destination's side.
                    Vector2 outward = (next - circle.Center).Normalize();
                    Vector2 tangent = outward.Rotate90();
                    if (tangent.Dot(dest - loc) < 0)
                        tangent = -tangent;
                    dir = tangent;
                    // When the spawner is already inside, the outward push is blended in so it
                    // leaves instead of circling.
                    if (circle.Contains(loc))
                        dir = (dir + outward).Normalize();
                }
            }
        }

        // The direction is unit length in every case, so each move covers exactly one step.
        Location = loc + dir * stepLength;
        return false;
    }

    /// <summary>
    /// The caller keeps one per moving spawner and passes it by ref, so the refresh time and
    /// circles carry across updates.
    /// </summary>
    public struct DestAvoidanceState
    {
        public Time NextUpdate;
        public List<Circle>? AvoidCircles;
    }
}
