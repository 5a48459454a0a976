using Garvetix.Game;
using Garvetix.Modes.Career.Missions.Objectives;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.Doodads;

/// <summary>
/// A point of interest: a marker on the map, shown by its HUD icon, that the players' ships
/// discover by seeing it. It can go away by itself once discovered, once a landmark is discovered
/// or once some ships are destroyed (see <see cref="POIDoodadRules.Parameters"/>). In creative
/// mode it can be selected and moved by its icon.
/// </summary>
[SerialDerivedType("POI")]
[ReflectiveSerialization(Explicit = true)]
class POIDoodad : Doodad, ITransformableSimObject, ISelectableSimObject
{
    public new POIDoodadRules Rules => (POIDoodadRules)base.Rules;

    [Serialize(Optional = true)]
    public POIDoodadRules.Parameters? Parameters { get; private set; }

    /// <summary>
    /// A name a creative player gave the point; shown instead of its description.
    /// </summary>
    [Serialize(Optional = true)]
    public string? CustomName { get; set; }

    /// <summary>
    /// Whether the point's ring is drawn only in the fog of war (a placement parameter).
    /// </summary>
    public bool ShowOnlyInFog
    {
        get => Parameters?.ShowOnlyInFog ?? false;
        set => GetOrCreateParameters().ShowOnlyInFog = value;
    }

    /// <summary>
    /// Whether no player has discovered the point yet. Undiscovered points show their
    /// undiscovered icon and description.
    /// </summary>
    [Serialize(Optional = true)]
    public bool IsUndiscovered
    {
        get => p_isUndiscovered;
        set
        {
            if (value == p_isUndiscovered)
                return;
            p_isUndiscovered = value;
            if (value)
                Undiscovered?.Invoke(this, EventArgs.Empty);
            else
                Discovered?.Invoke(this, EventArgs.Empty);
        }
    }
    private bool p_isUndiscovered;

    /// <summary>
    /// Whether the players know the point: discovered, so it can be focused and shown as a
    /// mission's area.
    /// </summary>
    public bool IsExplored => !IsUndiscovered;

    public event EventHandler<EventArgs>? Discovered;
    public event EventHandler<EventArgs>? Undiscovered;

    [Serialize(Optional = true)]
    private ObjectID? _autoRemoveWhenLandmarkDiscovered;

    [Serialize(Optional = true)]
    private List<ObjectiveTargetShip>? _autoRemoveWhenShipsDestroyed;

    private readonly POIIndicatorSource _indicator;

    public POIDoodad(POIDoodadRules rules, Vector2 loc, POIDoodadRules.Parameters? parameters, ObjectID id = default,
        ObjectID? autoRemoveWhenLandmarkDiscovered = null, List<ObjectiveTargetShip>? autoRemoveWhenShipsDestroyed = null)
        : base(rules, id)
    {
        Location = loc;
        Parameters = parameters;
        // A placement's own setting wins over the rules' default.
        p_isUndiscovered = parameters?.Undiscovered ?? rules.DefaultToUndiscovered;
        _autoRemoveWhenLandmarkDiscovered = autoRemoveWhenLandmarkDiscovered;
        _autoRemoveWhenShipsDestroyed = autoRemoveWhenShipsDestroyed;
        Components.Add(_indicator = new POIIndicatorSource(this));
    }

    [GenericConstructor]
    public POIDoodad(GenericSerialReader reader)
        : base(reader)
    {
        // The location is written by hand in WriteTo, as the node's own location is not a
        // serialized member.
        Location = reader.ReadFromPath<Vector2>("Location");
        Components.Add(_indicator = new POIIndicatorSource(this));
    }

    public override void WriteTo(GenericSerialWriter writer)
    {
        base.WriteTo(writer);
        writer.WriteToPath("Location", Location);
    }

    /// <summary>
    /// The point's placement parameters, made with their defaults when it has none, so a creative
    /// player can change them.
    /// </summary>
    public POIDoodadRules.Parameters GetOrCreateParameters() => Parameters ??= new POIDoodadRules.Parameters();

    /// <summary>
    /// The area whose sight by a player's ship discovers the point: its center by default.
    /// </summary>
    protected virtual Circle GetDiscoveryArea() => new Circle(WorldLocation, 0);

    /// <summary>
    /// Runs each tick, the same on every player's machine: discovery by the human players' sight,
    /// and the point's removal once its conditions are met.
    /// </summary>
    private void FixedUpdateDiscovery()
    {
        if (Game is not GameRoot game)
            return;

        if (IsUndiscovered && IsSeenByHumanPlayer(game))
        {
            IsUndiscovered = false;
            game.EventHub.OnPOIDiscovered(this);
        }

        if (ShouldRemove())
        {
            // Removed after the tick's updates, as this runs inside one of its own components.
            Sim.EnqueueDeterministic(UniqueID, () =>
            {
                if (Sim is SimRoot sim)
                    sim.Doodads.Remove(this, true);
            });
        }
    }

