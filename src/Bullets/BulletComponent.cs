/*
 * Base class for the scene components that give a bullet its behaviour. Each component keeps its
 * owning bullet and reaches the simulation through its scene root, so Sim and Game are null until
 * it is attached. By default a component saves and loads its own fields reflectively. Bullet
 * writes each component under its rules ID and, when loading, calls ReadFrom only on components
 * that have saved data.
 */
using System;
using Garvetix.Game;
using Garvetix.Simulation;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using OBJECTTEXT = Halfling.ObjectText;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Physics2D.Collision;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Bullets
{
	[ReflectiveSerialization(Explicit = true)]
	abstract class BulletComponent : SceneComponent, IBulletComponent
	{
		public Bullet Bullet { get; }
		public SimRoot Sim => this.RootNode as SimRoot;
		public GameRoot Game => this.Sim?.Game;

        protected BulletComponent(Bullet bullet)
		{
			if (bullet is null)
				throw new ArgumentNullException(nameof(bullet));
			this.Bullet = bullet;
		}

        public virtual void GetIntegrityHash(IntegrityHash iHash) { }

        public virtual void WriteTo(GenericSerialWriter writer)
		{
			if (writer is null)
				throw new ArgumentNullException(nameof(writer));

			writer.ReflectiveWrite(this);
		}
        public virtual void ReadFrom(GenericSerialReader reader)
		{
			if (reader is null)
				throw new ArgumentNullException(nameof(reader));

			reader.ReflectiveRead(this);
		}

		/// <summary>
		/// Casts a ray from where our body was one fixed step earlier, relative to theirs, to where
		/// it is now. It returns the point where that ray meets their fixture, or our body's world
		/// center if the ray misses.
		/// </summary>
		protected Vector2 GetWorldCollisionPoint(Fixture ourFixture, Fixture theirFixture)
		{
			var input = new RayCastInput
			{
				Point1 = ourFixture.Body.Position + (theirFixture.Body.LinearVelocity -
					ourFixture.Body.LinearVelocity) * (float)this.Sim.FixedUpdater.Interval,
				Point2 = ourFixture.Body.Position,
				MaxFraction = 2,
				Radius = 0
			};

			if (theirFixture.RayCast(out var output, ref input, 0))
			{
				// Interpolates by the hit fraction. For example, a fraction of 0.25 gives a point
				// a quarter of the way from Point1 to Point2.
				var hitPoint = (1 - output.Fraction) * input.Point1 + output.Fraction * input.Point2;
				return hitPoint;
			}
			else
				return ourFixture.Body.WorldCenter;
		}
	}
}
