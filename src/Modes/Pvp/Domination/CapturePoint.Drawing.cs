using Halfling;
using Halfling.Timing;
using Halfling.Geometry;
using Halfling.Graphics;

namespace Garvetix.Modes.Pvp.Domination
{
	internal partial class CapturePoint
	{
		/// <summary>
		/// Draws the ring in the owner's colour, dimmed by the transition colour right after the
		/// owner changes, and inside it an arc of the capture progress in the capturing team's
		/// colour, which fades out once the capture is full. Thicknesses are scaled so they keep
		/// the same width on screen.
		/// </summary>
		private void DrawPoint(float thicknessScale)
		{
			Time now = App.Clock.Time;
			Color teamColor = GameMode.GetTeamUIColor(Team);
			float colorTransition = Mathx.InverseLerp(_teamChangeTime, _teamChangeTime + Rules.ColorTransitionDuration, now);
			Color color = Color.Lerp(teamColor * Rules.TransitionColorMultiply, teamColor, colorTransition);

			CircleRenderer circle = Rules.Circle;
			float thickness = circle.Thickness;
			float innerRadius = circle.InnerRadius;
			circle.Thickness = thickness * thicknessScale;
			circle.InnerRadius = Rules.Radius - circle.Thickness;
			circle.Draw(App.Graphics, Location, color);
			float ringInnerRadius = circle.InnerRadius;
			circle.Thickness = thickness;
			circle.InnerRadius = innerRadius;

			float progress = _captureProgress.Lerp(Sim.FixedUpdater.TValue);
			float progressFade = progress >= 1f
				? 1f - Mathx.InverseLerp(_fullCaptureTime, _fullCaptureTime + Rules.ProgressCircleTransitionDuration, now)
				: 1f;
			if (progress <= 0f || progressFade <= 0f)
			{
				return;
			}
			CircleRenderer progressCircle = Rules.ProgressCircle;
			float progressThickness = progressCircle.Thickness;
			float progressInnerRadius = progressCircle.InnerRadius;
			Arc arc = progressCircle.Arc;
			progressCircle.Thickness = progressThickness * thicknessScale;
			progressCircle.InnerRadius = ringInnerRadius - progressCircle.Thickness;
			// The arc grows clockwise from the top of the ring.
			progressCircle.Arc = new Arc(new Direction(-MathF.PI / 2f), MathF.PI * 2f * progress);
			progressCircle.Draw(App.Graphics, Location, GameMode.GetTeamUIColor(_team) * progressFade);
			progressCircle.Thickness = progressThickness;
			progressCircle.InnerRadius = progressInnerRadius;
			progressCircle.Arc = arc;
		}

		/// <summary>
		/// Draws the point's letter and income below the ring, at the same size on screen; the
		/// text fades out as the view zooms out through the text fade range.
		/// </summary>
		private void DrawText()
		{
			float scale = Sim.Camera.UniformScale;
			float alpha = 1f - Mathx.InverseLerp(Rules.TextFadeZoomRange, scale);
			if (alpha <= 0f)
			{
				return;
			}
			char name = (char)('A' + GetNameIndex());
			_tr.Text = $"<b>{name}</b>\n{Income.ToXmlCostString()}";
			_tr.FontScale = scale;
			_tr.Color = new Color(1f, 1f, 1f, alpha);
			Vector2 loc = Location + new Vector2(0f, Rules.Radius + Rules.TextYOffset * scale);
			_tr.Rect = new IntRect((int)loc.X, (int)loc.Y, 0, 0);
			_tr.Draw();
		}
	}
}
