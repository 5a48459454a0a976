/*
 * Builds a planet doodad that is drawn with parallax as if it sat at a distance from the camera,
 * and that may also emit light and destroy ships near it. The doodad stores its origin location,
 * origin scale, seed and distance. From its rules it builds nested scene components: a renderer
 * that generates the planet's textures and queues it with the doodads manager, a light source
 * registered with the sim's rendering, and a proximity damage component with avoidance circles.
 * Static helpers convert a location or scale between origin and visual form for a camera, and the
 * editing interfaces use them so that handles act on what the player sees. Changing the style or
 * the seed disposes the renderer and builds a new one.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Planets;
using Garvetix.Modes.Creative.Gui;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Defenses;
using Halfling;
using static Halfling.App;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Timing;

namespace Garvetix.Simulation.Doodads
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Planet")]
    partial class PlanetDoodad : Doodad, ITransformableSimObject, ISelectableSimObject, IDeletableSimObject, IConfigurableSimObject
    {
        /// <summary>
        /// A planet that the doodads manager draws later in a chosen render stage; the comparison
        /// sets the order in which queued planets are drawn.
        /// </summary>
        public interface IPlanetRenderer : IComparable<IPlanetRenderer>
        {
            void Draw();
        }

        /// <summary>
        /// Reached by casting the sim's doodads manager; planets queue themselves through it during
        /// their scene draw.
        /// </summary>
        public interface ISimDoodadsManagerMembers
        {
            void QueuePlanetRender(IPlanetRenderer planet, PlanetDoodadRules.PlanetRenderStage stage);
        }

        partial class PlanetRenderer : SceneComponent, IPlanetRenderer, IMinimapDoodad, IDisposable
        {
            /// <summary>
            /// Back-reference that supplies the seed, the distance, the origin scale and the sim.
            /// </summary>
            private readonly PlanetDoodad _doodad;
            private readonly PlanetDoodadRules _rules;
            private readonly PlanetStyleRules _style;
            /// <summary>
            /// Largest layer scale among the rules' layers, which sets the radius of the planet's
            /// circle.
            /// </summary>
            private readonly float _maxLayerScale;

            /// <summary>
            /// Cancelled on Dispose so that level generation still in flight stops and its result
            /// is dropped.
            /// </summary>
            private readonly CancellationTokenSource _cancelSource = new CancellationTokenSource();

            /// <summary>
            /// Full texture size of the finest generated level, chosen once in the constructor.
            /// </summary>
            private readonly IntVector2 _textureSize;
            private Halfling.Graphics.RenderTarget? _prerendered;

            /// <summary>
            /// The generated planet currently drawn; replaced level by level as finer ones finish.
            /// </summary>
            private Planet _planet;

            // Where and how large the planet is seen by the camera being drawn, set before each
            // camera's pass.
            private Vector2 _visualLoc;
            private float _visualScale;

            /// <summary>
            /// Cancels first, so a level that finishes after this point is disposed rather than
            /// installed.
            /// </summary>
            public void Dispose()
            {
                _cancelSource.Cancel();
                _planet?.Dispose();
                _prerendered?.Dispose();
            }

            /// <summary>
            /// World circle that covers the largest layer, for example node scale 200 and max layer
            /// scale 1.2 give radius 120; used for bounds, selection and hit tests.
            /// </summary>
            public Circle Circle
            {
                get
                {
                    Vector2 center = Node.WorldLocation;
                    return new Circle(ref center, Node.WorldUniformScale / 2 * _maxLayerScale);
                }
            }

            private Rect? MinimapGraphicBounds
            {
                get
                {
                    // World size of one texture pixel: the radius divided by half the texture
                    // width, used to place the minimap graphic's UV rect within the circle's
                    // bounding square.
                    float pixelSize = Circle.Radius / (_textureSize.X / 2);
                    return Circle.BoundingRect
                        .Offset(_rules.MinimapGraphic!.UVRect.TopLeft * pixelSize)
                        .ScaleUV(_rules.MinimapGraphic!.UVRect.Size * pixelSize / Circle.Radius, Vector2.Zero);
                }
            }

            /// <summary>
            /// Draws at the location and scale stored for the camera now being drawn, not at the
            /// node's own transform.
            /// </summary>
            public void Draw()
            {
                DrawGhost(_visualLoc, Node.WorldRotation, _visualScale, Color.White);
            }

            /// <summary>
            /// Sorting ascending puts the planet with the larger confirmed distance first, so
            /// farther planets are drawn before nearer ones; the other renderer is assumed to be a
            /// PlanetRenderer.
            /// </summary>
            public int CompareTo(IPlanetRenderer? other)
            {
                if (other == null)
                    return 1;

                float d = _doodad._distance.Confirmed;
                float otherD = ((PlanetRenderer)other)._doodad._distance.Confirmed;
                return otherD.CompareTo(d);
            }

            /// <summary>
            /// Only planets whose minimap colour has some alpha appear on the minimap; deactivation
            /// uses the same test so that add and remove stay paired.
            /// </summary>
            protected override void OnComponentActivated()
            {
                if (_rules.MinimapColorScale.A > 0)
                    _doodad.Sim.Doodads.AddMinimapDoodad(this);
            }

            protected override void OnComponentDeactivated()
            {
                if (_rules.MinimapColorScale.A > 0)
                    _doodad.Sim.Doodads.RemoveMinimapDoodad(this);
            }

            private void OnBeforeSceneDraw(object? sender, DrawEventArgs e)
            {
                SetTransformForCamera(e.Camera);
            }

            /// <summary>
            /// After the miniview camera's pass the stored values are set back to the sim camera's,
            /// so the main view and the node are not left with the miniview's transform.
            /// </summary>
            private void OnAfterSceneDraw(object? sender, DrawEventArgs e)
            {
                if (e.Camera == _doodad.Game?.Gui.Miniview.Camera)
                    SetTransformForCamera(_doodad.Sim.Camera.Camera);
            }

            private void SetTransformForCamera(SceneCamera camera)
            {
                // Scale and location both use the displayed distance, so a distance change still
                // being confirmed is already visible.
                float uniScale = GetScaleFactor(camera, _doodad.Distance.Displayed) * _doodad._originScale;
                var loc = _doodad.GetVisualLocation(camera, _doodad.Distance.Displayed);

                // Rules centred for UI bob the planet up and down by up to 50 units on a sine of
                // the director's elapsed seconds, rounded to whole units.
                if (_rules.CenterForUI)
                    loc = Mathx.Round(loc + new Vector2(0, (float)Math.Sin(App.Director.DurationSeconds) * 50f));

                // The planet draws and spins its layers itself (the spin runs in the layers'
                // shaders), so what the camera changes is only where and how large it is drawn.
                _visualLoc = loc;
                _visualScale = uniScale;
                // The planet's own node is where and how large the sim's camera sees it, so that
                // its circle, selection and editing handles are where the player sees it.
                if (camera == _doodad.Sim.Camera.Camera)
                {
                    Node.Location = loc;
                    Node.UniformScale = uniScale;
                }
            }

            /// <summary>
            /// Scene draw only queues the planet; the doodads manager draws it in the rules' stage,
            /// or in the default stage when the doodad has no Game.
            /// </summary>
            protected override void Draw(
                SceneViewport viewport,
                SceneCamera camera,
                SceneRoot root,
                RotRect viewRect)
            {
                ((ISimDoodadsManagerMembers)_doodad.Sim.Doodads).QueuePlanetRender(this,
                    _doodad.Game != null ? _rules.RenderStage : default);
            }

            protected override Rect? GetRenderBounds(
                SceneViewport viewport,
                SceneCamera camera,
                SceneRoot root,
                RotRect viewRect)
            {
                return Circle.BoundingRect;
            }

            public PlanetRenderer(PlanetDoodad doodad, PlanetDoodadRules rules, bool instant, float textureScale)
            {
                _doodad = doodad ?? throw new ArgumentNullException(nameof(doodad));
                _rules = rules ?? throw new ArgumentNullException(nameof(rules));
                // The renderer queues the planet before the doodads manager's lower planet pass
                // (-1060) draws, so both stages draw what was queued in the same frame.
                RenderBucket = -1065;

                // An instant planet uses a fixed 16384 square texture and skips the quality
                // settings.
                if(instant)
                {
                    _textureSize = IntVector2.One * 16384;
                }
                else
                {
                    bool isTextureSuperHighQuality = false;
                    bool propogateMaterialTextureScale = false;

                    // If there are no user settings, both lifted comparisons are false and both
                    // flags stay off.
                    if (App.UserSettings?.TextureQuality > TextureQualityLevel.Low)
                        propogateMaterialTextureScale = true;

                    if (App.UserSettings?.TextureQuality > TextureQualityLevel.High)
                        isTextureSuperHighQuality = true;
                    // Size is 4096 halved unless quality is above High, times textureScale,
                    // doubled unless quality is above Low, and at least 2; for example High
                    // quality with textureScale 1 gives 2048 and with 0.5 gives 1024.
                    _textureSize = new IntVector2(Mathx.Max(2,
                            (int)(4096 / (isTextureSuperHighQuality ? 1f : 2f) 
                            * textureScale
                            * (propogateMaterialTextureScale ? 1f : 2f))));
                }

                _style = rules.Style;

                // Layers that are null count as scale 0; Max throws if the rules have no layers at
                // all.
                _maxLayerScale = rules.Layers.Max(delegate (PlanetLayerRules? l) { return l?.Scale ?? 0; });

                // Root draw hooks are attached only for the span of this component's scene draw
                // and detached afterwards, so each camera pass recomputes the layer transforms.
                // An instant planet is made at once at its one size; the others are made level by
                // level from their first draw on, once.
                if (instant)
                    _planet = new Planet(_style, _textureSize, doodad._seed.Confirmed, default, false);
                // Captured by the draw hook so that level generation starts on the first scene
                // draw and never again for this renderer.
                bool generating = false;
                base.BeforeSceneDraw += delegate
                {
                    RootNode.BeforeDraw += OnBeforeSceneDraw;
                    RootNode.AfterDraw += OnAfterSceneDraw;
                    if (!instant && !generating)
                    {
                        generating = true;
                        GeneratePlanetLODs();
                    }
                };
                base.AfterSceneDraw += delegate
                {
                    RootNode.BeforeDraw -= OnBeforeSceneDraw;
                    RootNode.AfterDraw -= OnAfterSceneDraw;
                };
                // A moved or rescaled node changes the circle, so the render bounds are
                // recomputed.
                base.WorldTransformChanged += OnWorldTransformChanged;
            }

            /// <summary>
            /// Generates the planet from 8 pixels square upward, doubling each time up to the full
            /// size, and swaps each finished level in so a coarse planet shows at once; for 2048
            /// that gives nine levels from 8 to 2048.
            /// </summary>
            private async void GeneratePlanetLODs()
            {
                // A texture smaller than 8 starts at its own size, for example 2 gives a single
                // level.
                int w = Mathx.Min(8, _textureSize.X);
                int h = Mathx.Min(8, _textureSize.Y);
                for(;
                    w <= _textureSize.X
                    && h <= _textureSize.Y;
                    w *= 2, h *= 2)
                {
                    Planet newPlanet;
                    // Coarser levels are forced to interpolated sampling; only the level that
                    // matches the full size keeps the planet's own sample mode.
                    TextureSampleMode? overrideSampleMode = 
                        w == _textureSize.X && h == _textureSize.Y ? null : TextureSampleMode.Interpolate;
                    try
                    {
                        // With a Game, generation runs on its single-thread task queue at the
                        // largest priority value; without one it runs on the thread pool.
                        if (_doodad.Game != null)
                        {
                            newPlanet = await _doodad.Game.SingleThreadTaskQueue.Run((ThreadedTaskQueue ttq) => 
                            new Planet(_style, 
                                new IntVector2(w, h), _doodad._seed.Confirmed, _cancelSource.Token, false, 
                                overrideSampleMode: overrideSampleMode),
                                int.MaxValue);
                        }
                        else
                        {
                            newPlanet = await Task.Run(() => new Planet(_style,
                                new IntVector2(w, h), _doodad._seed.Confirmed, _cancelSource.Token, false,
                                overrideSampleMode: overrideSampleMode));

                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled generation ends the whole sequence; no later level is
                        // started.
                        break;
                    }

                    if (_cancelSource.IsCancellationRequested)
                    {
                        newPlanet.Dispose();
                        break;
                    }

                    // The replaced planet and the cached prerender are disposed on the main
                    // thread, and the cache is cleared because it was made from the old planet.
                    var old = _planet;
                    App.Director.ExecuteOnMainThread(delegate ()
                    {
                        old?.Dispose();
                        _prerendered?.Dispose();
                        _prerendered = null;
                    });
                    _planet = newPlanet;
                }
            }

            private void OnWorldTransformChanged(object? sender, EventArgs e)
            {
                SetNeedsReBound();
            }
        }

        class PlanetLightSource : SceneComponent, ILightSource
        {
            private readonly PlanetDoodad _doodad;

            /// <summary>
            /// Light comes from the planet's origin, not its visual location, with the displayed
            /// distance as the third coordinate.
            /// </summary>
            public Vector3 LightSource => _doodad._originLoc.ToVector3(_doodad._distance.Displayed);

            public PlanetLightSource(PlanetDoodad doodad)
            {
                _doodad = doodad ?? throw new ArgumentNullException(nameof(doodad));

                Activated += OnActivated;
                Deactivated += OnDeactivated;
            }

            /// <summary>
            /// Registers with the rendering of the node's root, which is assumed to be a SimRoot,
            /// only while the component is active.
            /// </summary>
            private void OnActivated(object? sender, EventArgs e)
            {
                ((SimRoot)Node.Root).Rendering.AddLightSource(this);
            }

            private void OnDeactivated(object? sender, EventArgs e)
            {
                ((SimRoot)Node.Root).Rendering.RemoveLightSource(this);
            }
        }

        class ProximityDamage : SceneComponent, IMinimapDoodad
        {
            /// <summary>
            /// Effect shape that follows a ship: intersections test the ship's world bounding
            /// circle, and random points are taken from Points.
            /// </summary>
            class CustomEffectInfo : ICustomEffectShape
            {
                public readonly Ship Ship;
                public readonly MultiMediaEffectNode Node;
                public readonly List<Vector2> Points = new List<Vector2>();

                public CustomEffectInfo(Ship ship, MultiMediaEffectNode node)
                {
                    Ship = ship;
                    Node = node;
                    node.Parameters.CustomShape = this;
                }

                bool ICustomEffectShape.IntersectsWith(RotRect rr)
                {
                    return Ship.WorldBoundingCircle.IntersectsWith(ref rr);
                }

                bool ICustomEffectShape.IntersectsWith(Circle c)
                {
                    return Ship.WorldBoundingCircle.IntersectsWith(ref c);
                }

                /// <summary>
                /// Returns the queried point unchanged.
                /// </summary>
                Vector2 ICustomEffectShape.FindClosestPoint(Vector2 point)
                {
                    return point;
                }

                Vector2 ICustomEffectShape.GetRandomPoint(Rand rand)
                {
                    return rand.SelectElement<Vector2>(Points);
                }
            }

            private readonly PlanetDoodad _doodad;
            private readonly PlanetDoodadRules.ProximityDamageRules _rules;
            private readonly DamageAvoider? _instantKillAvoider;
            private readonly DamageAvoider? _raycastAvoider;
            
            /// <summary>
            /// Keyed weakly by ship, so an entry goes away together with its ship.
            /// </summary>
            private readonly ConditionalWeakTable<Ship, CustomEffectInfo> _shipEffects
                = new ConditionalWeakTable<Ship, CustomEffectInfo>();

            public ProximityDamage(PlanetDoodad doodad, PlanetDoodadRules.ProximityDamageRules rules)
            {
                _doodad = doodad ?? throw new ArgumentNullException(nameof(doodad));
                _rules = rules ?? throw new ArgumentNullException(nameof(rules));

                // Rule radii are in origin scale units and halved, for example kill radius 3 at
                // origin scale 100 gives a world radius of 150.
                if (rules.InstantKillRadius is float killRadius)
                    _instantKillAvoider = new DamageAvoider(doodad, killRadius * _doodad._originScale / 2);

                if (rules.RaycastDamageRadius is float raycastRadius)
                    _raycastAvoider = new DamageAvoider(doodad, raycastRadius * _doodad._originScale / 2);

                doodad.WorldTransformChanged += OnWorldTransformChanged;

                FixedUpdateBucket = 7;
                RenderBucket = -1050;
                // The ring is drawn only when both a raycast radius and a ring are set, which
                // keeps the null-forgiving reads in Draw and GetRenderBounds valid.
                RenderingEnabled = rules.RaycastDamageRadius != null && rules.RaycastDamageCircle != null;
            }

            /// <summary>
            /// Draws the raycast radius ring on the minimap with its thickness scaled by
            /// pixelScale; the ring object belongs to the rules, so the thickness and UV rect it
            /// changes are put back afterwards.
            /// </summary>
            void IMinimapDoodad.DrawOnMinimap(float pixelScale, Halfling.Graphics.Color colorScale)
            {
                float radius = _rules.RaycastDamageRadius!.Value * _doodad._originScale / 2;
                var proxRing = _rules.RaycastDamageMinimapCircle!;
                float orgThickness = proxRing.Thickness;
                var orgUV = proxRing.UVRect;
                proxRing.Thickness *= pixelScale;
                // Inner radius is set so that the ring's outer edge falls on the damage radius.
                proxRing.InnerRadius = radius - proxRing.Thickness;

                Rect uvRect = orgUV;
                // UV width is stretched to a whole number of tiles around the circumference, for
                // example width 1, radius 150 and thickness 10 give ceil(94.2) = 95.
                uvRect.Width = Mathx.Ceiling(orgUV.Width * 2 * float.Pi * radius / orgThickness);

                proxRing.UVRect = uvRect;
                proxRing.Draw(App.Graphics, _doodad._originLoc, colorScale);

                proxRing.Thickness = orgThickness;
                proxRing.UVRect = orgUV;
            }

            protected override void OnComponentActivated()
            {
                if (_instantKillAvoider != null)
                    _doodad.Sim.Doodads.AddAvoidableDoodad(_instantKillAvoider);
                if (_raycastAvoider != null)
                    _doodad.Sim.Doodads.AddAvoidableDoodad(_raycastAvoider);

                // Same condition as in deactivation, so minimap add and remove stay paired.
                if(_rules.RaycastDamageRadius != null && _rules.RaycastDamageMinimapCircle != null)
                    _doodad.Sim.Doodads.AddMinimapDoodad(this);
            }

            protected override void OnComponentDeactivated()
            {
                if (_instantKillAvoider != null)
                    _doodad.Sim.Doodads.RemoveAvoidableDoodad(_instantKillAvoider);
                if (_raycastAvoider != null)
                    _doodad.Sim.Doodads.RemoveAvoidableDoodad(_raycastAvoider);
                if (_rules.RaycastDamageRadius != null && _rules.RaycastDamageMinimapCircle != null)
                    _doodad.Sim.Doodads.RemoveMinimapDoodad(this);

                // Continuous effects are ended only for ships still in a sim.
                foreach (var (ship, info) in _shipEffects)
                {
                    if (ship.Sim != null)
                        info.Node.EndContinuous();
                }
            }

            protected override void Draw(
                SceneViewport viewport,
                SceneCamera camera,
                SceneRoot root,
                RotRect viewRect)
            {
                // The ring shows only in a game whose GUI root widget is active.
                if (_doodad.Game == null || !_doodad.Game.Gui.RootWidget.SelfActive)
                    return;
                float radius = _rules.RaycastDamageRadius!.Value * _doodad._originScale / 2;
                var proxRing = _rules.RaycastDamageCircle!;
                float orgThickness = proxRing.Thickness;
                var orgUV = proxRing.UVRect;
                // Thickness follows the camera's scale raised to the rules' exponent, so the ring
                // can keep a steadier on-screen width as the view zooms.
                proxRing.Thickness *= Mathx.Pow(camera.Node.WorldUniformScale, _rules.RaycastDamageCircleThicknessZoomExponent);
                proxRing.InnerRadius = radius - proxRing.Thickness;


                Rect uvRect = orgUV;
                uvRect.Width = Mathx.Ceiling(orgUV.Width * 2 * float.Pi * radius / orgThickness);

                proxRing.UVRect = uvRect;
                proxRing.Draw(App.Graphics, _doodad._originLoc, Color.White);

                proxRing.Thickness = orgThickness;
                proxRing.UVRect = orgUV;
            }

            protected override Rect? GetRenderBounds(
                SceneViewport viewport,
                SceneCamera camera,
                SceneRoot root,
                RotRect viewRect)
            {
                // Bounds are the damage circle around the origin, not the planet's visual
                // location.
                return new Circle(ref _doodad._originLoc,
                    _rules.RaycastDamageRadius!.Value * _doodad._originScale / 2)
                    .BoundingRect;
            }

            private void OnWorldTransformChanged(object? sender, EventArgs e)
            {
                SetNeedsReBound();
            }

            /// <summary>
            /// Ships with parts inside the instant kill radius are destroyed, all their parts at
            /// once.
            /// </summary>
            protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
            {
                // Without an instant kill radius there is nothing to check each fixed update.
                if (_instantKillAvoider == null)
                    return;
                // The temporary list is released by the using at the end of the method.
                using var ships = TempList<Ship>.Alloc();
                _doodad.Sim.Ships.DetFindIntersectingWith(_instantKillAvoider.WorldCircle, ships);
                foreach (var ship in ships)
                    ship.SelfDestruct(Time.Zero, forceAllParts: true);
            }
        }

        /// <summary>
        /// Circle around the planet's origin that the doodads manager is given as something to
        /// avoid.
        /// </summary>
        class DamageAvoider : IAvoidableDoodad
        {
            private readonly PlanetDoodad _doodad;
            private readonly float _radius;

            public Circle WorldCircle
            {
                get => new Circle(ref _doodad._originLoc, _radius);
            }

            /// <summary>
            /// Infinite mass and zero velocity describe a fixed obstacle that cannot be pushed.
            /// </summary>
            float IAvoidableDoodad.Mass => float.PositiveInfinity;

            Vector2 IAvoidableDoodad.LinearVelocity => Vector2.Zero;

            public DamageAvoider(PlanetDoodad doodad, float radius)
            {
                _doodad = doodad;
                _radius = radius;
            }

            /// <summary>
            /// Reads the avoidance tags of the doodad's current rules; with no tags it matches
            /// nothing, otherwise it matches when any tag is shared.
            /// </summary>
            bool IAvoidableDoodad.MatchesTags(HashSet<ID<IAvoidableDoodad>> tags)
            {
                var rtags = _doodad.Rules.ProximityDamage!.AvoidanceTags;
                if (rtags == null)
                    return false;
                return tags.Overlaps(rtags);
            }
        }

        private PlanetRenderer _renderer;

        private PlanetLightSource? _lightSource;

        private ProximityDamage? _proximityDamage;

        /// <summary>
        /// Not serialized; the reader constructor rebuilds it from the rules' ID.
        /// </summary>
        private MPValue<ID<DoodadRules>> _style;
        [Serialize]
        private MPValue<uint> _seed;
        [Serialize]
        private Vector2 _originLoc;
        [Serialize]
        private float _originScale;
        [Serialize]
        private MPValue<float> _distance;
        /// <summary>
        /// Files without this value load with a texture scale of 1.
        /// </summary>
        [Serialize(Optional = true, DefaultValue = 1f)]
        private float _textureScale;

        public PlanetDoodadRules Rules => (PlanetDoodadRules)base.Rules;

        /// <summary>
        /// Setting a different confirmed style swaps the rules and rebuilds the renderer, light
        /// source and proximity damage; an equal one is only stored, with no rebuild.
        /// </summary>
        public MPValue<ID<DoodadRules>> Style
        {
            get => _style;
            set
            {
                bool dif = value.Confirmed != _style.Confirmed;
                if(dif)
                {
                    // The old renderer is disposed so that its level generation is cancelled.
                    Components.Remove(_renderer);
                    _renderer.Dispose();
                    if(_proximityDamage != null)
                    {
                        Components.Remove(_proximityDamage);
                        _proximityDamage = null;
                    }
                }

                _style = value;

                if (dif)
                {
                    // Scale and distance keep their relative place within the ranges, for example
                    // scale 150 in 100–200 is 0.5, which becomes 60 in a new range of 40–80.
                    float orgRelOriginScale = Mathx.InverseLerp(Rules.ScaleRange, _originScale);
                    float orgRelOriginDistance = Mathx.InverseLerp(Rules.DistanceRange, _distance.Confirmed);

                    base.Rules = GameApp.Rules.GetDoodadRules(_style.Confirmed);

                    _originScale = Mathx.Lerp(Rules.ScaleRange, orgRelOriginScale);
                    // The new distance is built only from the mapped confirmed value.
                    _distance = new MPValue<float>(Mathx.Lerp(Rules.DistanceRange, orgRelOriginDistance));

                    // A replaced renderer always generates level by level, whatever the doodad was
                    // first built with.
                    _renderer = new PlanetRenderer(this, Rules, instant: false, _textureScale);
                    Components.Add(_renderer);

                    if (Rules.IsLightSource)
                    {
                        if (_lightSource == null)
                        {
                            _lightSource = new PlanetLightSource(this);
                            Components.Add(_lightSource);
                        }
                    }
                    else
                    {
                        if (_lightSource != null)
                        {
                            Components.Remove(_lightSource);
                            _lightSource = null;
                        }
                    }

                    if (Rules.ProximityDamage != null)
                    {
                        _proximityDamage = new ProximityDamage(this, Rules.ProximityDamage);
                        Components.Add(_proximityDamage);
                    }
                }
            }
        }

        /// <summary>
        /// A different confirmed seed disposes the renderer and builds a new one, so the planet is
        /// generated again from the new seed; an equal seed is only stored.
        /// </summary>
        public MPValue<uint> Seed
        {
            get => _seed;
            set
            {
                bool dif = value.Confirmed != _seed.Confirmed;

                if (dif)
                {
                    Components.Remove(_renderer);
                    _renderer.Dispose();
                }

                _seed = value;

                if (dif)
                {
                    _renderer = new PlanetRenderer(this, Rules, instant: false, _textureScale);
                    Components.Add(_renderer);
                }
            }
        }

        public MPValue<float> Distance
        {
            get => _distance;
            set => _distance = value;
        }

        /// <summary>
        /// Bounding square of the planet's circle, turned by the doodad's world rotation.
        /// </summary>
        RotRect ISelectableSimObject.SelectionRect => _renderer.Circle.BoundingRect.RotateAroundCenter(
            WorldRotation);

        public PlanetDoodad(PlanetDoodadRules rules, uint seed, Vector2 originLoc, float originScale, float distance,
            bool instant, bool isForMenu = false, float textureScale = 1, ObjectID id = default) : base(rules, id)
        {
            _style = new MPValue<ID<DoodadRules>>(rules.ID);
            _seed = new MPValue<uint>(seed);
            _originLoc = originLoc;
            _originScale = originScale;
            _distance = new MPValue<float>(distance);
            _textureScale = textureScale;
            ConstructComponents(instant, isForMenu);
        }

        [GenericConstructor]
        public PlanetDoodad(GenericSerialReader reader) : base(reader)
        {
            // Style starts as the ID of the rules read by the base constructor.
            _style = new MPValue<ID<DoodadRules>>(Rules.ID);

            // Rotation is optional when read and defaults to zero; WriteTo writes it under the
            // same path.
            Rotation = reader.ReadOptionalFromPath("Rotation", Direction.Zero);

            // A loaded planet is made at once with the instant texture size.
            ConstructComponents(instant: true);
        }

        [MemberNotNull(nameof(_renderer))]
        private void ConstructComponents(bool instant, bool isForMenu = false)
        {
            _renderer = new PlanetRenderer(this, Rules, instant, _textureScale);
            Components.Add(_renderer);

            // Planets for a menu get only the renderer, with no light source and no proximity
            // damage.
            if (!isForMenu)
            {
                if (Rules.IsLightSource)
                {
                    _lightSource = new PlanetLightSource(this);
                    Components.Add(_lightSource);
                }

                if (Rules.ProximityDamage != null)
                {
                    _proximityDamage = new ProximityDamage(this, Rules.ProximityDamage);
                    Components.Add(_proximityDamage);
                }
            }
        }

        public override void WriteTo(GenericSerialWriter writer)
        {
            base.WriteTo(writer);

            writer.WriteToPath("Rotation", Rotation);
        }

        bool ISelectableSimObject.IntersectsWith(RotRect rr)
        {
            return _renderer.Circle.IntersectsWith(ref rr);
        }

        void IDeletableSimObject.DeleteSelf()
        {
            Sim.Doodads.Remove(this, true);
        }

        Vector2 ITransformableSimObject.WorldCenter => WorldLocation;

        Direction ITransformableSimObject.WorldRotation => WorldRotation;

        float ITransformableSimObject.WorldScale => WorldUniformScale;

        /// <summary>
        /// Smallest and largest visual scale the scale range allows under the sim camera at the
        /// confirmed distance.
        /// </summary>
        float ITransformableSimObject.MinWorldScale => GetScaleFactor(Sim.Camera.Camera, _distance.Confirmed)
            * Rules.ScaleRange.Min;

        float ITransformableSimObject.MaxWorldScale => GetScaleFactor(Sim.Camera.Camera, _distance.Confirmed)
            * Rules.ScaleRange.Max;

        /// <summary>
        /// Origin location and scale are stored as given, with no clamping; GetLocalTransform is
        /// where scale is clamped.
        /// </summary>
        bool ITransformableSimObject.SetLocalTransform(Vector2 localCenter, Direction localRot, float localScale)
        {
            _originLoc = localCenter;
            Rotation = localRot;
            _originScale = localScale;
            return true;
        }

        /// <summary>
        /// Converts a visual transform from editing back to origin form with the sim camera and the
        /// confirmed distance, and clamps the scale to the rules' range.
        /// </summary>
        void ITransformableSimObject.GetLocalTransform(Vector2 worldCenter, Direction worldRot, float worldScale,
            out Vector2 localCenter, out Direction localRot, out float localScale)
        {
            localCenter = GetOriginLocationFromVisual(Sim.Camera.Camera, worldCenter, _distance.Confirmed);
            localRot = worldRot;
            localScale = Mathx.Clamp(GetOriginScaleFromVisual(Sim.Camera.Camera, worldScale, _distance.Confirmed),
                Rules.ScaleRange);
        }

        void ITransformableSimObject.DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale,
            Halfling.Graphics.Color color)
        {
            _renderer.DrawGhost(worldCenter, worldRot, worldScale, color);
        }

        /// <summary>
        /// Ratio by which distance shrinks the planet: camera scale divided by camera scale plus
        /// distance, for example 10 and 30 give 0.25, and distance 0 gives 1.
        /// </summary>
        public static float GetScaleFactor(SceneCamera cam, float distance)
        {
            if (cam == null)
                throw new ArgumentNullException(nameof(cam));

            float camScale = cam.Node.WorldUniformScale;
            float visualDistance = camScale + distance;
            return camScale / visualDistance;
        }

        /// <summary>
        /// Complement of the scale factor, for example 10 and 30 give 0.75; a far planet gets a
        /// value near 1 and so stays near the camera's location.
        /// </summary>
        public static float GetParallax(SceneCamera cam, float distance)
        {
            if (cam == null)
                throw new ArgumentNullException(nameof(cam));

            float camScale = cam.Node.WorldUniformScale;
            float visualDistance = camScale + distance;
            return 1 - camScale / visualDistance;
        }

        /// <summary>
        /// Inverse of GetVisualScaleFromOrigin: visual 50 with factor 0.25 gives origin 200.
        /// </summary>
        public static float GetOriginScaleFromVisual(SceneCamera cam, float visualScale, float distance)
        {
            if (cam == null)
                throw new ArgumentNullException(nameof(cam));

            return visualScale / GetScaleFactor(cam, distance);
        }

        public static float GetVisualScaleFromOrigin(SceneCamera cam, float originScale, float distance)
        {
            if (cam == null)
                throw new ArgumentNullException(nameof(cam));

            return originScale * GetScaleFactor(cam, distance);
        }

        /// <summary>
        /// Where the planet is seen from the camera: its origin moved toward the camera by the
        /// parallax of its distance, so a far planet drifts less than the world as the camera pans.
        /// </summary>
        public Vector2 GetVisualLocation(SceneCamera cam, float distance)
        {
            if (cam == null)
                throw new ArgumentNullException(nameof(cam));

            // Origin (100, 0), camera at (0, 0) and parallax 0.75 give a visual location of (25,
            // 0).
            return Vector2.UnclampedLerp(_originLoc, cam.Node.WorldLocation, GetParallax(cam, distance));
        }

        /// <summary>
        /// Inverse of GetVisualLocation for the same camera and distance: the origin at which a
        /// planet is seen at the visual location.
        /// </summary>
        public static Vector2 GetOriginLocationFromVisual(SceneCamera cam, Vector2 visualLoc, float distance)
        {
            if (cam == null)
                throw new ArgumentNullException(nameof(cam));

            Vector2 camLoc = cam.Node.WorldLocation;
            // Divides the camera offset by the scale factor: with visual (25, 0), camera at (0, 0)
            // and factor 0.25 it gives back (100, 0).
            return camLoc + (visualLoc - camLoc) / GetScaleFactor(cam, distance);
        }

        private Vector3 GetLightNormal()
        {
            // Unlike the light source, which uses the displayed distance, this uses the confirmed
            // distance.
            Vector3 originLoc = _originLoc.ToVector3(_distance.Confirmed);
            return Sim.Rendering.GetLightNormal(originLoc);
        }

        /// <summary>
        /// The open config window, if any; at most one is kept per planet.
        /// </summary>
        private PlanetDoodadConfigWindow? _configWindow;
        void IConfigurableSimObject.ShowConfigWindow()
        {
            // A second request raises the open window instead of making another.
            if (_configWindow != null)
            {
                Game.Gui.FloatingWindows.Children.RaiseToFront(_configWindow);
                return;
            }

            var w = new PlanetDoodadConfigWindow(Game, this);
            Game.Gui.FloatingWindows.AddChild(w);
            Vector2 center = Game.Gui.FloatingWindows.ScreenRect.Center;
            Vector2 size = w.ScreenRect.Size;
            // The new window is centred in the floating windows area, keeping its own size.
            w.ScreenRect = Rect.CenteredOn(ref center, ref size);
            w.SelfActive = true;
            // Deactivating the window frees the slot for a new one, and the window is unparented
            // once it stops rendering.
            w.SelfDeactivated += delegate { _configWindow = null; };
            w.SelfRenderingDeactivated += delegate { w.Unparent(); };

            _configWindow = w;
        }
    }
}
