/*
 * Gives crew that have no home ship something to do by keeping them wandering. GetDestination
 * first handles crew standing in a part for which Airlock.HasContiguousWith is false: it either
 * queues their deletion or sends them to a random part reachable from there. Otherwise it picks a
 * random point in a circle around a per-crew origin. That origin is recorded in _wanderOrigins on
 * the first request and dropped when the crew is unassigned. It is written out together with the
 * job's assigned crew.
 */
using Garvetix.Crew;
using Garvetix.Simulation;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Halfling.Geometry;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Garvetix.Ships.Crew.Jobs {
	internal class HomelessJob : Job {
		private readonly SimRoot _sim;

		public override Part Part => null;
		public override int DesiredCrew => throw new NotSupportedException();
		public override bool IsLowPriority => true;

		[Serialize(Optional = true, ReadContentOnly = true)]
		private readonly Dictionary<CrewSoul, Vector2> _wanderOrigins = new Dictionary<CrewSoul, Vector2>();

		public HomelessJob(SimRoot sim) {
			_sim = sim ?? throw new ArgumentNullException(nameof(sim));
		}

		/// <summary>
		/// Compares against the simulation passed to the constructor rather than Ship's. Since the
		/// constructor rejects null, a null sim never matches.
		/// </summary>
		public override bool ExistsInSim(SimRoot sim, bool allowNullSim = false) {
			if (sim == null && !allowNullSim) return false;
			return sim == _sim;
		}

		public override bool IsValidFor(CrewSoul crew) {
			return crew.HomeShip == null;
		}

		public override Destination GetDestination(CrewSoul crew) {
			var curPart = crew.ShipCrew?.CurrentPart;
			if (curPart != null && !Airlock.HasContiguousWith(curPart, crew.ShipCrew.CurrentCell)) {
				if (crew.Sim.Mode.AllowCullHomelessCrew(crew)) {
					// The deletion is queued under the crew's UniqueID rather than done at once.
					// Execution then falls through to the wander code below, so a destination is
					// still returned.
					crew.Sim.EnqueueDeterministic(crew.UniqueID, () => crew.Delete(true));
				} else {
					using (var path = TempList<Part>.Alloc(curPart.Ship.PathContiguity.SearchPartsFrom(curPart).Select(t => t.Item1))) {
						return new Destination(_sim.Rand.SelectElement(path));
					}
				}
			}
			// The first request for a crew fixes its origin at its current world location. Later
			// requests reuse it, so the crew keeps roaming the same circle.
			if (!_wanderOrigins.TryGetValue(crew, out var curWanderOrigin)) {
				_wanderOrigins.Add(crew, curWanderOrigin = crew.Form.DetWorldLocation);
			}
			var wanderArea = new Circle(in curWanderOrigin, GameApp.Rules.Crew.HomelessWanderDistance);
			return new Destination(_sim.Rand.PointInside(wanderArea));
		}

		public override bool GetSearchOrigin(out Destination? origin, out float distanceToOrigin, List<Ship> additionalSearchShips) {
			throw new NotSupportedException();
		}

		public override int? GetPriority(CrewSoul c, bool maybeBeingReplaced = false) {
			return GetBaseRolePriority(null);
		}

		public sealed override int? GetBaseRolePriority(Role role) {
			return -100000;
		}

		public override string GetJobName(CrewSoul c) {
			throw new NotSupportedException();
		}

		public void WriteTo(GenericSerialWriter writer) {
			writer.ReflectiveWrite(this);
			WriteAssignedCrew(writer);
		}

		public void ReadFrom(GenericSerialReader reader) {
			reader.ReflectiveRead(this);
			ReadAssignedCrew(reader);
		}

		public override void AssignCrew(CrewSoul crew) {
			// Locking serializes concurrent assign and unassign calls on this one job, so the
			// assigned-crew list and _wanderOrigins are not changed by two threads at once.
			lock (this) {
				base.AssignCrew(crew);
			}
		}

		public override void UnassignCrew(CrewSoul crew) {
			lock (this) {
				base.UnassignCrew(crew);
			}
		}

		protected sealed override void OnCrewUnassigned(CrewSoul crew) {
			_wanderOrigins.Remove(crew);
		}

		protected override int GetTypeIntegrityHash() => 68768741;
	}
}
