/*
 * Builds and persists the camera's scene subtree. The node itself carries the ViewController, and
 * a child node carries the SceneCamera and the ScreenShakeController, so shake moves only the
 * child and leaves the controlled pose alone. The node also serves as a frame of rotation that
 * follows its own world transform. WriteTo and ReadFrom persist location, scale and rotation, and
 * ReadFrom copies each loaded value into the matching view-controller target. A handler on
 * WorldTransformChanged logs the locations and throws as soon as any coordinate becomes NaN.
 */
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;

namespace Garvetix.Simulation.Cameras
{
	internal class CameraNode : SceneNode, IFrameOfRotation
	{
		public SceneCamera Camera { get; }

		public ViewController ViewController { get; }

		public ScreenShakeController ScreenShakeController { get; }

		#region IFrameOfRotation

		event EventHandler<EventArgs> IFrameOfRotation.WorldRotationChanged
		{
			// Subscribers to the rotation event are attached to WorldTransformChanged, so they
			// fire on any transform change, including pure moves and scaling.
			add => WorldTransformChanged += value;
			remove => WorldTransformChanged -= value;
		}

		Direction IFrameOfRotation.WorldRotation => base.WorldRotation;

		Direction IFrameOfRotation.FRZeroRotation => Direction.Zero;

		bool IFrameOfRotation.IsSignificant => true;

		bool IFrameOfRotation.ExistsInScene(SceneRoot scene) => Root == scene;

		bool IFrameOfRotation.ShouldCancel(BaseViewController viewController) => false;

		#endregion

		public CameraNode(SimRoot sim) : base("Camera")
		{
			if (sim == null)
				throw new ArgumentNullException(nameof(sim));

			// The child exists so ScreenShakeController can overwrite its Location and Rotation
			// each frame without touching this node's own pose.
			SceneNode subNode = new("Screen Shake") { Parent = this };
			Camera = new SceneCamera();
			subNode.Components.Add(Camera);
			subNode.Components.Add(ScreenShakeController = new(sim.Rules.Camera));

			Components.Add(ViewController = new(sim, sim.Rules.Camera));
			UniformScale = GameApp.Rules.Simulation.Camera.DefaultScale;
			// The target zoom matches the starting scale, so there is no gap between current and
			// target zoom at construction.
			ViewController.FRTargetZoomScale = UniformScale;
			WorldTransformChanged += (a, b) =>
			{
				Vector2 worldLoc = WorldLocation, localLoc = Location;
				if (float.IsNaN(worldLoc.X) ||
					float.IsNaN(worldLoc.Y) ||
					float.IsNaN(localLoc.X) ||
					float.IsNaN(localLoc.Y))
				{
					Halfling.Logging.Logger.Log("FRLocation: " + ViewController.FRLocation);
					Halfling.Logging.Logger.Log("World Location: " + worldLoc);
					Halfling.Logging.Logger.Log("Local location: " + localLoc);
					throw new Exception("Camera location is NaN.");
				}
			};
		}

		#region NodeIO

		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			writer.WriteToPath("Location", (object)Location);
			writer.WriteToPath("Scale", (object)UniformScale);
			writer.WriteToPath("Rotation", (object)Rotation);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			Location = reader.ReadOptionalFromPath("Location", Vector2.Zero);
			// A missing "Scale" entry yields a zoom scale of 0f. The target is copied from the
			// loaded value so nothing remains pending toward an older target.
			ViewController.FRZoomScale = reader.ReadOptionalFromPath("Scale", 0f);
			ViewController.FRTargetZoomScale = ViewController.FRZoomScale;
			ViewController.FRRotation = reader.ReadOptionalFromPath("Rotation", Direction.Zero);
			ViewController.FRTargetRotation = ViewController.FRRotation;
		}

		#endregion
	}
}
