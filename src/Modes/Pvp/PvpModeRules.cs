using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Generators.Galaxies;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.MediaEffects;
using Halfling.Audio;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Modes.Pvp
{
    /// <summary>
    /// Rules shared by every PvP mode: the map, the asteroid fields, the perimeter and its damage,
    /// the lobby options and the match sounds. Fields marked PortableHash feed the rules hash that
    /// peers compare; icons, sounds and option names are display-only.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    abstract class PvpModeRules
    {
        /// <summary>
        /// Builds the galaxy map of a match from the shared seed.
        /// </summary>
        [Serialize, PortableHash]
        public GalaxyGenerator MapGenerator;

        /// <summary>
        /// The asteroid densities offered in the lobby; inits store the index of the choice.
        /// </summary>
        [Serialize, PortableHash]
        public List<AsteroidDensityRules> AsteroidDensities;

        [Serialize]
        public ISoundEffect GameEndSound;

        [Serialize]
        public ISprite ForfeitIcon;

        /// <summary>
        /// Fraction of a part's health taken each tick from parts outside the perimeter; the
        /// PerDistance term adds to it for each unit the ship's center is outside.
        /// </summary>
        [Serialize, PortableHash]
        public float PerimeterDamageFractionPerTick;

        [Serialize, PortableHash]
        public float PerimeterDamageFractionPerTickPerDistance;

        [Serialize, PortableHash]
        public float PerimeterDamageChancePerTick;

        [Serialize(Optional = true)]
        public MultiMediaEffectRules PerimeterDamageMediaEffects;

        [Serialize]
        public CircleRenderer PerimeterCircle;

        /// <summary>
        /// The perimeter's thickness follows the camera scale raised to this power, so 0 keeps it
        /// a fixed world width and 1 a fixed screen width.
        /// </summary>
        [Serialize]
        public float PerimeterCircleThicknessZoomExponent;

        /// <summary>
        /// Fraction of a ship's cost given back when it is sold.
        /// </summary>
        [Serialize, PortableHash]
        public float ShipSaleRefund;

        /// <summary>
        /// Parts that a legal ship design may not hold; games that disallow illegal ships reject
        /// designs with any of them.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public HashSet<ID<PartRules>> IllegalParts = new HashSet<ID<PartRules>>();

        [Serialize]
        public int MaxPlayers = 8;

        [Serialize]
        public TeamsOption[] TeamOptions;

        [Serialize]
        public TimeLimitOption[] TimeLimits;

        [Serialize]
        public PerimeterDistanceOption[] PerimeterDistances;

        [Serialize]
        public FleetDistanceOption[] FleetDistances;

        [Serialize]
        public int DefaultTeamFunds;

        [Serialize]
        public int DefaultMaxShipsPerPlayer;

        [Serialize]
        public int DefaultMaxShipValue;

        /// <summary>
        /// A design is legal when none of its parts is listed in IllegalParts.
        /// </summary>
        public bool IsShipDesignLegal(Ship ship)
        {
            foreach (Part part in ship.Parts)
            {
                if (IllegalParts.Contains(part.Rules.ID))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// One asteroid density of the lobby: its name and the generator that fills the battle
        /// area with asteroids and resources.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        [ReflectivePortableHashing(Explicit = true)]
        public class AsteroidDensityRules
        {
            [Serialize]
            public KeyString NameKey;

            [Serialize(Optional = true)]
            public bool IsDefault;

            [Serialize, PortableHash]
            public SimulationGenerator Generator;
        }

        /// <summary>
        /// A team count of the lobby; zero teams is a free-for-all.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public class TeamsOption
        {
            [Serialize]
            public KeyString NameKey;

            [Serialize]
            public int TeamCount;

            [Serialize(Optional = true)]
            public bool IsDefault;
        }

        /// <summary>
        /// A time limit of the lobby; zero seconds is no limit.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public class TimeLimitOption
        {
            [Serialize]
            public KeyString NameKey;

            [Serialize]
            public float Seconds;

            [Serialize(Optional = true)]
            public bool IsDefault;
        }

        /// <summary>
        /// A perimeter distance of the lobby; zero is no perimeter.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public class PerimeterDistanceOption
        {
            [Serialize]
            public KeyString NameKey;

            [Serialize]
            public float Radius;

            [Serialize(Optional = true)]
            public bool IsDefault;
        }

        /// <summary>
        /// A starting distance between the fleets of the lobby.
        /// </summary>
        [ReflectiveSerialization(Explicit = true)]
        public class FleetDistanceOption
        {
            [Serialize]
            public KeyString NameKey;

            [Serialize]
            public float Distance;

            [Serialize(Optional = true)]
            public bool IsDefault;
        }
    }
}
