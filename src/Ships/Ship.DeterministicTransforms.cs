/*
 * Maps points, shapes and rotations between world space and the ship's frame using either the
 * ordinary transforms or the deterministic physics-body ones, and chains the two kinds so that a
 * world value seen in one frame is re-expressed in the other. It also lazily creates the ship's
 * media effect manager and checks whether the ship belongs to a given simulation.
 */
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.MediaEffects;
using Halfling.Geometry;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships
{
	internal partial class Ship : SimObject, IGenericSerializable, ITarget, IFocusTarget, IFrameOfReference, IFrameOfRotation, IDeletableSimObject, ITransformableSimObject, ISelectableSimObject
	{
		private MediaEffectManager _mediaEffects;

		/// <summary>
		/// Plays continuous effects on the ship (e.g. those of crew jobs); made on first use.
		/// </summary>
		public MediaEffectManager MediaEffects => _mediaEffects ??= new MediaEffectManager(this);

		/// <summary>
		/// With allowNullSim set, a null sim matches only a ship whose Sim is also null; without
		/// it, a null sim is always rejected.
		/// </summary>
		public bool ExistsInSim(SimRoot sim, bool falseIfNoParts = true, bool allowNullSim = false)
		{
			if (sim == null && !allowNullSim)
			{
				return false;
			}
			return Sim == sim && (!falseIfNoParts || Parts.Count > 0);
		}

		/// <summary>
		/// Takes the point into ship-local space with the ordinary transform, then back out with
		/// the deterministic one; the From version reverses both steps.
		/// </summary>
		public Vector2 ConvertWorldPointToDeterministic(Vector2 point)
		{
			return DetTransformPointToWorld(TransformPointFromWorld(point));
		}

		public Vector2 ConvertWorldPointFromDeterministic(Vector2 point)
		{
			return TransformPointToWorld(DetTransformPointFromWorld(point));
		}

		public Direction ConvertWorldRotationToDeterministic(Direction rot)
		{
			return DetTransformRotationToWorld(TransformRotationFromWorld(rot));
		}

		public Direction ConvertWorldRotationFromDeterministic(Direction rot)
		{
			return TransformRotationToWorld(DetTransformRotationFromWorld(rot));
		}

		// The deterministic transforms go through the physics body's location and rotation
		// (DetLocation, DetRotation) rather than the scene node's, which may be smoothed for drawing.
		public Vector2 DetTransformPointToWorld(Vector2 point)
		{
			return Physics.PhysicsWrapper.TransformPointToWorld(point);
		}

		public Vector2 DetTransformPointFromWorld(Vector2 point)
		{
			return Physics.PhysicsWrapper.TransformPointFromWorld(point);
		}

		public T DetTransformShapeToWorld<T>(T shape) where T : IShape
		{
			return Physics.PhysicsWrapper.TransformShapeToWorld(shape);
		}

		public T DetTransformShapeFromWorld<T>(T shape) where T : IShape
		{
			return Physics.PhysicsWrapper.TransformShapeFromWorld(shape);
		}

		/// <summary>
		/// Adds the physics body's rotation, so a local rotation r becomes r + DetRotation; the
		/// From version subtracts it.
		/// </summary>
		public Direction DetTransformRotationToWorld(Direction rotation)
		{
			return rotation + (float)DetRotation;
		}

		public Direction DetTransformRotationFromWorld(Direction rotation)
		{
			return rotation - (float)DetRotation;
		}
	}
}
