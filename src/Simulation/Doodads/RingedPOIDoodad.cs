/*
 * Adds a ring to a POI. RingedPOIDoodadRules holds the drawing settings and overrides
 * CreateDoodad, so the inherited SpawnAt builds a RingedPOIDoodad. On that doodad, the uniform
 * scale is the ring's radius. Both constructors attach a RingRenderer. The renderer picks its
 * render bucket from ShowOnlyInFog and tracks discovery to switch drawing and minimap entry on and
 * off. It recomputes its bounds whenever the world transform changes. Its inner and outer circles
 * drive drawing bounds, selection hit tests and the selection rectangle. The scale is saved and
 * loaded under the "Scale" path.
 */
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Modes.Career.Missions.Objectives;
using Halfling;
using Halfling.Collections;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Simulation.Doodads;

[SerialDerivedType("RingedPOI")]
[ReflectivePortableHashing(Explicit = true)]
[ReflectiveSerialization(Explicit = true)]
class RingedPOIDoodadRules : POIDoodadRules
{
    [Serialize]
    public CircleRenderer RingCircle;

    [Serialize]
    public float DefaultScale;

    [Serialize(Optional = true)]
    public bool CameraRelativeThickness;

    [Serialize(Optional = true)]
    public float? DynamicUPerCircumference;

    [Serialize(Optional = true)]
    public Color MouseHoverColorFactor = Color.White;

    [Serialize(Optional = true)]
    public float MinimapThickness;

    [Serialize(Optional = true)]
    public Time MouseHoverColorTweenTime;

    [Serialize(Optional = true)]
    public Time DiscoveredAlphaTweenTime;

    [Serialize(Optional = true)]
    public Range<float> FadeOutSizeRange;

    [GenericConstructor]
    public RingedPOIDoodadRules(GenericSerialReader reader, ProgressTracker pt)
        : base(reader, pt)
    {
    }

    public override ISelectionState CreateSpawnerSelectionState(Game.GameRoot game) => new PlaceRingedPOIDoodadState(game, this);

    protected override POIDoodad CreateDoodad(Vector2 loc, float scale, Parameters parameters, ObjectID id, ObjectID? autoRemoveWhenLandmarkDiscovered, List<ObjectiveTargetShip>? autoRemoveWhenShipsDestroyed) =>
        new RingedPOIDoodad(this, loc, scale, parameters, id, autoRemoveWhenLandmarkDiscovered, autoRemoveWhenShipsDestroyed);
}

[SerialDerivedType("RingedPOI")]
[ReflectiveSerialization(Explicit = true)]
partial class RingedPOIDoodad : POIDoodad, ITransformableSimObject, ISelectableSimObject
{
    /// <summary>
    /// Always succeeds, because both constructors take or load RingedPOIDoodadRules.
    /// </summary>
    public new RingedPOIDoodadRules Rules => (RingedPOIDoodadRules)base.Rules;

    RingRenderer _ringRenderer;

    public RingedPOIDoodad(RingedPOIDoodadRules rules, Vector2 loc, float scale, POIDoodadRules.Parameters parameters, ObjectID id = default, ObjectID? autoRemoveWhenLandmarkDiscovered = null, List<ObjectiveTargetShip>? autoRemoveWhenShipsDestroyed = null)
        : base(rules, loc, parameters, id, autoRemoveWhenLandmarkDiscovered, autoRemoveWhenShipsDestroyed)
    {
        UniformScale = scale;
        CreateComponents();
    }

    [GenericConstructor]
    public RingedPOIDoodad(GenericSerialReader reader)
        : base(reader)
    {
        // Reads back the value that WriteTo stores under "Scale".
        UniformScale = reader.ReadFromPath<float>("Scale");
        CreateComponents();
    }

    /// <summary>
    /// Tells the compiler that _ringRenderer is set, since both constructors call this method.
    /// </summary>
    [MemberNotNull(nameof(_ringRenderer))]
    private void CreateComponents()
    {
        _ringRenderer = new RingRenderer(this, Rules, Parameters);
        Components.Add(_ringRenderer);
    }

    public override void WriteTo(GenericSerialWriter writer)
    {
        base.WriteTo(writer);
        // Must use the same path that the reader constructor reads.
        writer.WriteToPath("Scale", UniformScale);
    }

    public partial class RingRenderer : SceneComponent, IMinimapDoodad, IDisposable
    {
        readonly RingedPOIDoodadRules _rules;
        readonly CircleRenderer _cr;
        float _mouseHoverT;
        /// <summary>
        /// Reset to 0 each time the POI is discovered.
        /// </summary>
        float _discoveredT;

        SimRoot Sim => (SimRoot)RootNode;

        /// <summary>
        /// The ring sits on radius WorldUniformScale, and half the thickness lies on each side.
        /// Example: scale 100 and thickness 4 give inner 98 and outer 102. With
        /// CameraRelativeThickness and a camera scale of 2, the thickness becomes 8, giving 96 and
        /// 104.
        /// </summary>
        public Circle InnerCircle => new Circle(Node.WorldLocation, Node.WorldUniformScale - GetThickness(Sim.Camera.WorldUniformScale) / 2);
        public Circle OuterCircle => new Circle(Node.WorldLocation, Node.WorldUniformScale + GetThickness(Sim.Camera.WorldUniformScale) / 2);

