/*
 * Builds a DestroyShipsObjective from spawned mission objects: it finds the tagged target ships
 * near a location, picks the required count, resolves the optional area and landmark objects, and
 * copies the tier and display settings across. Inverted lets a subclass produce the protect form
 * through the same path.
 */
using Garvetix.Generators.Simulation;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Data;
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Serialization;
using Halfling.PortableHashing;
using Halfling.Geometry;
using Halfling.Random;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	partial class DestroyShipsObjective
	{
		[ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "DestroyShips")]
		[TrackMultipleReferences]
		[ReflectivePortableHashing(Explicit = true)]
		public class Spawner : ObjectiveSpawner
		{
			[Serialize, PortableHash]
			public MultiSpawnedObjectSearch TargetsTag;
			/// <summary>
			/// A range sampled with rand and clamped to the number of targets found.
			/// </summary>
			[Serialize(Optional = true), PortableHash]
			public Range<int>? TargetCount;
			// Use this if the number of targets depends on the number spawned.
			[Serialize(Optional = true), PortableHash]
			public float? TargetCountFraction;
			[Serialize(Optional = true), PortableHash]
			public bool MissionInvalidIfZeroTargets;
			[Serialize(Optional = true), PortableHash]
			public SpawnedObjectSearch TargetAreaTag;
			[Serialize(Optional = true), PortableHash]
			public SpawnedObjectSearch TargetLandmarkTag;
			[Serialize(Optional = true), PortableHash]
			public bool AutoDiscoverTargetArea;
			[Serialize(Optional = true), PortableHash]
			public TierCombine TierCombineMode;
			[Serialize(Optional = true), PortableHash]
			public int TierOffset;
			[Serialize(Optional = true)]
			public bool ListTargetsIndividually;
			[Serialize(Optional = true)]
			public string OverrideDisplayFormatKey;
			[Serialize(Optional = true), PortableHash]
			public bool AllowNpcKills = true;


			protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand,
				SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				var targetShips = new List<ObjectiveTargetShip>();
				var targets = objects.FindObjects(TargetsTag, loc, rand);
				foreach (var targ in targets)
					targetShips.Add(new ObjectiveTargetShip(sim.Game, sim.MapNode.UniqueID, targ.UniqueID.Value));
				// With no targets no objective is made, and the out flag reports whether that
				// makes the mission invalid.
				if (targetShips.Count == 0)
				{
					invalid = MissionInvalidIfZeroTargets;
					return null;
				}

				var result = new DestroyShipsObjective(targetShips, Inverted());
				if (TargetCount != null)
					result.TargetCount = rand.Int32(TargetCount.GetValueOrDefault()).Min(targetShips.Count);
				else if (TargetCountFraction != null)
					result.TargetCount = (int)(targetShips.Count * TargetCountFraction.GetValueOrDefault()).Ceiling();
				if (TargetAreaTag != null)
					result.POIDoodadID = objects.FindObject(TargetAreaTag, loc, rand).UniqueID;
				if (TargetLandmarkTag != null)
					result.LandmarkID = objects.FindObject(TargetLandmarkTag, loc, rand).UniqueID;
				result.DiscoverPOIWhenActivated = AutoDiscoverTargetArea;
				result.TierCombineMode = TierCombineMode;
				result.TierOffset = TierOffset;
				result.ListTargetsIndividually = ListTargetsIndividually;
				result.OverrideDisplayFormatKey = OverrideDisplayFormatKey;
				result.AllowNpcKills = AllowNpcKills;
				invalid = false;
				return result;
			}
			protected virtual bool Inverted()
			{
				return false;
			}
		}
	}
}
