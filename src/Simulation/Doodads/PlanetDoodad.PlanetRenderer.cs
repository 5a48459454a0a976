using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Simulation.Doodads
{
    partial class PlanetDoodad
    {
        partial class PlanetRenderer
        {
            /// <summary>
            /// Draws the planet centred on a world point, turned and sized as given (the size of
            /// a layer of scale 1), tinted by the color; the light falls from where it falls on
            /// the planet's origin.
            /// </summary>
            public void DrawGhost(Vector2 worldCenter, Direction worldRot, float worldScale, Color color)
            {
                var rect = new RotRect(Rect.CenteredOn(worldCenter, new Vector2(worldScale)), worldRot);
                // Nothing is drawn until the first level of the planet is made.
                _planet?.Draw(rect, _doodad.GetLightNormal(), App.Clock.Time, color);
            }

            /// <summary>
            /// Draws the planet's minimap graphic over its part of the planet, or the planet
            /// itself when the rules give no graphic, tinted by the rules' minimap colour.
            /// </summary>
            void IMinimapDoodad.DrawOnMinimap(float pixelScale, Color colorScale)
            {
                Color color = colorScale * _rules.MinimapColorScale;
                if (_rules.MinimapGraphic != null && MinimapGraphicBounds is Rect bounds)
                {
                    App.Graphics.SetToMaterial(_rules.MinimapGraphic);
                    App.Graphics.Draw(new Quad(bounds, color));
                }
                else
                {
                    _planet?.Draw(new RotRect(Circle.BoundingRect, Node.WorldRotation), _doodad.GetLightNormal(), App.Clock.Time, color);
                }
            }
        }
    }
}
