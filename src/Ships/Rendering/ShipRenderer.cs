/*
 * Draws a ship from per-layer quad batches and keeps those batches, crew quads and icon targets
 * alive for the ship's lifetime. Each frame, Draw culls ships that are tiny on screen, flushes
 * pending geometry refreshes and queues the renderer into five render stages. Those stages call
 * DrawStage, which sets the light and bounds shader constants and draws each layer through its
 * optional stencil, diffuse, normals and light passes. The FTL animations drive a 0-to-1 progress
 * value that other members read as IntensityDampenFactor and IsDoingFtlAnimation. Part and
 * transform events mark the render bounds as needing recomputation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Data;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Ftl;
using Garvetix.Simulation;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Logging;
using Halfling.Scene2D;
using Halfling.Timing;
using JetBrains.Annotations;

namespace Garvetix.Ships.Rendering
{
    partial class ShipRenderer : PermanentShipComponent, IDisposable
    {
        /// <summary>
        /// Added on every side of the world-space part bounds in GetRenderBounds.
        /// </summary>
        public const float BOUNDS_EXTEND = 3f; //because i need to hard code it somewhere.

        public ShipRules Rules => Ship.Rules;

        public float RoofOpacity { get; private set; }

        /// <summary>
        /// Inverse lerp of the FTL progress from CropTime.Max toward CropTime.Min, so the factor
        /// reaches 0 at the Max end and 1 at the Min end.
        /// </summary>
        public float IntensityDampenFactor =>
            Mathx.InverseLerp((float)Rules.FtlEffects.CropTime.Max, (float)Rules.FtlEffects.CropTime.Min, _ftlEffect);

        public bool IsDoingFtlAnimation => _ftlEffect > 0;

        /// <summary>
        /// FTL progress: jump-out raises it from 0 to 1, jump-in lowers it from 1 to 0, and 0 means
        /// no animation is running.
        /// </summary>
        float _ftlEffect;

        /// <summary>
        /// Both layer maps are filled together in GetLayerQuads and point at the same
        /// AtlasQuadManager instances, one looked up by ID and one by rules object.
        /// </summary>
        readonly Dictionary<ID<ShipRenderLayerRules>, AtlasQuadManager> _layersByID =
            new Dictionary<ID<ShipRenderLayerRules>, AtlasQuadManager>();

        readonly Dictionary<ShipRenderLayerRules, AtlasQuadManager> _layersByRules =
            new Dictionary<ShipRenderLayerRules, AtlasQuadManager>();

        /// <summary>
        /// Objects waiting to rebuild their geometry; the set drops duplicate registrations and is
        /// emptied after each flush.
        /// </summary>
        readonly HashSet<IGeometryRefreshable> _geometryRefreshes = new HashSet<IGeometryRefreshable>();

        /// <summary>
        /// Maps the first of each crew member's two quad slots to that crew member, so a
        /// swap-remove can tell the moved crew its new index.
        /// </summary>
        readonly Dictionary<int, ShipCrew> _crewByStartIndex = new Dictionary<int, ShipCrew>();

        public GraphicsList<CrewQuadStatic> CrewQuadsStatic { get; } =
            new GraphicsList<CrewQuadStatic>(App.Graphics, PerformanceMode.Static);

        public GraphicsList<CrewQuadDynamic> CrewQuadsDynamic { get; } =
            new GraphicsList<CrewQuadDynamic>(App.Graphics, PerformanceMode.Static);

        readonly Queue<Action> _preCrewDrawCallbacks = new Queue<Action>();

        Direction _worldJumpDirection;

        /// <summary>
        /// Three decal layers, each holding one dynamic quad manager per roof atlas texture.
        /// </summary>
        readonly PrimitiveManager<Quad>[][] _decalLayerQuads = new PrimitiveManager<Quad>[3][];

        class IconInfo
        {
            public RenderTarget Icon;
            public uint ChangeCount;
        }

        readonly Dictionary<ShipIconType, IconInfo> _icons = new Dictionary<ShipIconType, IconInfo>();


        /// <summary>
        /// Registers itself in the ship's components, so the caller does not add it again.
        /// </summary>
        public ShipRenderer(Ship ship) : base(ship)
        {
            if (ship is null)
                throw new ArgumentNullException(nameof(ship));
            RenderBucket = -1003;
            RenderLayer = 1;

            for (int i = 0; i < 3; i++)
            {
                ref var arr = ref _decalLayerQuads[i];
                // With no roof atlas textures each decal layer gets an empty array, so later loops
                // over it do nothing.
                arr = new PrimitiveManager<Quad>[ship.Rules.Roofs.AtlasTextures?.Length ?? 0];
                for (int j = 0; j < arr.Length; j++)
                    arr[j] = new PrimitiveManager<Quad>(App.Graphics, PerformanceMode.Dynamic);
            }

            ship.Components.Add(this);
            new ExternalWallsManager(ship);
        }

        public void Dispose()
        {
            // Only the rules-keyed map is disposed, because the ID-keyed map holds the same
            // managers and disposing both would dispose each twice.
            foreach (var mgr in _layersByRules.Values)
                mgr.Dispose();
            _layersByRules.Clear();
            _layersByID.Clear();
            CrewQuadsStatic.Dispose();
            CrewQuadsDynamic.Dispose();

            for (int i = 0; i < _decalLayerQuads.Length; i++)
                foreach (var mgr in _decalLayerQuads[i])
                    mgr.Dispose();
            foreach (var ic in _icons.Values)
                ic.Icon?.Dispose();
            _icons.Clear();
        }

        /// <summary>
        /// Creates the layer's quad manager on first request and stores it under both its ID and
        /// its rules. Any failure, such as a lookup of an unknown ID in RenderLayers, logs the ID
        /// and rethrows the same exception.
        /// </summary>
        public AtlasQuadManager GetLayerQuads(ID<ShipRenderLayerRules> layerID)
        {
            try
            {
                if (!_layersByID.TryGetValue(layerID, out var mgr))
                {
                    var rules = Ship.Rules.RenderLayers[layerID];
                    mgr = new AtlasQuadManager(Ship, PerformanceMode.Static);
                    _layersByID.Add(layerID, mgr);
                    _layersByRules.Add(rules, mgr);
                }

                return mgr;
            }
            catch
            {
                Logger.Log("Layer ID: " + layerID.ToString());
                throw;
            }
        }

        public PrimitiveManager<Quad>[] GetDecalLayerQuads(int layer) => _decalLayerQuads[layer];


        /// <summary>
        /// The first request for a type creates its IconInfo. Every call, including later ones,
        /// passes it to RefreshIcon with the requested resolution before returning its Icon.
        /// </summary>
        public Texture GetIcon(ShipIconType type, IntVector2 resolution)
        {
            if (!_icons.TryGetValue(type, out IconInfo info))
                _icons.Add(type, info = new IconInfo());
            RefreshIcon(info, resolution);
            return info.Icon;
        }

        public void DrawIcon(ShipIconType type, IntVector2 resolution, Rect r, Direction rot, Color color, Shader shaderOverride = null) =>
            DrawIcon(type, resolution, r.RotateAroundCenter(rot), color, shaderOverride);


        /// <summary>
        /// Draws all four layer groups with one color using each layer's ghost material, from
        /// lowest to highest, so higher groups land over lower ones. A ship with no parts draws
        /// nothing.
        /// </summary>
        public void DrawLocalShipGhost
        (
            Color color,
            Shader shaderOverride = null,
            TargetBlendMode? blendModeOverride = null
        )
        {
            if (Ship.Parts.Count == 0)
                return;

            // Pending geometry is rebuilt first so the ghost reflects the current parts.
            RefreshGeometry();

            int n = Rules.LowestRenderLayers.Count;
            for (int i = 0; i < n; i++)
                DrawGhostLayer(color, Rules.LowestRenderLayers[i], shaderOverride, blendModeOverride);

            n = Rules.LowRenderLayers.Count;
            for (int i = 0; i < n; i++)
                DrawGhostLayer(color, Rules.LowRenderLayers[i], shaderOverride, blendModeOverride);

            n = Rules.HighRenderLayers.Count;
            for (int i = 0; i < n; i++)
                DrawGhostLayer(color, Rules.HighRenderLayers[i], shaderOverride, blendModeOverride);

            n = Rules.HighestRenderLayers.Count;
            for (int i = 0; i < n; i++)
                DrawGhostLayer(color, Rules.HighestRenderLayers[i], shaderOverride, blendModeOverride);
        }


        /// <summary>
        /// The returned render target is not kept in _icons, so Dispose does not free it and the
        /// caller owns it.
        /// </summary>
        public Texture CaptureScreenShot(IntVector2 imageSize, bool showRoof)
        {
            var graphics = App.Graphics;

            var target = graphics.CreateRenderTarget(imageSize);
            CaptureScreenShot(target, showRoof);
            return target;
        }
        

        /// <summary>
        /// Returns false if the object is already pending, because the set ignores duplicates.
        /// </summary>
        public bool RegisterGeometryRefresh(IGeometryRefreshable toRefresh)
        {
            return _geometryRefreshes.Add(toRefresh);
        }


        public bool UnregisterGeometryRefresh(IGeometryRefreshable toRefresh)
        {
            return _geometryRefreshes.Remove(toRefresh);
        }


        /// <summary>
        /// Runs each pending refresh once and then forgets it, so an object must register again to
        /// be refreshed on a later flush.
        /// </summary>
        public void RefreshGeometry()
        {
            foreach (var r in _geometryRefreshes)
                r.RefreshGeometry(Ship);
            _geometryRefreshes.Clear();
        }


        public void OnWillRender()
        {
            RefreshGeometry();
        }


        /// <summary>
        /// Reserves two consecutive slots in both the static and dynamic crew lists and returns the
        /// first. Example: with 4 static quads it returns 4 and both lists grow by two.
        /// Dictionary.Add throws if that start index is already mapped.
        /// </summary>
        public int AllocCrewQuads(ShipCrew crew)
        {
            if (crew is null)
                throw new ArgumentNullException(nameof(crew));

            int startIndex = CrewQuadsStatic.Count;
            _crewByStartIndex.Add(startIndex, crew);
            CrewQuadsStatic.Add(default);
            CrewQuadsStatic.Add(default);
            CrewQuadsDynamic.Add(default);
            CrewQuadsDynamic.Add(default);
            return startIndex;
        }


        /// <summary>
        /// Precondition: startIndex must come from AllocCrewQuads and not yet be released. Example
        /// with crews at 0, 2 and 4: releasing 0 copies slots 4 and 5 into 0 and 1, remaps the crew
        /// from key 4 to key 0, tells it its new index, then trims slots 4 and 5. Releasing 4 just
        /// removes its key and trims.
        /// </summary>
        public void ReleaseCrewQuads(int startIndex)
        {
            // Swap me out with the last quads:

            int lastIndex = CrewQuadsStatic.Count - 2;
            if (startIndex < lastIndex)
            {
                for (int i = 0; i < 2; i++)
                {
                    CrewQuadsStatic[startIndex + i] = CrewQuadsStatic[lastIndex + i];
                    CrewQuadsDynamic[startIndex + i] = CrewQuadsDynamic[lastIndex + i];
                }
                var lastCrew = _crewByStartIndex[lastIndex];
                _crewByStartIndex[startIndex] = lastCrew;
                _crewByStartIndex.Remove(lastIndex);

                // The moved crew must learn its new index, or it would keep writing to slots that
                // are about to be removed.
                lastCrew.OnNewQuadsStartIndex(startIndex);
            }
            else
                _crewByStartIndex.Remove(startIndex);
            CrewQuadsStatic.RemoveRange(lastIndex, 2);
            CrewQuadsDynamic.RemoveRange(lastIndex, 2);
        }

        

        public async Task AnimateFtlJumpOut(Direction worldJumpDirection, Ship gateShip = null)
        {
            if (Sim is null)
                throw new InvalidOperationException($"{nameof(Sim)} is null.");

            _ftlEffect = 0;
            // The stored direction is turned 180 degrees on jump-out, while jump-in stores it as
            // given.
            _worldJumpDirection = worldJumpDirection + Angle.OneEighty;
            await Sim.Clock.UntilElapsed(App.Rand.Time(Rules.FtlEffects.JumpOutDelay));
            // The simulation can be gone after the random delay, and then the animation stops
            // without playing effects.
            if (Sim is null)
                return;

            Circle ourCircle = Ship.WorldBoundingCircle;
            Vector2 cameraLocation = Sim.Camera.WorldLocation;
            // The effect plays at the point of the ship's bounding circle nearest the camera.
            Vector2 probablyOnCamera = ourCircle.ClampPoint(ref cameraLocation);
            var mediaEffect = MultiMediaEffectNode.Alloc(Rules.FtlEffects.JumpOutMediaEffects, Sim, probablyOnCamera, Ship.Rotation, Ship.WorldUniformScale);
            // The effect moves with the ship by taking its current linear velocity as both frame
            // of reference and world velocity.
            mediaEffect.Parameters.FrameOfReference = (Vector2)Ship.Physics.Body.LinearVelocity;
            mediaEffect.Parameters.WorldVelocity = mediaEffect.Parameters.FrameOfReference;
            mediaEffect.PlayOneShot();

            if (gateShip is not null)
            {
                foreach (FtlDrive ftl in Ship.Ftl)
                    ftl.PlayJumpOutMediaEffects(gateShip);
            }

            while (_ftlEffect < 1f)
            {
                // Progress climbs by DeltaTime / TotalDuration each update and is capped at 1.
                // Example: TotalDuration 2 and DeltaTime 0.5 reach 1 after four updates.
                _ftlEffect = Mathx.Min(_ftlEffect + Sim.Clock.DeltaTime / Rules.FtlEffects.TotalDuration, 1);
                await Sim.UntilAfterUpdate();
                if (Sim is null)
                {
                    // Losing the simulation mid-jump leaves the ship fully jumped out.
                    _ftlEffect = 1;
                    return;
                }
            }
        }

        public async Task AnimateFtlJumpIn(Direction worldJumpDirection, Ship gateShip = null)
        {
            if (Sim is null)
                throw new InvalidOperationException($"{nameof(Sim)} is null.");

            // Starts fully jumped out, so the ship stays hidden through the jump-in delay until
            // progress counts down.
            _ftlEffect = 1f;
            _worldJumpDirection = worldJumpDirection;
            await Sim.Clock.UntilElapsed(App.Rand.Time(Rules.FtlEffects.JumpInDelay));
            if (Sim is null)
            {
                _ftlEffect = 0;
                return;
            }

            Circle ourCircle = Ship.WorldBoundingCircle;
            Vector2 cameraLocation = Sim.Camera.WorldLocation;
            Vector2 probablyOnCamera = ourCircle.ClampPoint(ref cameraLocation);
            var mediaEffect = MultiMediaEffectNode.Alloc(Rules.FtlEffects.JumpInMediaEffects, Sim, probablyOnCamera, Ship.Rotation, Ship.WorldUniformScale);
            mediaEffect.Parameters.FrameOfReference = (Vector2)Ship.Physics.Body.LinearVelocity;
            mediaEffect.Parameters.WorldVelocity = mediaEffect.Parameters.FrameOfReference;
            mediaEffect.PlayOneShot();

            if (gateShip is not null)
            {
                foreach (FtlDrive ftl in Ship.Ftl)
                    ftl.PlayJumpInMediaEffects(gateShip);
            }

            while (_ftlEffect > 0f)
            {
                // Mirror of jump-out: progress falls by DeltaTime / TotalDuration each update and
                // stops at 0.
                _ftlEffect = Mathx.Max(_ftlEffect - Sim.Clock.DeltaTime / Rules.FtlEffects.TotalDuration, 0);
                await Sim.UntilAfterUpdate();
                if (Sim is null)
                {
                    _ftlEffect = 0;
                    return;
                }
            }
        }

        /// <summary>
        /// Callbacks are kept in first-in, first-out order.
        /// </summary>
        public void EnqueueOneTimePreCrewDrawCallback(Action callback) => _preCrewDrawCallbacks.Enqueue(callback);

        
        protected override void OnComponentActivated()
        {
            // These subscriptions must match the unsubscriptions in OnComponentDeactivated, or
            // handlers outlive deactivation.
            Ship.WorldTransformChanged += OnWorldTransformChanged;
            Ship.Parts.PartAdded += OnPartsChanged;
            Ship.Parts.PartRemoved += OnPartsChanged;
            // Starts at the current target value rather than at the property's default.
            RoofOpacity = GetTargetRoofOpacity();
        }


        protected override void OnComponentDeactivated()
        {
            Ship.WorldTransformChanged -= OnWorldTransformChanged;
            Ship.Parts.PartAdded -= OnPartsChanged;
            Ship.Parts.PartRemoved -= OnPartsChanged;
        }


        /// <summary>
        /// The render bounds depend on the world transform, so any move marks them stale.
        /// </summary>
        void OnWorldTransformChanged(object sender, EventArgs e) => SetNeedsReBound();


        void OnPartsChanged(Part part)
        {
            // Parts changes bump the change counter and also make the bounds stale.
            _changeCount++;
            SetNeedsReBound();
        }


        /// <summary>
        /// Returns 1 to show the roof and 0 to hide it. A forced setting for this ship wins, then
        /// the special sight provider while a game is running. Otherwise the roof shows unless
        /// roofs are off globally and the ship is both viewable by the local player and selected.
        /// </summary>
        float GetTargetRoofOpacity()
        {
            if (Sim.Rendering.ForceShowRoofs.TryGetValue(Ship, out bool should))
                return should ? 1 : 0;
            if (Game is not null && Ship.SpecialSightProvider?.ShowInterior() is bool showInterior)
                return showInterior ? 0 : 1;
            return Sim.Rendering.ShowRoofs || !Ship.IsViewableByLocalPlayer || !Ship.IsSelected ? 1 : 0;
        }


        /// <summary>
        /// Layers draw in list order with one shared light normal, bounds constant and color
        /// factor. Color precedence is the override, then the overlay factor, then white.
        /// </summary>
        void DrawStage(List<ShipRenderLayerRules> layers, RenderTarget stencilTarget, RenderTarget normalsTarget, RenderTarget diffuseTarget, RenderTarget lightBuffer, RenderTarget roofDecalsTarget, float roofOpacity, bool suppressIndicators, Color? overrideColorFactor = null)
        {
            var lightNormal = Sim?.Rendering.GetLightNormal(new Vector3(Ship.WorldCenter, 0f)) ?? SimRoot.DefaultLightNormal;
            if (Sim is not null)
            {
                var lightXY = lightNormal.XY;
                SceneNode refToUse;
                if (Sim.Rendering.IsRenderingMiniview)
                    refToUse = ((SceneComponent)Game.Gui.Miniview.Camera).Node;
                else
                    refToUse = Sim.Camera;
                // The light direction is turned by the negative rotation of the active camera, the
                // miniview camera while the miniview is rendering. Example: a camera rotated 90
                // degrees turns the light's XY by -90 degrees.
                lightNormal.XY = lightXY.RotateAroundOrigin(-refToUse.WorldRotation);
            }

            App.Graphics.SetVector3(ShaderConstantIDs.LightNormal, lightNormal);
            App.Graphics.SetVector4(ShaderConstantIDs.ShipBounds, GetShipBoundsConstant());
            Color shipColorFactor = overrideColorFactor ?? Sim?.Overlays.GetShipColorFactor(Ship) ?? Color.White;

            if (roofDecalsTarget is not null)
                SetupRoofRendering(roofDecalsTarget);

            int n = layers.Count;
            for (int i = 0; i < n; i++)
                DrawLayer(layers[i], stencilTarget, normalsTarget, diffuseTarget, lightBuffer, shipColorFactor, roofOpacity, suppressIndicators);
        }


        Vector4 GetShipBoundsConstant()
        {
            // A ship with no parts sends the default Rect as its bounds.
            Rect bounds = (Rect)(Ship.Parts.BoundingRect ?? default);
            return new(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
        }


        void DrawLayer
        (
            ShipRenderLayerRules srlr,
            RenderTarget stencilTarget,
            RenderTarget normalsTarget,
            RenderTarget diffuseTarget,
            RenderTarget lightBuffer,
            Color shipColorFactor,
            float roofOpacity,
            bool suppressIndicators
        )
        {
            // A layer is skipped for local-player-only ships the player cannot view, without fancy
            // lighting when it needs it, and for indicators when they are suppressed, disabled or
            // the GUI root is inactive.
            if (srlr.DrawForLocalPlayerOnly && Game is not null && !Ship.IsViewableByLocalPlayer)
                return;
            if (srlr.DrawWithFancyLightingOnly && !Settings.FancyLighting)
                return;
            if (srlr.IsIndicators)
            {
                if (suppressIndicators || !Settings.ShowOnShipIndicators || Game is not null && !Game.Gui.RootWidget.SelfActive)
                    return;
            }

            if (!_layersByRules.TryGetValue(srlr, out AtlasQuadManager aqm) || aqm.Count == 0)
                return;

            // Roof layers take roofOpacity into alpha. Example: alpha 1 with roofOpacity 0 gives
            // 0, and the layer is skipped.
            if (srlr.IsRoof)
                shipColorFactor.A *= roofOpacity;
            if (shipColorFactor.A <= 0)
                return;

            // Passes run in a fixed order: stencil, diffuse, normals, light, and then the main
            // material on the current target. Each offscreen pass is bound as a texture
            // afterwards, so later passes and materials can sample it.
            if (srlr.StencilMaterial != null && stencilTarget is not null)
                callMat(srlr.StencilMaterial, stencilTarget, ShaderConstantIDs.StencilTarget);
            if (srlr.DiffuseMaterial != null && diffuseTarget is not null)
                callMat(srlr.DiffuseMaterial, diffuseTarget, ShaderConstantIDs.DiffuseTarget);
            if (srlr.NormalsMaterial != null && normalsTarget is not null)
                callMat(srlr.NormalsMaterial, normalsTarget, ShaderConstantIDs.NormalsTarget);
            if (srlr.LightMaterial is not null && lightBuffer is not null)
                callMat(srlr.LightMaterial, lightBuffer, null);
            if (srlr.Material != null)
                call(srlr.Material);


            // Renders one pass into its own target and then restores the previous target and
            // viewport. The texture constant is cleared first so the target is not bound for
            // sampling while being drawn into, then set to the target after.
            void callMat(Material mat, RenderTarget target, ShaderConstantID? scid)
            {
                var prevTarget = App.Graphics.RenderTarget;
                var prevViewport = App.Graphics.Viewport;

                if (scid is ShaderConstantID id)
                    App.Graphics.SetTexture(id, null);

                App.Graphics.RenderTarget = target;
                App.Graphics.Viewport = null;
                call(mat);

                App.Graphics.RenderTarget = prevTarget;
                App.Graphics.Viewport = prevViewport;

                if (scid is ShaderConstantID id2)
                    App.Graphics.SetTexture(id2, target);
            }


            void call(Material mat)
            {
                App.Graphics.SetToMaterial(mat);

                App.Graphics.Color = shipColorFactor;
                aqm.DrawForEachTexture(srlr.AtlasTextures);
            }
        }

        void DrawGhostLayer(Color color, ShipRenderLayerRules rules, Shader shaderOverride, TargetBlendMode? blendModeOverride)
        {
            if (rules.GhostMaterial is null)
                return;

            if (_layersByRules.TryGetValue(rules, out AtlasQuadManager aqm) &&
                aqm.Count > 0)
            {
                // Overrides are applied after the material is set, so they replace the material's
                // shader and blend mode.
                App.Graphics.SetToMaterial(rules.GhostMaterial);

                if (shaderOverride is not null)
                    App.Graphics.Shader = shaderOverride;
                if (blendModeOverride is TargetBlendMode blendMode)
                    App.Graphics.TargetBlendMode = blendMode;

                App.Graphics.Color = color;
                aqm.DrawForEachTexture(rules.AtlasTextures);
            }
        }


        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            // Compares a squared screen length, so 0.0625 means a bounding radius under 0.25
            // screen units skips drawing.
            float onScreenSize = viewport.TransformScreenOffsetFromWorld(new Vector2(Ship.WorldBoundingRadius, 0)).LengthSquared;
            if (onScreenSize < 0.0625f)
                return;
            
            OnWillRender();

            // The five stages are queued in this order: lowest, lower, crew, upper and indicators.
            Sim.Rendering.ShipLowestStage.QueueRender(this);
            Sim.Rendering.ShipLowerStage.QueueRender(this);
            Sim.Rendering.ShipCrewStage.QueueRender(this);
            Sim.Rendering.ShipUpperStage.QueueRender(this);
            Sim.Rendering.ShipIndicatorsStage.QueueRender(this);
        }


        protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect) =>
            GetRenderBounds();

        /// <summary>
        /// Null when the ship has no parts. Otherwise the part rectangle is taken to world space
        /// and grown by BOUNDS_EXTEND on each side.
        /// </summary>
        protected Rect? GetRenderBounds() =>
            Ship.Parts.BoundingRect is IntRect r ? Ship.TransformShapeToWorld<Rect>(r).Inflate(BOUNDS_EXTEND) : null;
    }
}
