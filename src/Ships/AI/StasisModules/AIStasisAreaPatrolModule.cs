/*
 * Lets a ship in stasis patrol an area. The rules hold the patrol radius, stasis speed and
 * doodad-avoidance settings, and each creates a patrol module. When the ship enters stasis, the
 * module keeps the AI origin and any pending move target. Update then walks the spawner between
 * random points in a circle around that origin. When the ship leaves stasis, the module writes the
 * origin back and re-issues a move to whatever destination is still pending. `_dest` is shared by
 * all three steps: entry sets it, arrival clears it, and leaving turns it into a MoveCommand.
 */
using Garvetix.Data;
using Garvetix.Simulation;
using Garvetix.Simulation.Stasis;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Garvetix.Ships.Commands;
using System;
using System.Collections.Generic;
using Garvetix.Simulation.Doodads;


namespace Garvetix.Ships.AI.StasisModules {
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "AreaPatrol")]
	[ReflectivePortableHashing(Explicit = true)]
	class AIStasisAreaPatrolModuleRules : AIStasisModuleRules {
		[Serialize]
		[PortableHash]
		public float DefaultPatrolRadius;

		[Serialize]
		[PortableHash]
		public float DefaultStasisSpeed;

		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<IAvoidableDoodad>> AvoidableDoodadTags;

		[Serialize(Optional = true)]
		[PortableHash]
		public float AvoidableDoodadBuffer;

		public override AIStasisModule CreateModule(AIParameters parameters) {
			return new AIStasisAreaPatrolModule(this);
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	class AIStasisAreaPatrolModule : AIStasisModule {
		public new AIStasisAreaPatrolModuleRules Rules { get; }

		public AIStasisAreaPatrolModule(AIStasisAreaPatrolModuleRules rules) {
			if (rules == null) throw new ArgumentNullException("rules");
			this.Rules = rules;
		}

		[Serialize(Optional = true)]
		Vector2? _origin;
		[Serialize(Optional = true)]
		Vector2? _dest;
		/// <summary>
		/// Carries obstacle-avoidance progress between Update calls. It has no Serialize attribute,
		/// so unlike `_origin` and `_dest` it is not written out.
		/// </summary>
		StasisSpawner.DestAvoidanceState _avoidState;

		public override bool OnEnteringStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned) {
			// A null Parameters is treated as false, so the ship's own AI origin is kept.
			bool patrolAroundWorldOrigin = ship.AI.Parameters?.PatrolAroundWorldOrigin == true;
			_origin = patrolAroundWorldOrigin ? Vector2.Zero : ship.AI.Origin;
			// Only an unactioned, confirmed MoveCommand with a concrete location is taken over.
			// Returning true reports that this module claimed it.
			if (
				!alreadyActioned &&
				ship.Commands.CurConfirmedCommand is MoveCommand moveCmd &&
				moveCmd.Location is Vector2 dest
			) {
				_dest = dest;
				return true;
			}
			// A null destination makes the first Update pick a fresh patrol point.
			_dest = null;
			return false;
		}

		public override bool OnLeavingStasis(Ship ship, StasisSpawner spawner, bool alreadyActioned) {
			// A null origin leaves the AI's current origin untouched.
			if (_origin is Vector2 origin) {
				ship.AI.Origin = origin;
			}
			// `_dest` may be the original move target or a patrol point chosen during Update.
			// Either way, the ship resumes towards it.
			if (
				!alreadyActioned &&
				_dest is Vector2 dest
			) {
				ship.Commands.EnqueueCommand(new MoveCommand(
					ship, ship.Commands.AllocGlobalCommandID(),
					dest, default, true, false, false, false));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Patrols the area while in stasis: picks a destination inside it (around the origin kept
		/// on entering stasis, else the area's center), moves there at the stasis speed, and picks
		/// another on arrival. Returns false while no destination could be found.
		/// </summary>
		public override bool Update(SimRoot sim, StasisSpawner spawner, AIParameters parameters) {
			// `??=` picks a point only when none is pending. A failed pick leaves `_dest` null, so
			// the next Update tries again. The area center is used only when no origin was kept.
			_dest ??= _GetNewDest(sim, _origin ?? _GetAreaCenter(sim, spawner, parameters), parameters);
			if (_dest is not Vector2 dest) {
				return false;
			}
			float stasisSpeed = parameters?.StasisSpeed ?? Rules.DefaultStasisSpeed;
			// A true result from MoveTowards marks arrival. Clearing `_dest` makes the next Update
			// choose a new point.
			if (spawner.MoveTowards(dest, stasisSpeed, sim, Rules.AvoidableDoodadTags, ref _avoidState, Rules.AvoidableDoodadBuffer)) {
				_dest = null;
			}
			return true;
		}

		private Vector2 _GetAreaCenter(SimRoot sim, StasisSpawner spawner, AIParameters parameters) =>
			parameters?.PatrolAroundWorldOrigin == true ? Vector2.Zero : spawner.Location;

		/// <summary>
		/// Makes one attempt per call, with no retry. For example, with origin (100,0) and radius
		/// 500, a random point within that circle is clamped by the mode. If it falls near an
		/// avoidable doodad, null is returned.
		/// </summary>
		private Vector2? _GetNewDest(SimRoot sim, Vector2 origin, AIParameters parameters) {
			float radius = parameters?.PatrolRadius ?? Rules.DefaultPatrolRadius;
			var areaCircle = new Circle(ref origin, radius);
			Vector2 rawDest = sim.Rand.PointInside(areaCircle);
			sim.Mode.ClampAIDestination(null, ref rawDest);
			if (!sim.Doodads.ShouldAvoidLocation(rawDest, Rules.AvoidableDoodadTags, Rules.AvoidableDoodadBuffer)) {
				return rawDest;
			}
			return null;
		}
	}
}
