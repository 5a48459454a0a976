using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Game.Gui {
	partial class PartsCard {
		/// <summary>How fast the band of recent damage shrinks to the health, in bar fractions per second.</summary>
		const float DAMAGE_FADE_PER_SECOND = 0.5f;

		/// <summary>
		/// Draws the health of the single selected part: a dark background, a light band for
		/// damage just taken (it shrinks down to the health over time, while healing shows at
		/// once), and the health itself, red when low and green when full. A part with another
		/// max health starts without the band.
		/// </summary>
		void OnDrawHealthBar(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale) {
			var part = Sim.PlayerInput.GetSingleSelectedPart();
			if(part == null || part.Rules.MaxHealth <= 0) {
				return;
			}

			float healthFraction = part.Health / (float)part.Rules.MaxHealth;
			if(part.Rules.MaxHealth != _maxHealth) {
				_maxHealth = part.Rules.MaxHealth;
				_damageFraction = healthFraction;
			}
			_damageFraction = healthFraction >= _damageFraction
				? healthFraction
				: Mathx.Max(healthFraction, _damageFraction - DAMAGE_FADE_PER_SECOND * App.Clock.DeltaTime);

			gfx.SetToMaterial(null);
			gfx.Draw(new Quad(uiScreenRect, new Color(0, 0, 0, 0.5f) * colorScale));

			var rect = uiScreenRect;
			rect.Width *= _damageFraction;
			gfx.Draw(new Quad(rect, new Color(1, 1, 1, 0.5f) * colorScale));

			rect = uiScreenRect;
			rect.Width *= healthFraction;
			gfx.Draw(new Quad(rect, Color.Lerp(new Color(1, 0, 0), new Color(0, 1, 0), healthFraction) * colorScale));
		}
	}
}
