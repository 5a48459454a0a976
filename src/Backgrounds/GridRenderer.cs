using System;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Backgrounds
{
	/// <summary>
	/// Draws the world grid over the simulation's background, as lines or as crosses where lines
	/// meet (the BackgroundGridStyle setting). It fades out while the selected ship's own grid is
	/// shown (SimRoot.GridOpacity).
	/// </summary>
	class GridRenderer : SimComponent
	{
		/// <summary>
		/// How the grid is drawn; the player picks it in the graphics settings.
		/// </summary>
		public enum GridStyle
		{
			Crosses,
			Lines,
			Off,
		}

		readonly GridRules _rules;

		public GridRenderer(SimRoot sim, GridRules rules, int bucket)
			: base(sim)
		{
			_rules = rules ?? throw new ArgumentNullException(nameof(rules));
			RenderBucket = bucket;
			sim.Components.Add(this);
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			GridStyle style = Settings.BackgroundGridStyle;
			float opacity = Sim.GridOpacity;
			if (style == GridStyle.Off || opacity <= 0 || _rules.CellSize <= 0)
				return;

			Color color = _rules.Color;
			color.A *= opacity;

			// The grid covers the bounds of the (possibly rotated) view. Zoomed out, the distance
			// between lines doubles until at most MaxLines cross the view: with cells of 100 and
			// 64 lines, a view 10000 wide draws lines 200 apart.
			Rect bounds = viewRect.BoundingRect;
			float spacing = _rules.CellSize;
			while (Mathx.Max(bounds.Width, bounds.Height) / spacing > Mathx.Max(_rules.MaxLines, 1))
				spacing *= 2;

			// Lines sit on multiples of the spacing, so they stay put in the world as the view
			// moves.
			float left = Mathx.MultipleFloor(bounds.Left, spacing);
			float top = Mathx.MultipleFloor(bounds.Top, spacing);

			App.Graphics.SetToMaterial((IMaterial?)null);
			if (style == GridStyle.Lines)
			{
				for (float x = left; x <= bounds.Right; x += spacing)
					App.Graphics.Draw(new Seg(new Vector2(x, bounds.Top), new Vector2(x, bounds.Bottom), color));
				for (float y = top; y <= bounds.Bottom; y += spacing)
					App.Graphics.Draw(new Seg(new Vector2(bounds.Left, y), new Vector2(bounds.Right, y), color));
			}
			else
			{
				float arm = spacing * _rules.CrossSize / 2;
				for (float x = left; x <= bounds.Right; x += spacing)
				{
					for (float y = top; y <= bounds.Bottom; y += spacing)
					{
						App.Graphics.Draw(new Seg(new Vector2(x - arm, y), new Vector2(x + arm, y), color));
						App.Graphics.Draw(new Seg(new Vector2(x, y - arm), new Vector2(x, y + arm), color));
					}
				}
			}
		}
	}
}
