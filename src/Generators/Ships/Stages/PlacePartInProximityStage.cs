/*
 * Places a part by ranking candidate locations on how close they are, in passable travel distance,
 * to parts of the kinds listed in PlaceNear. It overrides PlacePartStage's location comparison and
 * its OnPlacingPart hook. Each nearby target scores 1 minus distance over SearchRange, minus how
 * much it is already used, times its PlaceNear weight. Parts near each placed part, and near
 * existing parts of the Avoid kinds, are marked used, so later placements favour other targets.
 * Usage and cached scores live in per-thread dictionaries that are cleared after a run.
 */
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Parts;
using System.Collections.Immutable;
using Garvetix.Data;
using Garvetix.Ships;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using Halfling;

namespace Garvetix.Generators.Ships.Stages
{
	internal class PlacePartInProximityStage : PlacePartStage
	{
		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public int SearchRange = 15;

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public ProximatePart[] PlaceNear = Array.Empty<ProximatePart>();

		[Serialize(Optional = true)]
		[PortableHash]
		[Editable]
		public ID<PartRules>[] Avoid = Array.Empty<ID<PartRules>>();

		/// <summary>
		/// Usage per target part, summed over marks and capped at 1 once a part is marked again.
		/// Each thread gets its own map.
		/// </summary>
		private readonly ThreadLocal<Dictionary<BlueprintPart, float>> _usedParts
			= new(() => new());

		/// <summary>
		/// Net weight per candidate rect. It is cleared on every placement because usage changes
		/// the scores.
		/// </summary>
		private readonly ThreadLocal<Dictionary<IntRect, float>> _cachedNetWeights
			= new(() => new());
		
		public PlacePartInProximityStage() { }

		[GenericConstructor]
		protected PlacePartInProximityStage(GenericSerialReader reader)
			: base(reader) { }

		public override IEnumerable<GeneratorCommand> Generate(Ship currentShip, Rand rand)
		{
			if (Avoid.Length > 0)
			{
				// Parts of the Avoid kinds count as already using the targets near them, which
				// lowers the score of spots near them.
				foreach (var blueprint in currentShip.BlueprintParts.Where(p => Avoid.Contains(p.Rules.ID)))
					MarkPartsAsUsed(GetProximateParts(currentShip, blueprint.PhysicalRect));
			}

			foreach (var command in base.Generate(currentShip, rand))
				yield return command;

			// Cleared only after the base sequence is fully enumerated. If the caller stops early,
			// the state stays until it is cleared later.
			_usedParts.Value.Clear();
			_cachedNetWeights.Value.Clear();
		}

		protected override void OnPlacingPart(Ship ship, PartRules part, IntRect loc, int rot, bool flipX)
		{
			var partPhysicalRect = part.GetPhysicalRect(loc.Location, rot, flipX);
			MarkPartsAsUsed(GetProximateParts(ship, partPhysicalRect));
			_cachedNetWeights.Value.Clear();
		}

		protected override LocationComparison GetLocationComparison(Ship ship, Rand rand)
		{
			return CompareForProximity;
		}

		private int CompareForProximity(Ship ship, IntRect aLoc, int aRot, bool aFlipX, IntRect bLoc, int bRot, bool bFlipX)
		{
			float netWeightA = GetCachedNetWeight(ship, aLoc);
			float netWeightB = GetCachedNetWeight(ship, bLoc);
			// Ordering uses net weight alone. Rotation and flip are ignored, and the cache is
			// keyed by rect only.
			return netWeightA.CompareTo(netWeightB);
		}

		private float GetCachedNetWeight(Ship ship, IntRect loc)
		{
			if (_cachedNetWeights.Value.TryGetValue(loc, out var weight))
				return weight;

			float netWeight = GetNetWeight(GetProximateParts(ship, loc));
			_cachedNetWeights.Value.Add(loc, netWeight);
			return netWeight;
		}

		private float GetNetWeight(Dictionary<BlueprintPart, float> proximateParts)
		{
			float weight = 0;
			foreach (var (part, distance) in proximateParts)
			{
				_usedParts.Value.TryGetValue(part, out float usage);
				// With SearchRange 15, a target 3 steps away scores 1 - 3/15 = 0.8. With usage 0.5
				// and PlaceNear weight 2, it adds (0.8 - 0.5) × 2 = 0.6, and usage at or above the
				// score adds nothing.
				weight += Mathx.Max(0, distance - usage) * GetPartWeight(part);
			}
			return weight;
		}

		private void MarkPartsAsUsed(Dictionary<BlueprintPart, float> proximateParts)
		{
			foreach (var (part, distance) in proximateParts)
			{
				if (_usedParts.Value.TryGetValue(part, out float usage))
					_usedParts.Value[part] = Mathx.Min(1, distance + usage);
				else
					_usedParts.Value.Add(part, distance);
			}
		}

		private Dictionary<BlueprintPart, float> GetProximateParts(Ship ship, IntRect searchOrigin)
		{
			var parts = new Dictionary<BlueprintPart, float>();
			// Returns no parts unless every cell of the origin rect has a physical part, so such a
			// location scores 0.
			if (searchOrigin.Any(c => !ship.Parts.HasPartAt(c, PartRectType.Physical)))
				return parts;
			foreach (var (cell, distance) in ship.Paths.BreadthFirstPassabilitySearch(searchOrigin, SearchRange))
			{
				var blueprint = ship.BlueprintParts[cell, PartRectType.Physical];
				if (GetPartWeight(blueprint) <= 0)
					continue;
				float normalizedDist = 1f - (float)distance / (float)SearchRange;
				// A part covering several reached cells keeps the score of its closest cell.
				if (!parts.TryGetValue(blueprint, out var existingDist) || normalizedDist > existingDist)
					parts[blueprint] = normalizedDist;
			}
			return parts;
		}

		private float GetPartWeight(BlueprintPart part)
		{
			// The first matching entry wins, and parts matching no entry weigh 0 and are ignored.
			foreach (var near in PlaceNear)
				if (part.Rules.MatchesID(near.Part))
					return near.Weight;
			return 0;
		}

		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		[ReflectiveEditing(Explicit = true)]
		public class ProximatePart
		{
			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			public ID<PartRules> Part;

			[Serialize(Optional = true)]
			[PortableHash]
			[Editable]
			public float Weight = 1;

			[GenericConstructor]
			protected ProximatePart(GenericSerialReader reader)
			{
				reader.ReflectiveRead(this);

				// An omitted Part falls back to the first part of the ship generator in the
				// current serialization operation.
				if (Part == default)
				{
					var generator = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>();
					Part = generator.ShipRules.Parts[0].ID;
				}
			}
		}
	}
}
