using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
	/// <summary>
	/// The fog of war: darkens whatever lies outside the local player's sight by drawing the
	/// shroud material over the whole view through the sight mask (white where seen). The render
	/// manager switches it off while one sight circle covers the whole view.
	/// </summary>
	class ShroudRenderer : SimComponent
	{
		public ShroudRenderer(SimRoot sim)
			: base(sim)
		{
			// Among the fog overlays (-1011 to -1008), before the objects shown only in the fog
			// (-1009), so those stay visible over the shroud.
			RenderBucket = -1010;
			sim.Components.Add(this);
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			RenderTarget sightMask = Sim.Rendering.SightMask;
			if (sightMask == null)
				return;

			App.Graphics.SetToMaterial(GameApp.Rules.Game.Backgrounds.ShroudMaterial);
			App.Graphics.Texture = sightMask;
			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(1, 1, 1)))
				App.Graphics.Draw(new Quad(new Rect(0, 0, 1, 1)));
			App.Graphics.Texture = null;
		}
	}
}
