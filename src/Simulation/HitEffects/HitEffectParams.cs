/*
 * Holds the parameters of one hit effect as a pooled, reference-counted object. The static
 * constructor configures the pool. Values are reset and the reference count set to 1 on each
 * allocation. On recycle, every object reference is nulled and the buffs are cleared, so a pooled
 * instance keeps no stale ships, parts or bullets. Alloc is the only way to create an instance,
 * and Destroy hands it back to the pool.
 */
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Defenses;
using Garvetix.Ships.Parts.Weapons;
using Garvetix.Bullets;
using Garvetix.Bullets.Targeting;
using Garvetix.Crew;
using Halfling.Geometry;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Game;

namespace Garvetix.Simulation.HitEffects
{
	internal class HitEffectParams : ReferenceCounted
	{
		static HitEffectParams()
		{
			ObjectPool<HitEffectParams>.Allocator = () => new();
			ObjectPool<HitEffectParams>.Initializer = (ref HitEffectParams obj) => {
				obj.WorldVelocity = default;
				obj.FrameOfReference = default;
				obj.WorldDirection = default;
				obj.SourcePlayerIndex = null;
				obj.SourceShipRelativePoint = default;
				obj.CurrentActionSourcePlayer = null;
				// EffectScale starts at 1 on every allocation, so effects are unscaled unless a
				// caller changes it.
				obj.EffectScale = 1f;
				obj.Flags = HitEffectFlags.None;
				// A count of 1 means the caller of Alloc holds the first reference.
				obj._refCount = 1;
			};
			ObjectPool<HitEffectParams>.Deinitializer = obj => {
				obj.Sim = null;
				obj.SourceShip = null;
				obj.SourcePart = null;
				obj.SourceWeapon = null;
				obj.SourceBullet = null;
				obj.Target = null;
				obj.TargetShip = null;
				obj.HitShip = null;
				obj.HitPart = null;
				obj.HitCollider = null;
				obj.HitShield = null;
				obj.HitBullet = null;
				obj.HitCrew = null;
				obj.Buffs.Clear();
			};
		}

		private HitEffectParams() { }

		/// <summary>
		/// Sim is required. Buffs are copied entry by entry into this object's own dictionary, so
		/// later changes to the caller's dictionary do not reach it.
		/// </summary>
		public static HitEffectParams Alloc(SimRoot sim, Vector2 worldPoint, IReadOnlyDictionary<BuffType, float>? buffs = null)
		{
			if (sim is null) {
				throw new ArgumentNullException(nameof(sim));
			}

			var p = ObjectPool<HitEffectParams>.Alloc();
			p.Sim = sim;
			p.WorldPoint = worldPoint;
			if (buffs is not null && buffs.Count > 0) {
				foreach (var (k, v) in buffs) {
					p.Buffs.Add(k, v);
				}
			}
			return p;
		}

		/// <summary>
		/// Recycling runs the pool's deinitializer, which clears all references held by this
		/// object.
		/// </summary>
		protected override void Destroy()
		{
			ObjectPool<HitEffectParams>.Recycle(this);
		}

		/// <summary>
		/// Sim is non-null only after Alloc sets it, and it is nulled again on recycle.
		/// </summary>
		public SimRoot Sim { get; private set; } = null!;
		/// <summary>
		/// Game assumes the simulation has a game attached.
		/// </summary>
		public GameRoot Game => Sim.Game!;
		public Vector2 WorldPoint { get; set; }
		public Vector2 WorldVelocity { get; set; }
		public Vector2 FrameOfReference { get; set; }
		public Direction WorldDirection { get; set; }
		public Ship? SourceShip { get; set; }
		public int? SourcePlayerIndex { get; set; }
		public Part? SourcePart { get; set; }
		public Weapon? SourceWeapon { get; set; }
		public Vector2 SourceShipRelativePoint { get; set; }
		public Bullet? SourceBullet { get; set; }
		public int? CurrentActionSourcePlayer { get; set; }
		public ITarget? Target { get; set; }
		public Ship? TargetShip { get; set; }
		public Ship? HitShip { get; set; }
		public Part? HitPart { get; set; }
		public BaseCollider? HitCollider { get; set; }
		public ArcShield? HitShield { get; set; }
		public BulletTargetable? HitBullet { get; set; }
		public SpaceCrew? HitCrew { get; set; }
		public Dictionary<BuffType, float> Buffs { get; } = new();

		public float EffectScale { get; set; }

		public HitEffectFlags Flags { get; set; }
	}
}
