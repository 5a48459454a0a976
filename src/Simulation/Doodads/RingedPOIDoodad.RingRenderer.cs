using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Timing;

namespace Garvetix.Simulation.Doodads;

partial class RingedPOIDoodad
{
    public partial class RingRenderer
    {
        /// <summary>
        /// Draws the ring around a world point: its band is centred on the radius, as thick as
        /// the rules say (times thicknessScale, and times camScale with CameraRelativeThickness).
        /// It takes the hover color while the mouse is over it, fades in after being discovered,
        /// and fades out as its radius on screen runs across FadeOutSizeRange.
        /// </summary>
        public void Draw(Vector2 worldCenter, float radius, float camScale, Color colorScale, float thicknessScale)
        {
            float thickness = GetThickness(camScale) * thicknessScale;
            _cr.Thickness = thickness;
            _cr.InnerRadius = radius - thickness / 2;
            if (_rules.DynamicUPerCircumference is float uPerCircumference)
            {
                Rect uvRect = _rules.RingCircle.UVRect;
                uvRect.Width = Mathx.Max(1f, Mathx.Round(uPerCircumference * 2 * float.Pi * radius));
                _cr.UVRect = uvRect;
            }

            Color color = colorScale * Color.Lerp(Color.White, _rules.MouseHoverColorFactor, _mouseHoverT);
            color.A *= 1 - Mathx.InverseLerp(_rules.FadeOutSizeRange, radius / camScale);
            if (_rules.DiscoveredAlphaTweenTime > Time.Zero)
                color.A *= Mathx.Clamp01(_discoveredT / (float)_rules.DiscoveredAlphaTweenTime);
            _cr.Draw(App.Graphics, worldCenter, color);
        }

        /// <summary>
        /// Moves the hover tween toward whether the mouse is over the ring's band, and the
        /// discovery fade on by the frame's time.
        /// </summary>
        protected override void Update(SceneRoot root)
        {
            float dt = App.Clock.DeltaTime;
            _discoveredT += dt;

            Vector2 mouseLoc = Sim.WorldMouseLoc;
            bool hovered = RenderingEnabled && OuterCircle.Contains(mouseLoc) && !InnerCircle.Contains(mouseLoc);
            float tweenTime = (float)_rules.MouseHoverColorTweenTime;
            _mouseHoverT = tweenTime > 0
                ? Mathx.MoveToward(_mouseHoverT, hovered ? 1f : 0f, dt / tweenTime)
                : (hovered ? 1f : 0f);
        }
    }
}
