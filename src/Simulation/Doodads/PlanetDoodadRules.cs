using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Generators.Planets;
using Garvetix.Generators.Simulation;
using Garvetix.Modes.Creative.SelectionStates;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads;

/// <summary>
/// Rules for a planet doodad: a generated planet of one style drawn behind (or in front of) the
/// simulation with parallax by its distance, optionally lighting it, and optionally dangerous to
/// ships that come near.
/// </summary>
[SerialDerivedType("Planet")]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
class PlanetDoodadRules : DoodadRules
{
    /// <summary>
    /// Which of the simulation's two planet passes draws the planet.
    /// </summary>
    public enum PlanetRenderStage
    {
        /// <summary>Behind everything else.</summary>
        Lower,
        /// <summary>In front of everything else.</summary>
        Upper,
    }

    /// <summary>
    /// The danger around a planet. Radii are fractions of the planet's radius.
    /// </summary>
    [ReflectivePortableHashing(Explicit = true)]
    [ReflectiveSerialization(Explicit = true)]
    public class ProximityDamageRules
    {
        /// <summary>
        /// Ships within it are destroyed; ships with matching avoidance tags steer around it.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float? InstantKillRadius;

        /// <summary>
        /// Ships within it take damage from the planet; shown as a ring.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public float? RaycastDamageRadius;

        [Serialize(Optional = true)]
        public CircleRenderer? RaycastDamageCircle;

        /// <summary>
        /// The ring as drawn on the minimap; none leaves the planet's danger off the minimap.
        /// </summary>
        [Serialize(Optional = true)]
        public CircleRenderer? RaycastDamageMinimapCircle;

        /// <summary>
        /// How the ring's thickness follows the camera's zoom: 0 keeps it fixed in the world, 1
        /// keeps it fixed on screen.
        /// </summary>
        [Serialize(Optional = true)]
        public float RaycastDamageCircleThicknessZoomExponent;

        /// <summary>
        /// Ships whose avoidance tags match these steer around the danger; none, and no ship does.
        /// </summary>
        [Serialize(Optional = true), PortableHash]
        public HashSet<ID<IAvoidableDoodad>>? AvoidanceTags;
    }

    /// <summary>
    /// The planet style the planet is generated from.
    /// </summary>
    [Serialize, PortableHash]
    public ID<PlanetStyleRules> StyleID;

    public PlanetStyleRules Style => GameApp.Rules.Planets.Styles[StyleID];

    /// <summary>
    /// The layers of the planet's style.
    /// </summary>
    public List<PlanetLayerRules> Layers => Style.Layers;

    [Serialize(Optional = true)]
    public PlanetRenderStage RenderStage;

    /// <summary>
    /// The scales a planet of these rules can have, and the one a placed planet starts with.
    /// </summary>
    [Serialize, PortableHash]
    public Range<float> ScaleRange;

    [Serialize, PortableHash]
    public float DefaultScale;

    /// <summary>
    /// The distances behind the play plane a planet of these rules can have, and the one a placed
    /// planet starts with.
    /// </summary>
    [Serialize, PortableHash]
    public Range<float> DistanceRange;

    [Serialize, PortableHash]
    public float DefaultDistance;

    /// <summary>
    /// The rotation of the planet's layers at the start of the game, in radians; they spin from
    /// there.
    /// </summary>
    [Serialize(Optional = true)]
    public float StartRotation;

    /// <summary>
    /// A sun: the planet lights the simulation.
    /// </summary>
    [Serialize(Optional = true), PortableHash]
    public bool IsLightSource;

    /// <summary>
    /// For planets shown in menus: the planet bobs up and down around its place.
    /// </summary>
    [Serialize(Optional = true)]
    public bool CenterForUI;

    /// <summary>
    /// The part of the planet's picture shown on the minimap, in texture pixels.
    /// </summary>
    [Serialize(Optional = true)]
    public Sprite? MinimapGraphic;

    /// <summary>
    /// The colour the planet is drawn with on the minimap; a transparent one leaves it off.
    /// </summary>
    [Serialize(Optional = true)]
    public Color MinimapColorScale = Color.White;

    [Serialize(Optional = true), PortableHash]
    public ProximityDamageRules? ProximityDamage;

    [GenericConstructor]
    public PlanetDoodadRules(GenericSerialReader reader, ProgressTracker pt)
        : base(reader, pt)
    {
    }

    /// <summary>
    /// Planets are never put into stasis; they are always in the simulation.
    /// </summary>
    public override bool CanSpawnIntoStasis(DoodadParameters parameters) => false;

    /// <summary>
    /// A spawned planet takes a random scale and distance within the rules' ranges, and a random
    /// seed, all from the spawn's random source.
    /// </summary>
    public override SimObject SpawnAt(SimRoot sim, Vector2 loc, Direction rot, Rand rand, DoodadParameters parameters, SpawnedObjectCollection spawnedObjects, byte[]? savedData, bool loadInstantly, ObjectID id = default, float scaleFactor = 1)
    {
        uint seed = rand.UInt32();
        float scale = rand.Single(ScaleRange) * scaleFactor;
        float distance = rand.Single(DistanceRange);
        var planet = new PlanetDoodad(this, seed, loc, scale, distance, loadInstantly, textureScale: Settings.PlanetResolutionScale, id: id)
        {
            Rotation = rot,
        };
        sim.Doodads.Add(planet);
        return planet;
    }

    public override ISelectionState CreateSpawnerSelectionState(GameRoot game) => new PlacePlanetDoodadState(game, this);
}
