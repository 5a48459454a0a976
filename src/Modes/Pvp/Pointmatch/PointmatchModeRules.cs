/*
 * Holds the data-driven tuning for point matches: goal score bounds, how long respawned ships stay
 * invulnerable, and the sounds for score changes. The two sound fields are serialized but are not
 * part of the portable hash.
 */
using Halfling.Audio;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Timing;

namespace Garvetix.Modes.Pvp.Pointmatch
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    abstract class PointmatchModeRules : PvpModeRules
    {
        [Serialize]
        [PortableHash]
        public int MinGoalPoints;

        [Serialize]
        [PortableHash]
        public int MaxGoalPoints;

        [Serialize]
        [PortableHash]
        public int DefaultGoalPoints;

        /// <summary>
        /// Optional, so serialized rules that lack this field still load. The sim manager applies
        /// it to every ship it respawns.
        /// </summary>
        [Serialize(Optional = true)]
        [PortableHash]
        public Time ShipSpawnInvulnerabilityDuration;

        [Serialize]
        public ISoundEffect PointsTickUpSound;

        [Serialize]
        public ISoundEffect PointsTickDownSound;

        protected PointmatchModeRules() { }
    }
}
