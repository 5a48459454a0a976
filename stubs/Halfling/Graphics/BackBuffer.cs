// Stand-in for the missing Halfling engine: BackBuffer, copies of what has been drawn so far in a frame, for shaders that sample what lies behind them.
using Halfling.Geometry;

namespace Halfling.Graphics;

/// <summary>
/// Copies of the back buffer taken while a frame is drawn. Effects drawn in the same render bucket
/// share one copy per frame; the second view (a miniview) has copies of its own.
/// </summary>
public static class BackBuffer
{
	private static readonly Dictionary<(int Bucket, bool SecondView), (long Frame, RenderTarget Target)> s_captures = new();

	/// <summary>
	/// The back buffer as drawn so far, copied once per frame for each bucket and view.
	/// </summary>
	public static Texture Capture(int bucket, bool secondView = false)
	{
		GraphicsManager gfx = App.Graphics;
		IntVector2 size = gfx.CurrentViewportSize;
		long frame = App.Clock?.FrameCount ?? 0;
		lock (s_captures)
		{
			if (s_captures.TryGetValue((bucket, secondView), out var capture) && capture.Frame == frame && capture.Target.PixelSize == size)
				return capture.Target;

			RenderTarget target = capture.Target is { } old && old.PixelSize == size ? old : new RenderTarget(size);
			gfx.CopyBackBufferTo(target, new IntRect(IntVector2.Zero, size), IntVector2.Zero);
			s_captures[(bucket, secondView)] = (frame, target);
			return target;
		}
	}
}
