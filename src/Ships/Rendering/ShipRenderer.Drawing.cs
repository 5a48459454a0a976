using System;
using Garvetix.Ships.Paint;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Ships.Rendering
{
    partial class ShipRenderer
    {
        /// <summary>
        /// Bumped whenever the ship's parts change, so icons drawn before are drawn again.
        /// </summary>
        uint _changeCount;

        /// <summary>
        /// Draws this ship's share of one of the sim's ship render stages, in ship space, into the
        /// sim's render targets. The roof fades towards its target opacity once a frame, at the
        /// lowest stage. While the ship is being edited, its indicators are not drawn.
        /// </summary>
        public void DrawStage(ShipRenderStage stage, bool editingShip)
        {
            if (Sim is null)
                return;

            if (stage == ShipRenderStage.Lowest)
                UpdateRoofOpacity();

            var rendering = Sim.Rendering;
            using (App.Graphics.PushTransformMultiply(Ship.WorldTransform))
            {
                SetFtlConstants();
                switch (stage)
                {
                    case ShipRenderStage.Lowest:
                        DrawStage(Rules.LowestRenderLayers, rendering.StencilTarget, rendering.NormalsTarget, rendering.DiffuseTarget, rendering.LightBuffer, null, RoofOpacity, editingShip);
                        break;
                    case ShipRenderStage.Low:
                        DrawStage(Rules.LowRenderLayers, rendering.StencilTarget, rendering.NormalsTarget, rendering.DiffuseTarget, rendering.LightBuffer, null, RoofOpacity, editingShip);
                        break;
                    case ShipRenderStage.Crew:
                        DrawCrew();
                        break;
                    case ShipRenderStage.High:
                        DrawStage(Rules.HighRenderLayers, rendering.StencilTarget, rendering.NormalsTarget, rendering.DiffuseTarget, rendering.LightBuffer, rendering.RoofDecalsTarget, RoofOpacity, editingShip);
                        break;
                    case ShipRenderStage.Highest:
                        DrawStage(Rules.HighestRenderLayers, rendering.StencilTarget, rendering.NormalsTarget, rendering.DiffuseTarget, rendering.LightBuffer, null, RoofOpacity, editingShip);
                        break;
                    default:
                        throw new NotSupportedException($"Unknown {nameof(ShipRenderStage)} '{stage}'.");
                }
            }
        }

        /// <summary>
        /// Draws the ship's ghost (see DrawLocalShipGhost) with its center at worldCenter, turned
        /// to worldRot.
        /// </summary>
        public void DrawShipGhost(Vector2 worldCenter, Direction worldRot, Color color)
        {
            var location = worldCenter - Ship.LocalCenter.RotateAroundOrigin(worldRot.Radians);
            using (App.Graphics.PushTransformMultiply(Matrix.Transform2D(location, worldRot.Radians, 1f)))
                DrawLocalShipGhost(color);
        }

        /// <summary>
        /// Draws the whole ship, unlit, into the target, its parts' bounds filling it. Without
        /// showRoof the roofs are left out.
        /// </summary>
        public void CaptureScreenShot(RenderTarget target, bool showRoof)
        {
            if (target is null)
                throw new ArgumentNullException(nameof(target));

            RefreshGeometry();

            IntRect bounds = Ship.Parts.BoundingRect ?? new IntRect(0, 0, 1, 1);
            IntVector2 size = target.PixelSize;
            float scale = Mathx.Min(size.X / (float)bounds.Width, size.Y / (float)bounds.Height);
            var roofDecalsTarget = showRoof ? App.Graphics.CreateRenderTarget(size) : null;

            using (App.Graphics.PushRenderTarget(target))
            using (App.Graphics.PushViewport(null))
            using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(size.X, size.Y)))
            using (App.Graphics.PushTransformMultiply(Matrix.Translation((size.X - bounds.Width * scale) / 2f, (size.Y - bounds.Height * scale) / 2f)))
            using (App.Graphics.PushTransformMultiply(Matrix.Scaling(scale, scale)))
            using (App.Graphics.PushTransformMultiply(Matrix.Translation(-bounds.Left, -bounds.Top)))
            {
                App.Graphics.Clear(Color.Zero);
                float roofOpacity = showRoof ? 1f : 0f;
                DrawStage(Rules.LowestRenderLayers, null, null, null, null, null, roofOpacity, true, Color.White);
                DrawStage(Rules.LowRenderLayers, null, null, null, null, null, roofOpacity, true, Color.White);
                DrawStage(Rules.HighRenderLayers, null, null, null, null, roofDecalsTarget, roofOpacity, true, Color.White);
                DrawStage(Rules.HighestRenderLayers, null, null, null, null, null, roofOpacity, true, Color.White);
            }

            roofDecalsTarget?.Dispose();
        }

        /// <summary>
        /// Draws the whole ship into a new texture, one cell of the ship taking as many pixels as a
        /// tile of the roof decal art. An empty ship gives a one-cell texture.
        /// </summary>
        public Texture CaptureFullSizeScreenShot(bool showRoof)
        {
            IntRect bounds = Ship.Parts.BoundingRect ?? new IntRect(0, 0, 1, 1);
            IntVector2 pixelsPerCell = Rules.Roofs.DecalSizePerTile;
            var size = new IntVector2(Mathx.Max(1, bounds.Width * pixelsPerCell.X), Mathx.Max(1, bounds.Height * pixelsPerCell.Y));
            var target = App.Graphics.CreateRenderTarget(size);
            CaptureScreenShot(target, showRoof);
            return target;
        }

        /// <summary>
        /// Draws the icon again when it has none yet, when its resolution changed, or when the
        /// ship's parts changed since it was drawn.
        /// </summary>
        void RefreshIcon(IconInfo info, IntVector2 resolution)
        {
            if (info.Icon is not null && !info.Icon.IsDisposed && info.Icon.PixelSize == resolution && info.ChangeCount == _changeCount)
                return;

            if (info.Icon is null || info.Icon.IsDisposed || info.Icon.PixelSize != resolution)
            {
                info.Icon?.Dispose();
                info.Icon = App.Graphics.CreateRenderTarget(resolution);
            }
            CaptureScreenShot(info.Icon, true);
            info.ChangeCount = _changeCount;
        }

        public void DrawIcon(ShipIconType type, IntVector2 resolution, RotRect r, Color color, Shader shaderOverride = null)
        {
            var icon = GetIcon(type, resolution);
            App.Graphics.SetToMaterial();
            if (shaderOverride is not null)
                App.Graphics.Shader = shaderOverride;
            App.Graphics.Texture = icon;
            App.Graphics.Draw(new Quad(r.Corner1, r.Corner2, r.Corner4, r.Corner3, color));
        }

        /// <summary>
        /// Draws the three decal layers into the roof decals target, layer i into colour channel i
        /// (red, green, blue), and hands the roof shaders that target with the ship's roof colour,
        /// roof texture and decal colours.
        /// </summary>
        void SetupRoofRendering(RenderTarget roofDecalsTarget)
        {
            var roofs = Rules.Roofs;
            var metadata = Ship.Metadata;

            App.Graphics.SetTexture(ShaderConstantIDs.RoofDecalsTarget, null);
            using (App.Graphics.PushRenderTarget(roofDecalsTarget))
            using (App.Graphics.PushViewport(null))
            {
                App.Graphics.Clear(Color.Zero);
                App.Graphics.SetToMaterial();
                App.Graphics.TargetBlendMode = TargetBlendMode.Max;
                for (int layer = 0; layer < _decalLayerQuads.Length; layer++)
                {
                    App.Graphics.Color = layer switch { 0 => Color.Red, 1 => Color.Green, _ => Color.Blue };
                    var quads = _decalLayerQuads[layer];
                    for (int page = 0; page < quads.Length && page < (roofs.AtlasTextures?.Length ?? 0); page++)
                    {
                        App.Graphics.Texture = roofs.AtlasTextures[page];
                        quads[page].Draw(App.Graphics);
                    }
                }
            }
            App.Graphics.SetTexture(ShaderConstantIDs.RoofDecalsTarget, roofDecalsTarget);

            App.Graphics.SetColor(ShaderConstantIDs.RoofBaseColor, metadata.RoofBaseColor);
            App.Graphics.SetFloat(ShaderConstantIDs.RoofBaseAlpha, metadata.RoofBaseColor.A);
            App.Graphics.SetTexture(ShaderConstantIDs.RoofBaseTexture, metadata.RoofBaseTexture);
            App.Graphics.SetVector2(ShaderConstantIDs.RoofBaseTextureScale, new Vector2(1f / roofs.RoofTextureSizePerTile.X, 1f / roofs.RoofTextureSizePerTile.Y));
            for (int i = 0; i < metadata.RoofDecalColors.Length && i < ShaderConstantIDs.RoofDecalColors.Length; i++)
                App.Graphics.SetColor(ShaderConstantIDs.RoofDecalColors[i], metadata.RoofDecalColors[i]);
        }

        /// <summary>
        /// Runs the callbacks queued for before the crew, then draws the crew standing on the ship.
        /// </summary>
        void DrawCrew()
        {
            while (_preCrewDrawCallbacks.Count > 0)
                _preCrewDrawCallbacks.Dequeue()();

            if (CrewQuadsStatic.Count == 0)
                return;

            App.Graphics.SetFloat(ShaderConstantIDs.CrewTime, (float)Sim.Clock.Time);
            App.Graphics.SetToMaterial(GameApp.Rules.Crew.SpaceCrewAtlasMaterial);
            CrewQuadsStatic.Draw(App.Graphics);
            CrewQuadsDynamic.Draw(App.Graphics);
        }

        /// <summary>
        /// Moves the roof opacity towards its target, over the roof rules' fade-in and fade-out
        /// durations.
        /// </summary>
        void UpdateRoofOpacity()
        {
            float target = GetTargetRoofOpacity();
            float dt = App.Clock.DeltaTime;
            if (RoofOpacity < target)
                RoofOpacity = Rules.Roofs.RoofFadeInDuration > 0 ? Mathx.Min(RoofOpacity + dt / Rules.Roofs.RoofFadeInDuration, target) : target;
            else if (RoofOpacity > target)
                RoofOpacity = Rules.Roofs.RoofFadeOutDuration > 0 ? Mathx.Max(RoofOpacity - dt / Rules.Roofs.RoofFadeOutDuration, target) : target;
        }

        /// <summary>
        /// While the ship jumps, tells the ship shaders how far the FTL crop has come and in which
        /// direction (in ship space) it runs.
        /// </summary>
        void SetFtlConstants()
        {
            if (!IsDoingFtlAnimation)
                return;

            var cropTime = Rules.FtlEffects.CropTime;
            App.Graphics.SetFloat(ShaderConstantIDs.CropLoc, Mathx.InverseLerp((float)cropTime.Min, (float)cropTime.Max, _ftlEffect));
            App.Graphics.SetFloat(ShaderConstantIDs.CropShipSize, Ship.BoundingRadius * 2f);
            App.Graphics.SetVector2(ShaderConstantIDs.JumpDirNormal, Vector2.FromAngle(_worldJumpDirection.Radians - Ship.WorldRotation.Radians));
        }
    }
}
