/*
 * Describes a selectable simulation object that can be moved, rotated and scaled in world space.
 * Its default members permit every transform, allow any scale from zero upward, and treat world
 * and local coordinates as the same.
 */
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
	interface ITransformableSimObject : ISelectableSimObject
	{
		float MinWorldScale { get => 0.0f; }

		float MaxWorldScale { get => float.MaxValue; }

		bool CanMove { get => true; }

		bool CanRotate { get => true; }

		bool CanScale { get => true; }

		/// <summary>
		/// By default the world center, rotation and scale are returned unchanged as local values,
		/// so the outputs are ready to pass to SetLocalTransform only when local space equals world
		/// space.
		/// </summary>
		void GetLocalTransform(Halfling.Geometry.Vector2 worldCenter, Halfling.Geometry.Direction worldRot, float worldScale,
			out Halfling.Geometry.Vector2 localCenter, out Halfling.Geometry.Direction localRot, out float localScale)
		{
			localCenter = worldCenter;
			localRot = worldRot;
			localScale = worldScale;
		}

		Halfling.Geometry.Vector2 WorldCenter { get; }

		Halfling.Geometry.Direction WorldRotation { get; }

		float WorldScale { get; }

		bool SetLocalTransform(
			Halfling.Geometry.Vector2 localCenter,
			Halfling.Geometry.Direction localRot,
			float localScale);

		void DrawGhost(
			Halfling.Geometry.Vector2 worldCenter,
			Halfling.Geometry.Direction worldRot,
			float worldScale,
			Halfling.Graphics.Color color);
	}
}
