using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Simulation.MediaEffects.ParticleUpdaters;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;
using Halfling.PortableHashing;
using Halfling.Serialization.ObjectText;
using OBJECTTEXT = Halfling.ObjectText;
using Halfling.Timing;
using Garvetix.Bullets.Physics;
using Halfling;
using Garvetix.Input;

namespace Garvetix.Bullets
{
	/// <summary>
	/// Serialized through IGenericSerializable.WriteTo and the GenericSerialReader constructor;
	/// rules, references, buffs and per-component state are written by hand before the reflective
	/// pass.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	class Bullet : SceneNode, ITarget, IGenericSerializable, BulletPhysics.IBulletMembers
	{
		public BulletRules Rules { get; }
		public SimRoot Sim => base.Root as SimRoot;

		public System.Collections.ObjectModel.ReadOnlyDictionary<ID<BulletComponentRules>, IBulletComponent>
			ComponentsByID { get; }
		readonly Dictionary<ID<BulletComponentRules>, IBulletComponent> _componentsByID =
			new Dictionary<ID<BulletComponentRules>, IBulletComponent>();

		public BulletPhysics Physics { get; private set; }
		/// <summary>
		/// Set by the physics component while it is being added; a second assignment throws, so a
		/// rules set may carry exactly one physics component.
		/// </summary>
		BulletPhysics BulletPhysics.IBulletMembers.Physics
		{
			set
			{
				if (this.Physics is not null)
					throw new InvalidOperationException("Bullets can only have one physics component.");

				this.Physics = value;
			}
		}

		public Ship SourceShip { get; }
		public Part SourcePart { get; }
		public Vector2 SourceShipRelativePoint { get; }

		/// <summary>
		/// The target the bullet is aiming for. May be null to indicate no target.
		/// </summary>
		public ITarget Target { get; set; }
		/// <summary>
		/// The ship the bullet is aiming for, if it has one at all. May be null to
		/// indicate no target.
		/// </summary>
		public Ship TargetShip { get; set; }

		/// <summary>
		/// 'Temporary' buffs to the bullet in the form of a dictionary mapping buff
		/// types to values.
		/// </summary>
		public Dictionary<BuffType, float> Buffs { get; }

		/// <summary>
		/// The SimTime at which this bullet was created.
		/// </summary>
		public Time SpawnedAt { get; }

		/// <summary>
		/// The length of time this bullet has run for.
		/// </summary>
		public Time Lifetime => this.Sim.LogicalTime - this.SpawnedAt;

		/// <summary>
		/// Whether the bullet has been marked for destruction or not. If it has, it
		/// will be removed from the simulation at the next FixedUpdate without ever
		/// being rendered.
		/// </summary>
		public bool IsMarkedForDestruction { get; private set; }

		/// <summary>
		/// The unique ID of the barrier segment used to prevent particles from traveling
		/// through the bullet, if it receives any.
		/// </summary>
		public ushort ParticleBarrierID { get; }

		Vector2? _destructionCollisionPoint;

		/// <summary>
		/// After destruction at a collision point, the bullet renders only while its drawn location
		/// is farther from the physics location than the collision point is, so it is never drawn
		/// past the impact.
		/// </summary>
		public bool ShouldRender => !this._destructionCollisionPoint.HasValue ||
			this.Location.DistanceSquaredTo(this.Physics.Location) >
			this._destructionCollisionPoint.Value.DistanceSquaredTo(this.Physics.Location);

		/// <summary>
		/// Creates a new bullet.
		/// </summary>
		public Bullet(BulletRules rules, BulletParams bp, IReadOnlyDictionary<
				BuffType, float> buffs, bool isNew = true) : base("unnamed node")
		{
			if (rules is null)
				throw new ArgumentNullException(nameof(rules));
			if (bp is null)
				throw new ArgumentNullException(nameof(bp));

			this.Rules = rules;
			this.ComponentsByID = new System.Collections.ObjectModel.ReadOnlyDictionary<ID<BulletComponentRules>, IBulletComponent>(this._componentsByID);
			this.SourceShip = bp.SourceShip;
			this.SourcePart = bp.SourcePart;
			this.SourceShipRelativePoint = bp.SourceShipRelativePoint;
			this.SpawnedAt = bp.SpawnedAt;

			// With ForgetTarget set, Target and TargetShip stay null even when the params supply
			// them.
			if (!rules.ForgetTarget)
			{
				this.Target = bp.Target;
				this.TargetShip = bp.TargetShip;
			}

			this.Location = bp.WorldLoc;
			this.Rotation = bp.WorldRot;
			// Every bullet allocates a barrier ID up front, whether or not MarkForDestruction
			// later enables it.
			this.ParticleBarrierID = ParticleBarrier.AllocBarrier(default, default);

			// Buffs stays null unless some incoming buff is listed in ReceivableBuffs; null
			// ReceivableBuffs means the bullet receives none. A repeated key cannot arise here
			// because the source is a dictionary.
			if (buffs is not null)
			{
				if (rules.ReceivableBuffs is not null)
				{
					foreach (var kv in buffs)
					{
						if (rules.ReceivableBuffs.Contains(kv.Key))
						{
							this.Buffs ??= new Dictionary<BuffType, float>();
							this.Buffs.Add(kv.Key, kv.Value);
						}
					}
				}
			}

			// Components are added after source, target, location and buffs are set, so they can
			// read them; one of them must assign Physics or the check below throws.
			foreach (var cRules in rules.Components)
				cRules.AddComponents(bp.Sim, this, this._componentsByID, bp);

			if (this.Physics is null)
				throw new InvalidOperationException("Bullet must have a physics component.");

			// Loaded bullets pass isNew false so the saved rotation is kept and no random number
			// is drawn, which keeps the sim deterministic across reloads.
			if (isNew && rules is { RandomRotation: true })
				this.Rotation = bp.Sim.Rand.Direction();

			// Clearing the target on removal from the scene stops a removed bullet from holding a
			// reference to a live target.
			this.Unparented += (a, b) => this.Target = null;
		}

		/// <summary>
		/// Rebuilds the bullet through the main constructor with null buffs and isNew false, then
		/// restores buffs and component state. Velocity and frame of reference are passed as zero
		/// because physics state is restored from the component data.
		/// </summary>
		[GenericConstructor]
		protected Bullet(GenericSerialReader reader) : this(LoadRules(reader),
			new BulletParams(
				sim: SerialState.CurrentOperation.GetCustomObject<SimRoot>(),
				sourceShip: reader.ReadOptionalFromPath<Ship>("SourceShip", null),
				sourcePart: reader.ReadOptionalFromPath<Part>("SourcePart", null),
				sourceShipRelativePoint: reader.ReadOptionalFromPath(
					"SourceShipRelativePoint", default(Vector2)),
				target: reader.ReadOptionalFromPath<ITarget>("Target", null),
				targetShip: reader.ReadOptionalFromPath<Ship>("TargetShip", null),
				worldLoc: reader.ReadFromPath<Vector2>("Location"),
				worldRot: reader.ReadOptionalFromPath("Rotation", Direction.Zero),
				inheritedVelocity: Vector2.Zero,
				frameOfReference: Vector2.Zero,
				spawnedAt: reader.ReadOptionalFromPath("SpawnedAt", Time.Zero)),
			null, false
		)
		{
			if (reader.HasValueAt("Buffs"))
			{
				var dict = reader.ReadFromPath<Dictionary<string, float>>("Buffs");
				foreach (var kv in dict)
				{
					// Buff IDs that no longer exist in the game rules are dropped silently.
					// ReceivableBuffs is not checked here, since only accepted buffs were ever
					// saved.
					if (GameApp.Rules.Buffs.TryGetValue(kv.Key, out var buff))
					{
						this.Buffs ??= new Dictionary<BuffType, float>();
						this.Buffs.Add(buff, kv.Value);
					}
				}
			}

			// Load components.
			var rComps = reader.GetReaderAtPath("Components");
			foreach (var (id, comp) in this._componentsByID)
			{
				// A component without saved state keeps whatever its rules-based construction gave
				// it.
				if (rComps.HasValueAt(id.ToString()))
					comp.ReadFrom(rComps.GetReaderAtPath(id.ToString()));
			}
		}

		/// <summary>
		/// Produces a hash to ensure that the sim hasn't lost integrity between games.
		/// The hash should always be compatible between games that are identical.
		/// </summary>
        public void GetIntegrityHash(IntegrityHash iHash)
		{
			// Only component state enters the hash, in dictionary iteration order, so every peer
			// must add components in the same order.
			foreach (var val in _componentsByID.Values)
				val.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Marks the bullet for destruction. In the next FixedUpdate, it will be
		/// removed from the simulation without ever being sent to the renderer.
		/// 
		/// If 'collisionPoint' is set, then the bullet will render only if it is
		/// "positioned" (physically or logically) behind the collision point.
		/// 
		/// If 'setBarrier' is true, the particle barrier will be enabled at the bullet's
		/// final position.
		/// </summary>
		public void MarkForDestruction(Vector2? collisionPoint, bool setBarrier)
		{
			// The first non-null collision point wins; later calls cannot move it.
			this._destructionCollisionPoint ??= collisionPoint;

			if (!this.IsMarkedForDestruction)
			{
				this.IsMarkedForDestruction = true;

				// Removal is deferred to before the next fixed update so a bullet can be marked
				// mid-update without changing the bullet collection while it is iterated. Repeat
				// calls add no second callback, so a setBarrier request after the first call is
				// ignored.
				this.Root.AddOneTimePreFixedUpdateCallback((a, b, c) =>
				{
					if (setBarrier)
					{
						ParticleBarrier.SetBarrier(this.ParticleBarrierID, this.Location,
							Vector2.FromAngle((float)this.Rotation));
					}

					// Sim can be null if the bullet left the scene before the callback runs.
					this.Sim?.Bullets.Remove(this);
				}, null);
			}
		}

		/// <summary>
		/// Checks if the specified ship is enemies with this bullet's source weapon
		/// ship, if it has one.
		/// 
		/// This method is used to prevent weapons from revenging themselves and causing
		/// feedback loops. It can also be used to determine whether a radar ping is safe
		/// to draw information from.
		/// </summary>
		public bool ShouldBeTargetedBy(Ship ship)
		{
			// A bullet with no source ship can be targeted by anyone.
			if (this.SourceShip == null)
				return true;

			// Never targetable by its own source ship; otherwise only by enemies of the source's
			// player, or by the ship the bullet is aimed at.
			return this.SourceShip != ship && (
				this.Sim.Mode.AreEnemies(ship.Metadata.PlayerIndex, this.SourceShip.Metadata.PlayerIndex)
				|| this.TargetShip == ship);
		}

		public bool IsWithinSightOfTeam(int team)
		{
			// Team -5 sees every bullet unconditionally.
			if (team == -5)
				return true;

			return this.Sim.Ships.TeamSightCirclesIntersectWith(team, this.Physics.Location, true);
		}

		/// <summary>
		/// Checks if this bullet exists in the specified simulation. If 'sim' is null,
		/// 'allowNullSim' determines the outcome: if false, then null always results in
		/// this method returning false; if true, then whether the bullet is outside of
		/// any simulation determines the outcome.
		/// </summary>
		public bool ExistsInSim(SimRoot sim, bool allowNullSim = false)
		{
			if (sim is null && !allowNullSim)
				return false;

			return this.Sim == sim && !this.IsMarkedForDestruction;
		}

		#region Serialization

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
		{
			if (writer is null)
				throw new ArgumentNullException(nameof(writer));

			// Only the rules ID is stored; LoadRules resolves it on load and a missing ID
			// deserializes the bullet as null.
			writer.WriteToPath("RulesID", this.Rules.ID);

			writer.WriteToPath("SourceShip", this.SourceShip);
			writer.WriteToPath("SourcePart", this.SourcePart);
			writer.WriteToPath("SourceShipRelativePoint", this.SourceShipRelativePoint);
			writer.WriteToPath("Target", this.Target);
			writer.WriteToPath("TargetShip", this.TargetShip);
			writer.WriteToPath("Location", this.Location);
			writer.WriteToPath("Rotation", this.Rotation);
			writer.WriteToPath("SpawnedAt", this.SpawnedAt);

			// Buffs are written by string ID because BuffType instances belong to the loaded rules
			// and are looked up again on load.
			if (this.Buffs is not null && this.Buffs.Count > 0)
			{
				var dict = new Dictionary<string, float>();
				foreach (var kv in this.Buffs)
					dict.Add(kv.Key.BuffID, kv.Value);

				writer.WriteToPath("Buffs", dict);
			}

			var wComps = writer.GetWriterAtPath("Components");
			// Component sub-paths are keyed by component ID, matching the lookup in the loading
			// constructor.
			foreach (var (id, comp) in this._componentsByID)
				comp.WriteTo(wComps.GetWriterAtPath(id.ToString()));

			writer.ReflectiveWrite(this, progressTracker, member);
		}

		static BulletRules LoadRules(GenericSerialReader reader)
		{
			var id = reader.ReadFromPath<ID<BulletRules>>("RulesID");
			if (!GameApp.Rules.TryGetBulletRules(
				id, out BulletRules rules))
			{
				// Lets a save that names unknown bullet rules load without this bullet instead of
				// failing.
				throw new DeserializeAsNullException();
			}
			return rules;
		}

		#endregion
		#region Sim targetable interface

		/// <summary>
		/// Det-prefixed members read the physics body directly, while WorldCenter uses the
		/// scene-node location.
		/// </summary>
		Vector2 ITarget.DetWorldCenter => this.Physics.Body.Position;
		Vector2 ITarget.WorldCenter => this.WorldLocation;
		Direction ITarget.DetWorldRotation => (Direction)this.Physics.Body.Rotation;
		Vector2 ITarget.WorldVelocity => this.Physics.Body.LinearVelocity;
		Vector2 ITarget.WorldAcceleration => this.Physics.Body.LinearAcceleration;
		Angle ITarget.AngularVelocity => (Angle)this.Physics.Body.AngularVelocity;
		Angle ITarget.AngularAcceleration => Angle.Zero;
		Vector2 ITarget.WorldCenterOfMass => this.Physics.Body.WorldCenter;
		float ITarget.LinearDrag => this.Physics.Body.LinearDamping;
		float ITarget.AngularDrag => this.Physics.Body.AngularDamping;
		/// <summary>
		/// A bullet belongs to no ship as a target.
		/// </summary>
		Ship ITarget.Ship => null;
		
		bool ITarget.CanBeAttackedBy(Ship ship, bool allowSelfTarget)
			=> this.ShouldBeTargetedBy(ship);

		bool ITarget.IsEnemiesWith(Ship ship)
			=> this.SourceShip is null || this.SourceShip.IsEnemiesWith(ship);

		bool ITarget.IsWithinRadarOfTeam(int team)
			=> this.IsWithinSightOfTeam(team);

		Direction ITarget.WorldRotation => this.WorldRotation;

		#endregion
	}
}