        public RingRenderer(RingedPOIDoodad poi, RingedPOIDoodadRules rules, POIDoodadRules.Parameters? parameters)
        {
            if (rules is null)
                throw new ArgumentNullException(nameof(rules));
            _rules = rules;
            // Fog-only rings use bucket -1009 and others use -1030. The subscription below
            // reapplies the same rule when the flag changes.
            RenderBucket = parameters?.ShowOnlyInFog ?? false ? -1009 : -1030;
            RenderLayer = 4;
            // The POI's own discovery state wins over the parameter. The ring draws unless one of
            // them says undiscovered.
            RenderingEnabled = !(poi?.IsUndiscovered ?? parameters?.Undiscovered ?? false);
            _cr = new CircleRenderer(rules.RingCircle);
            if (parameters != null)
                WeakEventHandler.Subscribe<POIDoodadRules.Parameters, EventArgs>(parameters, nameof(POIDoodadRules.Parameters.ShowOnlyInFogChanged),
                    (a, b) => RenderBucket = parameters.ShowOnlyInFog ? -1009 : -1030, false);

            if (poi != null)
            {
                // Discovery shows the ring and resets _discoveredT. It joins the minimap only when
                // MinimapThickness is positive.
                poi.Discovered += (a, b) =>
                {
                    RenderingEnabled = true;
                    _discoveredT = 0;
                    if (_rules.MinimapThickness > 0)
                        Sim.Doodads.AddMinimapDoodad(this);
                };
                // Mirrors Discovered, so minimap add and remove stay paired.
                poi.Undiscovered += (a, b) =>
                {
                    RenderingEnabled = false;
                    if (_rules.MinimapThickness > 0)
                        Sim.Doodads.RemoveMinimapDoodad(this);
                };
            }
        }

        public void Dispose()
        {
            _cr.Dispose();
        }

        void IMinimapDoodad.DrawOnMinimap(float pixelScale, Color colorScale)
        {
            // Scales the ring thickness to the minimap thickness. Example: MinimapThickness 2 over
            // a RingCircle thickness of 4 draws at 0.5.
            Draw(Node.WorldLocation, Node.WorldUniformScale, pixelScale, colorScale, _rules.MinimapThickness / _rules.RingCircle.Thickness);
        }

        protected override void OnComponentActivated()
        {
            // The entry is added only when the ring is visible, matching the Discovered and
            // Undiscovered handlers. This keeps each add paired with one remove.
            if (_rules.MinimapThickness > 0 && RenderingEnabled)
                Sim.Doodads.AddMinimapDoodad(this);

            Node.WorldTransformChanged += OnWorldTransformChanged;
            // Bounds come from OuterCircle, so they are recomputed on activation and after every
            // transform change.
            SetNeedsReBound();
        }

        protected override void OnComponentDeactivated()
        {
            if (_rules.MinimapThickness > 0 && RenderingEnabled)
                Sim.Doodads.RemoveMinimapDoodad(this);

            Node.WorldTransformChanged -= OnWorldTransformChanged;
        }

        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) =>
            Draw(Node.WorldLocation, Node.WorldUniformScale, camera.Node.WorldUniformScale, Color.White, 1);

        protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) => OuterCircle.BoundingRect;

        void OnWorldTransformChanged(object sender, EventArgs e)
        {
            SetNeedsReBound();
        }

        /// <summary>
        /// Relative thickness multiplies by the camera scale. Example: thickness 4 at camera scale
        /// 3 gives 12 world units.
        /// </summary>
        float GetThickness(float camScale) => _rules.CameraRelativeThickness ? _rules.RingCircle.Thickness * camScale : _rules.RingCircle.Thickness;
    }

    /// <summary>
    /// The discovery area is the full disc out to the ring's center line, radius WorldUniformScale.
    /// </summary>
    protected override Circle GetDiscoveryArea() => new Circle(WorldLocation, WorldUniformScale);

    #region ISelectableSimObject Members

    RotRect ISelectableSimObject.SelectionRect => _ringRenderer.OuterCircle.BoundingRect;

    /// <summary>
    /// With a HUD icon, a rectangle holding the POI's location hits even while undiscovered.
    /// Otherwise only a discovered ring can be hit, and only when the rectangle touches the band. A
    /// rectangle wholly inside the inner hole misses.
    /// </summary>
    bool ISelectableSimObject.IntersectsWith(RotRect rr)
    {
        if (Rules.HudIcon != null && rr.Contains(Location))
            return true;

        if (!IsUndiscovered)
        {
            var outerCircle = _ringRenderer.OuterCircle;
            var innerCircle = _ringRenderer.InnerCircle;
            return outerCircle.IntersectsWith(rr) && !innerCircle.Contains(rr);
        }

        return false;
    }

    #endregion

    #region ITransformableSimObject Members

    bool ITransformableSimObject.CanScale => true;

    /// <summary>
    /// Rotation is ignored. Only location and scale change, and the call always reports success.
    /// </summary>
    bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale)
    {
        Location = localCenter;
        UniformScale = localScale;
        return true;
    }

    Direction ITransformableSimObject.WorldRotation => WorldRotation;

    #endregion
}
