using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Gui {
	internal partial class Spinner {
		/// <summary>
		/// Draws the spinner sprite of the menu rules over the widget's rect, turned by the rules'
		/// spinner speed for every second of the app clock.
		/// </summary>
		private void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale) {
			var rules = GameApp.Rules.Menus;
			var rotation = new Direction(rules.SpinnerSpeed.Radians * (float)App.Clock.Time);
			var vertex = new Vector2P2C4(uiScreenRect.BottomLeft, uiScreenRect.TopRight, colorScale);
			vertex.Rotate(rotation, uiScreenRect.Center);
			rules.Spinner.Draw(gfx, default, vertex);
		}
	}
}
