using Garvetix.Ships.Buffs;
using Garvetix.Data;
using System.Collections.Generic;
using Halfling.Serialization.ObjectText;
using OBJECTTEXT = Halfling.ObjectText;
using Halfling.PortableHashing;
using System;
using Halfling.Serialization;
using Halfling;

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
