/*
 * Draws the minimap's background in three passes that share one world-to-UI transform: the shroud,
 * the grid, then the main view's rect. The shroud pass first renders sight circles into the
 * _sightMask render target, then draws the shroud material over the whole UI rect, sampling that
 * mask as its texture.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Game.Gui
{
    partial class Minimap
    {
        /// <summary>The local player's sight over the minimap, white where seen.</summary>
        RenderTarget _sightMask;

        /// <summary>
        /// Draws what lies under the minimap's widgets: the shroud outside the local player's
        /// sight (drawn like the main view's ShroudRenderer, through a sight mask the minimap's
        /// size), the world grid, and the main view's rect.
        /// </summary>
        void OnRenderBackground(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
        {
            // The guard keeps uiScale below from dividing by a zero or negative size.
            var minimapWorldRect = GetMinimapWorldRect();
            if (minimapWorldRect.Width <= 0 || minimapWorldRect.Height <= 0 || uiScreenRect.Width <= 0 || uiScreenRect.Height <= 0)
                return;

            // Each axis is scaled separately; for example, a world rect 20000 units wide shown in
            // a UI rect 200 wide gives 0.01 UI units per world unit.
            var uiScale = new Vector2(uiScreenRect.Width / minimapWorldRect.Width, uiScreenRect.Height / minimapWorldRect.Height);
            // Moves the world rect's center to the origin, turns it back by the world rect's
            // rotation, scales it, then moves it to the UI center, as GetUIPoint does for a single
            // point.
            var worldToUI = Matrix.Translation(-minimapWorldRect.Center)
                * Matrix.RotationZ(-minimapWorldRect.Rotation.Radians)
                * Matrix.Scaling(uiScale.X, uiScale.Y)
                * Matrix.Translation(uiScreenRect.Center);

            var maskSize = pixelRect.Size;
            if (maskSize.X > 0 && maskSize.Y > 0)
            {
                // The target is rebuilt only when the minimap's pixel size changes, so other
                // frames reuse it.
                if (_sightMask == null || _sightMask.PixelSize != maskSize)
                {
                    _sightMask?.Dispose();
                    _sightMask = gfx.CreateRenderTarget(maskSize);
                }
                // UI coordinates are shifted so the UI rect's corner is the origin, scaled from UI
                // units to mask pixels, then projected over the mask's pixel size.
                var worldToMask = worldToUI
                    * Matrix.Translation(-uiScreenRect.Location)
                    * Matrix.Scaling(maskSize.X / uiScreenRect.Width, maskSize.Y / uiScreenRect.Height)
                    * Matrix.ProjectionOrthographic(maskSize.X, maskSize.Y);
                using (gfx.PushRenderTarget(_sightMask))
                using (gfx.PushTransform(worldToMask))
                    Sim.Rendering.DrawSightCircles(minimapWorldRect, Rules.SightMaskEdgeSize);

                gfx.SetToMaterial(Rules.ShroudMaterial);
                gfx.Texture = _sightMask;
                gfx.Draw(new Quad(uiScreenRect, colorScale));
                // Clearing the texture keeps later draws from sampling the mask.
                gfx.Texture = null;
            }

            // As the world grid: lines on multiples of the spacing, which doubles until at most
            // MaxLines cross the minimap.
            var grid = Rules.Grid;
            if (grid.CellSize > 0)
            {
                Rect bounds = minimapWorldRect.BoundingRect;
                float spacing = grid.CellSize;
                // Example: with a cell size of 100, MaxLines of 10 and bounds 3000 wide, the
                // spacing goes 100 (30 lines), then 200 (15), then 400 (7.5), and stops there.
                while (Mathx.Max(bounds.Width, bounds.Height) / spacing > Mathx.Max(grid.MaxLines, 1))
                    spacing *= 2;
                // Starting at the multiple at or below each edge, for example -800 for a left edge
                // of -450 at spacing 400, keeps the lines fixed in the world as the minimap moves.
                float left = Mathx.MultipleFloor(bounds.Left, spacing);
                float top = Mathx.MultipleFloor(bounds.Top, spacing);
                Color color = grid.Color * colorScale;

                gfx.SetToMaterial(null);
                // Lines span the bounding rect of the rotated world rect, so they still cover the
                // whole minimap when it is turned.
                using (gfx.PushTransformMultiply(worldToUI))
                {
                    for (float x = left; x <= bounds.Right; x += spacing)
                        gfx.Draw(new Seg(new Vector2(x, bounds.Top), new Vector2(x, bounds.Bottom), color));
                    for (float y = top; y <= bounds.Bottom; y += spacing)
                        gfx.Draw(new Seg(new Vector2(bounds.Left, y), new Vector2(bounds.Right, y), color));
                }
            }

            var viewRect = Sim.WorldViewRect;
            var viewCenter = GetUIPoint(viewRect.Center, minimapWorldRect, uiScreenRect);
            var viewSize = new Vector2(viewRect.Width * uiScale.X, viewRect.Height * uiScale.Y);
            // The view rect's rotation is taken relative to the minimap's own rotation.
            Rules.ViewRectNineSlice.Draw(Rect.CenteredOn(viewCenter, viewSize), viewRect.Rotation - minimapWorldRect.Rotation, colorScale);
        }
    }
}
