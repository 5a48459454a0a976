using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Physics2D.Dynamics;
using Halfling.Scene2D;
using Halfling.Scene2D.Physics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Crew
{
	/// <summary>
	/// The body of a crew member floating in space: a small physics body the simulation's crew
	/// manager keeps. It breathes from its tank (Oxygen, from 1 down to 0) and can be shot
	/// (Health). Each crew tick the soul's job picks the destination and the crew member flies
	/// there; a destination inside a ship takes it to an airlock of that ship, where it goes aboard
	/// as a ShipCrew.
	/// </summary>
	internal class SpaceCrew : SimObject, ICrewForm, ITarget, IGenericSerializable
	{
		private float _accumulatedTicks;
		private Part? _beamPart;
		private int _beamTicksLeft;

		public CrewSoul Soul { get; private set; }

		public ScenePhysicsWrapper Physics { get; }

		public CrewRules Rules => GameApp.Rules.Crew;

		public int Health { get; private set; }

		/// <summary>
		/// What is left in the tank, from 1 (full) to 0.
		/// </summary>
		public float Oxygen { get; private set; }

		public Vector2 DetWorldLocation => Physics.Location;

		public Vector2 WorldVisualLocation => WorldLocation;

		public Circle WorldCircle => new Circle(WorldLocation, Rules.Radius);

		public ObjectID EnqueueDeterministicID => UniqueID;

		SimRoot? ICrewForm.Sim => Sim;

		public SpaceCrew(CrewSoul soul, Vector2 worldLocation, Direction worldRotation, ObjectID id = default)
			: base(id, "Space Crew")
		{
			Soul = soul ?? throw new ArgumentNullException(nameof(soul));
			Location = worldLocation;
			Rotation = worldRotation;
			Health = Rules.Health;
			Oxygen = 1f;
			Physics = new ScenePhysicsWrapper(CreateBody);
			Components.Add(Physics);
			Components.Add(new CustomFixedUpdateProxy(0, OnFixedUpdate));
			Rooted += OnRootedInSim;
		}

		[GenericConstructor]
		private SpaceCrew(GenericSerialReader reader)
			: this(reader.ReadFromPath<CrewSoul>("Soul"), reader.ReadFromPath<Vector2>("Location"), reader.ReadFromPath<Direction>("Rotation"), reader.ReadFromPath<ObjectID>("ID"))
		{
			Health = reader.ReadFromPath<int>("Health");
			Oxygen = reader.ReadFromPath<float>("Oxygen");
			Physics.LinearVelocity = reader.ReadOptionalFromPath("Velocity", Vector2.Zero);
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker, System.Reflection.MemberInfo? member)
		{
			writer.WriteToPath("Soul", Soul);
			writer.WriteToPath("ID", UniqueID);
			writer.WriteToPath("Location", DetWorldLocation);
			writer.WriteToPath("Rotation", Physics.Rotation);
			writer.WriteToPath("Velocity", Physics.LinearVelocity);
			writer.WriteToPath("Health", Health);
			writer.WriteToPath("Oxygen", Oxygen);
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			Health.GetIntegrityHash(iHash);
			DetWorldLocation.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Whether weapons of the ship should aim at this crew member: crew of players the ship is
		/// at war with.
		/// </summary>
		public bool ShouldBeTargetedBy(Ship? ship)
		{
			return ship != null && Soul.HomeShip != ship && ship.IsEnemiesWith(Soul.PlayerIndex);
		}

		/// <summary>
		/// Takes damage; a crew member out of health dies once the current step is done.
		/// </summary>
		public void OnHit(int damage)
		{
			if (damage <= 0 || Health <= 0)
			{
				return;
			}
			Health = Mathx.Max(Health - damage, 0);
			if (Health == 0)
			{
				Sim?.EnqueueDeterministic(UniqueID, () =>
				{
					if (Soul.Form == this)
					{
						Soul.Kill(DeathCause.LostInSpace);
					}
				});
			}
		}

		/// <summary>
		/// Keeps the construction beam to the part on for the next crew tick; a beam that is not
		/// renewed goes out.
		/// </summary>
		public void RenewConstructionBeams(Part part)
		{
			if (part == null)
			{
				throw new ArgumentNullException(nameof(part));
			}
			if (_beamPart != part)
			{
				EndConstructionBeam();
				if (Rules.ConstructionBeamEffect is { } beam)
				{
					Soul.MediaEffects.AddEffect(part, this, beam);
				}
				_beamPart = part;
			}
			_beamTicksLeft = 2;
		}

		public bool IsWithinSightOfTeam(int team)
			=> Sim is { } sim && sim.Ships.TeamSightCirclesIntersectWith<Circle>(team, new Circle(DetWorldLocation, Rules.Radius), true);

		public bool IsWithinRadarOfTeam(int team)
			=> Sim is { } sim && sim.Ships.TeamRadarCirclesIntersectWith<Circle>(team, new Circle(DetWorldLocation, Rules.Radius), true);

		public bool ExistsInSim(SimRoot sim, bool allowNullSim = false) => Sim == sim || (allowNullSim && Sim == null);

		private static Body CreateBody(ScenePhysicsWrapper wrapper, Vector2 location, Direction rotation)
		{
			var body = wrapper.RootNode!.PhysicsWorld!.CreateCircle(GameApp.Rules.Crew.Radius, 1f, location, rotation.Radians, BodyType.Dynamic);
			return body;
		}

		/// <summary>
		/// A loaded crew member whose soul is also in a ship's crew takes that ship's soul, which its
		/// job and crew source know.
		/// </summary>
		private void OnRootedInSim(object? sender, RootEventArgs e)
		{
			if (Sim is { } sim && Soul.UniqueID != default && sim.Crew[Soul.UniqueID] is { } known && known != Soul)
			{
				Soul = known;
			}
			Soul.Form = this;
		}

		private void OnFixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
		{
			if (Soul.Form != this || Sim == null)
			{
				return;
			}
			float interval = (float)fixedUpdater.Interval;
			Oxygen = Mathx.Max(Oxygen - interval / Mathx.Max((float)Rules.OxygenDuration, 1e-3f), 0f);
			if (Oxygen <= 0f)
			{
				Soul.Kill(DeathCause.LostInSpace);
				return;
			}

			_accumulatedTicks += Rules.CrewUpdatesPerSecond * interval;
			while (_accumulatedTicks >= 1f && Soul.Form == this)
			{
				_accumulatedTicks -= 1f;
				Update((Time)(1f / Rules.CrewUpdatesPerSecond));
			}
		}

		/// <summary>
		/// One crew tick: the job moves the destination, and the crew member flies towards it.
		/// </summary>
		private void Update(Time dt)
		{
			if (_beamPart != null && --_beamTicksLeft <= 0)
			{
				EndConstructionBeam();
			}

			Soul.Update();
			if (Soul.Form != this)
			{
				return;
			}

			var dest = Soul.Destination;
			if (!dest.HasDestination)
			{
				return;
			}

			Vector2 target;
			Vector2 targetVelocity = Vector2.Zero;
			float arriveDistance = Mathx.Max(dest.ArriveDistance, Rules.Radius * 0.5f);
			Airlock? airlock = null;
			if (dest.Part is { Ship: { Sim: not null } partShip } part)
			{
				// Crew go aboard through the airlock nearest them that leads to the part.
				airlock = Airlock.GetNearestOnShip(partShip, DetWorldLocation, part, dest.ShipCell);
				target = airlock?.DetWorldEnterExitPoint ?? partShip.DetTransformPointToWorld(part.LocalPhysicalCenter);
				targetVelocity = (Vector2)partShip.Physics.Body.GetLinearVelocityFromWorldPoint(target);
				if (airlock == null)
				{
					arriveDistance = Mathx.Max(arriveDistance, Rules.Radius + 0.5f);
				}
			}
			else if (dest.Ship is { Sim: not null } ship)
			{
				target = ship.DetTransformPointToWorld(dest.SpecificPoint ?? Vector2.Zero);
				targetVelocity = (Vector2)ship.Physics.Body.GetLinearVelocityFromWorldPoint(target);
			}
			else if (dest.SpacePoint is { } spacePoint)
			{
				target = spacePoint;
			}
			else
			{
				// The destination's part has left its ship (salvaged or destroyed), or its ship has left
				// the sim: the job gives another at the soul's next update.
				return;
			}

			var offset = target - DetWorldLocation;
			float distance = offset.Length;
			if (distance <= arriveDistance)
			{
				Physics.LinearVelocity = targetVelocity;
				if (dest.Rotation is { } rotation)
				{
					Physics.Rotation = rotation;
				}
				if (airlock != null)
				{
					Board(airlock);
				}
				else
				{
					Soul.OnArrived(dt);
				}
				return;
			}
			// Full speed, but slow enough to stop at the target within one crew tick.
			float speed = Mathx.Min(Rules.SpaceSpeed, distance * Rules.CrewUpdatesPerSecond);
			Physics.LinearVelocity = targetVelocity + offset * (speed / distance);
			Physics.Rotation = new Direction(MathF.Atan2(offset.Y, offset.X));
		}

		/// <summary>
		/// Goes aboard the airlock's ship as a ShipCrew at its enter and exit point.
		/// </summary>
		private void Board(Airlock airlock)
		{
			var ship = airlock.Ship;
			var shipCrew = new ShipCrew(Soul, airlock.LocalEnterExitPoint, ship.DetTransformRotationFromWorld(Physics.Rotation));
			EndConstructionBeam();
			ship.Crew.AddCrew(shipCrew);
			Soul.Form = shipCrew;
			airlock.OnCrewEnter();
			Parent = null;
		}

		private void EndConstructionBeam()
		{
			if (_beamPart != null)
			{
				if (Rules.ConstructionBeamEffect is { } beam)
				{
					Soul.MediaEffects.AddEffect(_beamPart, this, beam).EndContinuous();
				}
				_beamPart = null;
			}
		}

		#region ITarget

		Vector2 ITarget.DetWorldCenter => DetWorldLocation;
		Vector2 ITarget.WorldCenter => WorldLocation;
		Direction ITarget.DetWorldRotation => Physics.Rotation;
		Vector2 ITarget.WorldVelocity => Physics.LinearVelocity;
		Angle ITarget.AngularVelocity => Physics.AngularVelocity;
		Vector2 ITarget.WorldAcceleration => Vector2.Zero;
		Angle ITarget.AngularAcceleration => Angle.Zero;
		Vector2 ITarget.WorldCenterOfMass => DetWorldLocation;
		float ITarget.LinearDrag => 0f;
		float ITarget.AngularDrag => 0f;
		Ship? ITarget.Ship => null;

		bool ITarget.CanBeAttackedBy(Ship? ship, bool allowSelfTarget) => ship == null || allowSelfTarget || Soul.HomeShip != ship;

		bool ITarget.IsEnemiesWith(Ship? ship) => ship != null && ship.IsEnemiesWith(Soul.PlayerIndex);

		#endregion
	}
}