    private bool IsSeenByHumanPlayer(GameRoot game)
    {
        Circle area = GetDiscoveryArea();
        foreach (int playerIndex in game.HumanPlayersIndexes)
        {
            int team = game.GetPlayerState(playerIndex, true).Team;
            var sightCircles = Sim.Ships.GetSightCirclesForTeam(team, true);
            for (int i = 0; i < sightCircles.Count; i++)
            {
                Circle sight = sightCircles[i].Circle;
                // An infinite radius is unlimited sight.
                if (float.IsPositiveInfinity(sight.Radius) || sight.IntersectsWith(area))
                    return true;
            }
        }
        return false;
    }

    private bool ShouldRemove()
    {
        if (Parameters?.AutoRemoveWhenDiscovered == true && !IsUndiscovered)
            return true;

        if (_autoRemoveWhenLandmarkDiscovered is ObjectID landmarkID && IsLandmarkDiscovered(landmarkID))
            return true;

        if (_autoRemoveWhenShipsDestroyed is { Count: > 0 } targets && targets.All(t => !t.IsAlive))
            return true;

        return false;
    }

    /// <summary>
    /// The landmark counts whether it is a ship in the simulation or still waits in stasis.
    /// </summary>
    private bool IsLandmarkDiscovered(ObjectID id)
    {
        if (Sim[id] is Ship ship)
            return ship.SpecialComponents.OfType<Landmark>().Any(l => l.IsDiscovered);
        if (Sim.Stasis[id]?.Node is { } node)
            return node.Components.OfType<StasisLandmark>().Any(l => l.IsDiscovered);
        return false;
    }

    /// <summary>
    /// The HUD icon the point shows now: the undiscovered one while undiscovered, when the rules
    /// have one.
    /// </summary>
    private ISprite? HudIcon => IsUndiscovered ? Rules.UndiscoveredHudIcon ?? Rules.HudIcon : Rules.HudIcon;

    /// <summary>
    /// The world size of the icon's square, as the indicator shows it on screen.
    /// </summary>
    private float IconWorldSize => _indicator.UISize * Sim.PixelToWorldScale;

    #region ISelectableSimObject Members

    RotRect ISelectableSimObject.SelectionRect =>
        RotRect.CenteredOn(WorldLocation, new Vector2(IconWorldSize, IconWorldSize), Direction.Zero);

    bool ISelectableSimObject.IntersectsWith(RotRect rr) => rr.Contains(WorldLocation);

    #endregion

    #region ITransformableSimObject Members

    bool ITransformableSimObject.CanRotate => false;

    bool ITransformableSimObject.CanScale => false;

    Vector2 ITransformableSimObject.WorldCenter => WorldLocation;

    Direction ITransformableSimObject.WorldRotation => WorldRotation;

    float ITransformableSimObject.WorldScale => WorldUniformScale;

    bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale)
    {
        Location = localCenter;
        return true;
    }

    void ITransformableSimObject.DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color)
    {
        if (HudIcon is not { } icon)
            return;
        float size = IconWorldSize;
        App.Graphics.SetToMaterial(icon);
        App.Graphics.Draw(new Quad(Rect.CenteredOn(worldCenter, new Vector2(size, size)), color));
    }

    #endregion

    /// <summary>
    /// The point's marker among the game's object indicators; clicking it focuses the camera on
    /// the point.
    /// </summary>
    public class POIIndicatorSource : ObjectIndicatorSource
    {
        public POIDoodad Doodad { get; }

        public POIIndicatorSource(POIDoodad doodad)
        {
            Doodad = doodad ?? throw new ArgumentNullException(nameof(doodad));
        }

        public override int Sort => Doodad.Rules.IndicatorSort;

        public override ObjectID SortTiebreaker => Doodad.UniqueID;

        public override void GetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed)
        {
            normal = highlighted = pressed = Doodad.HudIcon!;
        }

        /// <summary>
        /// Shown while the point has an icon, except that one set to hide until explored stays
        /// hidden before then.
        /// </summary>
        public override bool ShouldShow(bool isCenterOnScreen, out bool allowOffScreen)
        {
            allowOffScreen = true;
            if (Doodad.HudIcon == null)
                return false;
            return !(Doodad.Parameters?.HideIfUnexplored == true && !Doodad.IsExplored);
        }

        public override string GetMouseoverText()
        {
            if (Doodad.CustomName != null)
                return Doodad.CustomName;
            var rules = Doodad.Rules;
            var description = Doodad.IsUndiscovered ? rules.UndiscoveredDescriptionKey ?? rules.DescriptionKey : rules.DescriptionKey;
            return description?.Text;
        }

        public override void OnClicked() => Doodad.FocusCamera();

        public override void OnFocusClicked() => Doodad.FocusCamera();

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            Doodad.FixedUpdateDiscovery();
        }
    }
}
