using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Backgrounds
{
	partial class BackgroundRenderer
	{
		/// <summary>
		/// Draws the background as the camera sees it: the style's base color, then its static
		/// texture laid over the view, then the objects of the regions in view. The texture shows one
		/// texel per pixel at the camera's scale, turned by the seed's rotation, and sits at the far
		/// plane, so it moves less than the world as the camera pans.
		/// </summary>
		void DrawBackground(StateCache state, SceneViewport viewport, SceneCamera camera, RotRect viewRect)
		{
			GraphicsManager gfx = App.Graphics;
			if (Rules.BaseColor is Color baseColor)
				gfx.Clear(baseColor);

			float camScale = camera.Node.WorldUniformScale;
			if (_bgTexture != null)
			{
				// The same ratio as a planet's scale factor at the far plane's distance.
				float parallaxFactor = camScale / (camScale + Rules.FarPlaneDistance);
				Vector2 texWorldSize = (Vector2)_bgTexture.PixelSize * camScale;
				Vector2 anchor = camera.Node.WorldLocation * (1 - parallaxFactor) + Offset;

				var quad = new Quad(viewRect.Corner1, viewRect.Corner2, viewRect.Corner4, viewRect.Corner3, Color.White);
				quad.V1.TextureUV = GetUV(viewRect.Corner1);
				quad.V2.TextureUV = GetUV(viewRect.Corner2);
				quad.V3.TextureUV = GetUV(viewRect.Corner4);
				quad.V4.TextureUV = GetUV(viewRect.Corner3);
				gfx.SetToMaterial(_bgTexture);
				gfx.Draw(quad);

				Vector2 GetUV(Vector2 worldPoint)
					=> ((worldPoint - anchor) / texWorldSize).RotateAroundOrigin(_bgTextureRot);
			}

			if (Rules.Material != null)
			{
				for (int i = 0; i < state.Quads.Length; i++)
				{
					if (state.Quads[i] is { IsDisposed: false } quads && quads.Size > 0)
					{
						gfx.SetToMaterial(Rules.Material);
						quads.Draw(gfx, 0, quads.Size);
					}
				}
			}
		}
	}
}
