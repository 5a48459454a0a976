using Halfling;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
	partial class SimRenderManager
	{
		/// <summary>
		/// Readies a frame of the sim's view (the main view, or the miniview while
		/// IsRenderingMiniview): the resolution scale is read, the frame's targets of that view are
		/// made to the viewport's size at that scale and cleared, and the local player's sight is
		/// drawn into the sight mask. With a scale other than 1, drawing then goes to the regular
		/// resolution target (scale above 1, copied up by the resolution passes) or straight to the
		/// scaled target (below 1); the end of the second pass puts the original target back.
		/// </summary>
		private void OnBeforeDraw(object sender, DrawEventArgs e)
		{
			GraphicsManager gfx = App.Graphics;
			bool mini = IsRenderingMiniview;
			_resMultiplier = GetResolutionScale();

			gfx.UpdateOrCreateFullViewportRenderTarget(ref (mini ? ref _miniviewSightMask : ref _sightMask), 1, _resMultiplier);
			gfx.UpdateOrCreateFullViewportRenderTarget(ref (mini ? ref _miniviewStencilTarget : ref _stencilTarget), 1, _resMultiplier, depthStencil: true);
			gfx.UpdateOrCreateFullViewportRenderTarget(ref (mini ? ref _miniviewNormalsTarget : ref _normalsTarget), 1, _resMultiplier);
			gfx.UpdateOrCreateFullViewportRenderTarget(ref (mini ? ref _miniviewDiffuseTarget : ref _diffuseTarget), 1, _resMultiplier);
			gfx.UpdateOrCreateFullViewportRenderTarget(ref (mini ? ref _miniviewLightBuffer : ref _lightBuffer), 1, _resMultiplier);
			gfx.UpdateOrCreateFullViewportRenderTarget(ref (mini ? ref _miniviewRoofDecalsTarget : ref _roofDecalsTarget), 1, _resMultiplier);

			foreach (RenderTarget target in new[] { StencilTarget, NormalsTarget, DiffuseTarget, LightBuffer, RoofDecalsTarget })
			{
				using (gfx.PushRenderTarget(target))
					gfx.Clear(Color.Zero, 1, 0);
			}

			// The sight mask is drawn with the view's own transform, which is in place while the
			// sim draws.
			using (gfx.PushRenderTarget(SightMask))
				DrawSightCircles(e.ViewRect, GameApp.Rules.Game.Backgrounds.SightMaskEdgeSize);

			if (!_resMultiplier.Equals(1))
			{
				gfx.UpdateOrCreateFullViewportRenderTarget(ref (mini ? ref _miniviewResScaleTarget : ref _resScaleTarget), _resMultiplier > 1 ? 0 : 1, _resMultiplier);
				_mainRenderTarget = gfx.RenderTarget;
				if (_resMultiplier > 1)
				{
					gfx.UpdateOrCreateFullViewportRenderTarget(ref (mini ? ref _miniviewRegularResTarget : ref _regularResTarget), 1);
					gfx.RenderTarget = mini ? _miniviewRegularResTarget : _regularResTarget;
					gfx.Viewport = e.Viewport.GetViewportRect();
				}
				else
				{
					gfx.RenderTarget = mini ? _miniviewResScaleTarget : _resScaleTarget;
					gfx.Viewport = null;
				}
				gfx.Clear();
			}
		}
	}
}
