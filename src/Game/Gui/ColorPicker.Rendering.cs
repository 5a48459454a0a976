using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Game.Gui
{
    partial class ColorPicker
    {
        /// <summary>
        /// Draws the hue ring from the baked hue texture, the saturation/value square in the
        /// current hue (saturation grows to the right, value to the top, as the drag handlers
        /// read them), and a selection circle on each at the current color.
        /// </summary>
        private void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
        {
            RefreshHueTex();
            GetHueCircle(out var center, out var innerRadius, out var outerRadius);

            _hueCircle.InnerRadius = innerRadius;
            _hueCircle.Draw(gfx, center, colorScale);

            var rect = GetSatValueRect();
            var square = new Quad(rect);
            square.V1.Color = Color.FromHSV(Hue, SaturationRange.Min, ValueRange.Max) * colorScale;
            square.V2.Color = Color.FromHSV(Hue, SaturationRange.Max, ValueRange.Max) * colorScale;
            square.V3.Color = Color.FromHSV(Hue, SaturationRange.Min, ValueRange.Min) * colorScale;
            square.V4.Color = Color.FromHSV(Hue, SaturationRange.Max, ValueRange.Min) * colorScale;
            gfx.SetToMaterial(null);
            gfx.Draw(square);

            // The hue marker sits in the middle of the ring, at the angle OnSelectingHue reads
            // the hue from: clockwise from Up over the hue range.
            float normHue = Mathx.InverseLerp(HueRange.Min, HueRange.Max, Hue);
            var hueDir = Direction.Up + new Angle(normHue * Mathx.TwoPi);
            _selectionCircle.Draw(gfx, center + hueDir.Vector * ((innerRadius + outerRadius) / 2), colorScale);

            var satValueLoc = new Vector2(
                Mathx.Lerp(rect.Left, rect.Right, Mathx.InverseLerp(SaturationRange.Min, SaturationRange.Max, Saturation)),
                Mathx.Lerp(rect.Bottom, rect.Top, Mathx.InverseLerp(ValueRange.Min, ValueRange.Max, Value)));
            _selectionCircle.Draw(gfx, satValueLoc, colorScale);
        }
    }
}
