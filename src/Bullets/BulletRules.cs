using Garvetix.Ships.Buffs;
using Garvetix.Data;
using System.Collections.Generic;
using Halfling.Serialization.ObjectText;
using OBJECTTEXT = Halfling.ObjectText;
using Halfling.PortableHashing;
using System;
using Halfling.Serialization;
using Halfling;
using Halfling.Geometry;
using Garvetix.Simulation;

namespace Garvetix.Bullets
{
	[ReflectiveSerialization(Explicit = true)]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	class BulletRules
	{
		[Serialize, PortableHash]
		public ID<BulletRules> ID;

		[Serialize(Optional = true), PortableHash]
		public ID<BulletRules>[] OtherIDs;
		[Serialize, PortableHash]
		public BuffableFloat Range;
		[Serialize(Optional = true), PortableHash]
		public Range<BuffableFloat>? IdealRange;
		[Serialize(Optional = true), PortableHash]
		public Range<BuffableFloat> IdealRadius;
		[Serialize, PortableHash]
		public BuffableFloat Speed;
		[Serialize(Optional = true, Alias = "ReceivableBuffs"), PortableHash]
		public HashSet<string> ReceivableBuffIDs;
		/// <summary>
		/// Built from ReceivableBuffIDs only when that set is non-empty; null then means no buffs
		/// are received.
		/// </summary>
		public readonly HashSet<BuffType> ReceivableBuffs;
		[Serialize(Optional = true), PortableHash]
		public bool ForgetTarget;
		[Serialize(Optional = true), PortableHash]
		public bool RandomRotation;

		[PortableHash]
		public readonly List<BulletComponentRules> Components
			= new List<BulletComponentRules>();

		[ObjectTextConstructor]
		BulletRules(ObjectTextSerializer s, OBJECTTEXT.IOTNode node, ProgressTracker pt)
		{
			s.ReflectiveRead(node, this, false, pt);

			// Verify ID name.
			var dotInd = this.ID.ToString().IndexOf('.');
			// Needs a dot with at least one character on each side, for example "a.b"; ".b" and
			// "a." both throw.
			if (dotInd < 1 || dotInd >= this.ID.ToString().Length - 1)
				throw new Exception($"Bullet ID '{this.ID}' must be in the form of 'author_name.bullet_name'.");

			// Add bullet rules to map.
			var rulesMap = SerialState.CurrentOperation
				.GetCustomObject<Dictionary<ID<BulletRules>, BulletRules>>();

			// The lock makes the shared map usable when rules files load in parallel.
			lock (rulesMap)
			{
				if (rulesMap.ContainsKey(this.ID))
					throw new DeserializeException($"Duplicate bullet ID '{this.ID}'.");

				rulesMap.Add(this.ID, this);

				if (this.OtherIDs is not null)
				{
					// Every alias maps to this same rules object and must be unique across all IDs
					// and aliases.
					foreach (var otherID in this.OtherIDs)
					{
						if (rulesMap.ContainsKey(otherID))
							throw new DeserializeException($"Duplicate bullet ID '{otherID}'.");

						rulesMap.Add(otherID, this);
					}
				}
			}

			// Handle components.
			var group = node.FindAtPath("Components", true) as OBJECTTEXT.OTGroupNode;
			if (group is null)
				throw new DeserializeException("Node at path " + node.PathWithFile + "/Components must be a group.");

			foreach (var compNode in group)
			{
				var compRules = s.Read<BulletComponentRules>(compNode);
				// Each component takes its ID from its node name, which must stay stable because
				// save data keys component state by it.
				compRules.ID = new ID<BulletComponentRules>(compNode.Name);

				this.Components.Add(compRules);
			}

			// Handle buff restrictions.
			if (this.ReceivableBuffIDs is not null && this.ReceivableBuffIDs.Count > 0)
			{
				this.ReceivableBuffs = new HashSet<BuffType>();
				foreach (var id in this.ReceivableBuffIDs)
					this.ReceivableBuffs.Add(GameApp.Rules.Buffs[id]);
			}
		}

		/// <summary>
		/// Spawns into the simulation the bullets of these rules that a request (made by a
		/// SpawnBullets hit effect) asks for: Count of them, scaled by CountScale and rounded, each
		/// in a random direction within the request's Arc (relative to its direction) at a random
		/// Distance from its point, turned by a random Spread. They keep the source bullet's (or
		/// weapon's) ship, part, buffs and target; with RandomizeTarget they get no target and their
		/// own components find one. They start with the hit's velocity when InheritAccuracyVelocity
		/// is set, and with ScaleHealth their health is scaled like their count.
		/// </summary>
		public void ReceiveBulletSpawnRequest(SimRoot sim, WorldBulletSpawnRequest request)
		{
			if (sim is null)
				throw new ArgumentNullException(nameof(sim));

			var source = request.SourceBullet;
			var sourcePart = source?.SourcePart ?? request.SourceWeapon?.Part;
			var sourceShipRelativePoint = source?.SourceShipRelativePoint ?? request.SourceWeapon?.ShipLocation ?? Vector2.Zero;
			var buffs = source is not null ? source.Buffs : sourcePart?.Buffs;
			var inheritedVelocity = request.InheritAccuracyVelocity ? request.WorldVelocity : Vector2.Zero;
			float healthFraction = request.ScaleHealth ? request.CountScale : 1f;

			int count = (int)Mathx.Round(sim.Rand.Int32(request.Count) * request.CountScale);
			for (int i = 0; i < count; i++)
			{
				Direction dir = request.WorldDirection + request.Arc.NearEdge + sim.Rand.Single(0f, request.Arc.Width.Radians);
				Vector2 loc = request.WorldPoint + Vector2.FromAngle(dir, sim.Rand.Single(request.Distance.Min, request.Distance.Max));
				Direction rot = dir + sim.Rand.Angle(request.Spread);

				var bp = new BulletParams(sim, request.SourceShip, sourcePart, sourceShipRelativePoint,
					request.RandomizeTarget ? null : source?.Target, request.RandomizeTarget ? null : source?.TargetShip,
					loc, rot, inheritedVelocity, request.WorldVelocity, sim.LogicalTime, healthFraction);
				sim.Bullets.Add(new Bullet(this, bp, buffs));
			}
		}

		public float GetIdealRange(float targetRadius, IReadOnlyDictionary<BuffType, float> buffs)
		{
			if (this.IdealRange is null)
				return this.Range.GetValue(buffs);

			// The target radius is mapped into IdealRadius, then the same fraction is applied to
			// IdealRange. Example: radius 15 in 10..20 gives 0.5, and range 100..300 gives 200.
			var lerpAmt = Mathx.InverseLerp(this.IdealRadius.Min.GetValue(buffs),
				this.IdealRadius.Max.GetValue(buffs), targetRadius);

			return Mathx.Lerp(
				this.IdealRange.Value.Min.GetValue(buffs),
				this.IdealRange.Value.Max.GetValue(buffs),
				lerpAmt);
		}
	}
}
