using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Game.Gui
{
    partial class AlphaPicker
    {
        /// <summary>
        /// Draws the alpha bar, from AlphaRange.Min at the bottom of the inner rect to
        /// AlphaRange.Max at the top (as OnSelectingAlpha reads the mouse), and a line across it
        /// at the current alpha.
        /// </summary>
        private void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
        {
            Rect rect = NineSlice.InnerScreenRect;
            var top = new Color(1f, 1f, 1f, AlphaRange.Max) * colorScale;
            var bottom = new Color(1f, 1f, 1f, AlphaRange.Min) * colorScale;

            var bar = new Quad(rect);
            bar.V1.Color = top;
            bar.V2.Color = top;
            bar.V3.Color = bottom;
            bar.V4.Color = bottom;
            gfx.SetToMaterial(null);
            gfx.Draw(bar);

            float y = Mathx.Lerp(rect.Bottom, rect.Top, Mathx.InverseLerp(AlphaRange.Min, AlphaRange.Max, Alpha));
            gfx.Draw(new Seg(new Vector2(rect.Left, y), new Vector2(rect.Right, y), Color.White * colorScale));
        }
    }
}
