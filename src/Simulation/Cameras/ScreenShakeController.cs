/*
 * Sums shake amounts from registered shakers and turns them into an offset and a tilt on its own
 * node. Input clamps the total to 1, raises it to the rules' exponent and scales it by the rules'
 * amounts divided by the parent's scale. Perlin channels 1 and 2 drive x and y, and channel 3
 * drives rotation. Update sets the location back to zero.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Input;
using Halfling.Scene2D;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Simulation.Cameras
{
	internal class ScreenShakeController : SceneComponent
	{
		private readonly CameraRules _rules;

		private readonly List<IScreenShaker> _screenShakers = new();

		public ScreenShakeController(CameraRules rules)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

			_rules = rules;
			InputBucket = 2;
			UpdateBucket = 17;
		}

		public void AddScreenShaker(IScreenShaker screenShaker)
		{
			if (screenShaker == null)
				throw new ArgumentNullException(nameof(screenShaker));

			_screenShakers.Add(screenShaker);
		}
		public void RemoveScreenShaker(IScreenShaker screenShaker)
		{
			if (screenShaker == null)
				throw new ArgumentNullException(nameof(screenShaker));

			_screenShakers.Remove(screenShaker);
		}

		protected override void Update(SceneRoot root)
		{
			Node.Location = Vector2.Zero;
		}

		protected override void Input(Vector2 worldMouseLoc, SceneViewport viewport, SceneRoot root)
		{
			if (!Settings.ScreenShake)
				return;

			// A zero or negative DeltaTime, as when the clock is stopped, gives no shake at all.
			float totalShake = root.Clock.DeltaTime <= 0f ? 0f : _screenShakers.Sum(ss => ss.ScreenShakeAmount);
			// Any total above 1 clamps to 1, so 1.6 gives 1 for any exponent.
			float actualScreenShake = Mathx.Pow(Mathx.Min(totalShake, 1f), _rules.ScreenShakeExponent);

			// With LinearShakeAmount 10 and a parent scale of 2, the noise is multiplied by 5 at
			// full shake.
			float linearShake = actualScreenShake * _rules.LinearShakeAmount / ParentNode.UniformScale;
			Node.Location = new Vector2(
				_rules.ShakePerlinNoise.GetValue(root.Clock.Time, 1) * linearShake,
				_rules.ShakePerlinNoise.GetValue(root.Clock.Time, 2) * linearShake
			);
			Angle angularShake = actualScreenShake * _rules.AngularShakeAmount / ParentNode.UniformScale;
			Node.Rotation = _rules.ShakePerlinNoise.GetValue(root.Clock.Time, 3) * angularShake;
		}
	}
}
