/*
 * Composes several sub-objectives into one objective whose state follows theirs. Activation hands
 * each sub-objective the parent's mission, listens for its display-line changes and activates it;
 * deactivation reverses both steps. Each change is re-judged across all sub-objectives: one
 * failure fails the whole, all completed completes it, and anything else is passed up as a text
 * change. Most queries fan out to the sub-objectives, some skipping completed ones, and the nested
 * Spawner builds the sub-objectives from their own spawners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	/// <summary>
	/// An objective made of sub-objectives that may be done in any order: it is completed once
	/// all of them are, and failed as soon as one fails.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	internal abstract class AnyOrderObjective : Objective
	{
		[Serialize(Alias = "SubObjectives")]
		readonly List<Objective> _subObjectives;

		[Serialize(Optional = true)]
		public TierCombine TierCombineMode { get; set; }

		[Serialize(Optional = true)]
		public int TierOffset { get; set; }

		public IReadOnlyList<Objective> SubObjectives => _subObjectives;

		protected AnyOrderObjective(IEnumerable<Objective> subObjectives)
		{
			_subObjectives = new List<Objective>(subObjectives);
		}

		[GenericConstructor]
		protected AnyOrderObjective(GenericSerialReader reader)
			: base(reader)
		{
		}

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			TierCombineMode.GetIntegrityHash(iHash);
			TierOffset.GetIntegrityHash(iHash);
			_subObjectives.Count.GetIntegrityHash(iHash);
			foreach (Objective sub in _subObjectives)
				sub.GetIntegrityHash(iHash);
		}

		/// <summary>
		/// Folds each sub-objective's range in with the combine mode, then shifts both ends by
		/// TierOffset; a combined range of 2 to 4 with an offset of 1 gives 3 to 5. With no
		/// sub-objectives the loop never runs and the result is null.
		/// </summary>
		public override Range<int>? GetTierRange(SimRoot curSim)
		{
			Range<int>? result = null;
			Range<int> cachedTierRange = default;
			foreach (Objective sub in _subObjectives)
				CombineTiers(curSim.Game, ref result, sub.GetTierRange(curSim), TierCombineMode, ref cachedTierRange);
			if (result is Range<int> r)
				return new Range<int>(r.Min + TierOffset, r.Max + TierOffset);
			return null;
		}

		/// <summary>
		/// Lines come in sub-objective order, each given the mission's state rather than its own
		/// parent's.
		/// </summary>
		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			foreach (Objective sub in _subObjectives)
				sub.GetDisplayLines(lines, game, parentState);
		}

		public override void RefreshDisplayLines(GameRoot game)
		{
			foreach (Objective sub in _subObjectives)
				sub.RefreshDisplayLines(game);
		}

		public override void GetRewardDisplayLines(List<(Halfling.Gui.Components.Text.ITextProvider text, Halfling.Gui.Components.Text.ITextProvider value)> lines,
			GameRoot game, Dictionary<int, int> implicitFame = null)
		{
			foreach (Objective sub in _subObjectives)
				sub.GetRewardDisplayLines(lines, game, implicitFame);
		}

		/// <summary>
		/// A completed sub-objective can never make the whole expire; only an unfinished one that
		/// expires can.
		/// </summary>
		public override bool CheckExpired(GameRoot game)
		{
			return _subObjectives.Any(s => s.Completion != CompletionState.Completed && s.CheckExpired(game));
		}

		/// <summary>
		/// The node of the first unfinished sub-objective.
		/// </summary>
		public override MapNode GetFirstMapNode(GameRoot game)
		{
			foreach (Objective sub in _subObjectives)
			{
				if (sub.Completion != CompletionState.Completed && sub.GetFirstMapNode(game) is MapNode node)
					return node;
			}
			return null;
		}

		/// <summary>
		/// Unfinished sub-objectives only: sub-objectives at distances 5 and 3 give the node at 3.
		/// When none has a node, the distance reported is 0, not the MaxValue start.
		/// </summary>
		public override MapNode GetClosestMapNode(GameRoot game, out float closestDist)
		{
			MapNode closest = null;
			closestDist = float.MaxValue;
			foreach (Objective sub in _subObjectives)
			{
				if (sub.Completion == CompletionState.Completed)
					continue;
				MapNode node = sub.GetClosestMapNode(game, out float dist);
				if (node != null && dist < closestDist)
				{
					closest = node;
					closestDist = dist;
				}
			}
			if (closest == null)
				closestDist = 0;
			return closest;
		}

		/// <summary>
		/// Completed sub-objectives count here too; the result bounds every area reported, and is
		/// null when none reports one.
		/// </summary>
		public override Circle? GetAreaLocation(GameRoot game)
		{
			Circle? result = null;
			foreach (Objective sub in _subObjectives)
			{
				if (sub.GetAreaLocation(game) is Circle area)
					result = result is Circle r ? Circle.BoundCircles(r, area) : area;
			}
			return result;
		}

		/// <summary>
		/// Ship and point-of-interest checks include completed sub-objectives, while the map-node
		/// check below skips them.
		/// </summary>
		public override bool IsShipAssociated(MetaShip ship) => _subObjectives.Any(s => s.IsShipAssociated(ship));

		public override bool IsPOIAssociated(POIDoodad poi) => _subObjectives.Any(s => s.IsPOIAssociated(poi));

		public override bool IsMapNodeAssociated(MapNode node) => _subObjectives.Any(s => s.Completion != CompletionState.Completed && s.IsMapNodeAssociated(node));

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);
			foreach (Objective sub in _subObjectives)
				sub.GetStringArgs(args, game);
		}

		public override void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame)
		{
			foreach (Objective sub in _subObjectives)
				sub.GetImplicitFameReward(game, implicitFame);
		}

		public override void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
		{
			foreach (Objective sub in _subObjectives)
			{
				// Only unfinished sub-objectives add the allegiances that count as enemies.
				if (sub.Completion != CompletionState.Completed)
					sub.GetEnemyAllegiances(sim, enemyAllegiances);
			}
		}

		public override bool HasObjective(Predicate<Objective> condition, bool activeOnly = false)
		{
			return base.HasObjective(condition, activeOnly) || _subObjectives.Any(s => s.HasObjective(condition, activeOnly));
		}

		public override void GetObjectives<TObjective>(List<TObjective> objectives, Predicate<Objective> condition = null,
			bool activeOnly = false)
		{
			base.GetObjectives(objectives, condition, activeOnly);
			foreach (Objective sub in _subObjectives)
				sub.GetObjectives(objectives, condition, activeOnly);
		}

		/// <summary>
		/// With no sub-objectives, All is true, so the prerequisites are overridden.
		/// </summary>
		public override bool OverridePrereqs(GameRoot game)
		{
			return base.OverridePrereqs(game) || _subObjectives.All(s => s.OverridePrereqs(game));
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			foreach (Objective sub in _subObjectives)
			{
				// The mission is set and the handler attached before Activate, so a change raised
				// during activation, such as while loading, already reaches this objective.
				sub.Mission = Mission;
				sub.DisplayLinesChanged += OnSubObjectiveChanged;
				sub.Activate(game, isLoading);
			}
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			foreach (Objective sub in _subObjectives)
			{
				sub.DisplayLinesChanged -= OnSubObjectiveChanged;
				sub.Deactivate(game);
			}
		}

		void OnSubObjectiveChanged(object sender, EventArgs e)
		{
			// Failure is checked first, so one failed and the rest completed still fails the
			// whole.
			if (_subObjectives.Any(s => s.Completion == CompletionState.Failed))
				Fail();
			else if (_subObjectives.All(s => s.Completion == CompletionState.Completed))
				Complete();
			else
				OnDisplayLinesChanged();
		}

		/// <summary>
		/// Spawns the sub-objectives from their spawners; the tier settings are copied by the
		/// derived spawner.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[ReflectivePortableHashing(Explicit = true)]
		public abstract class Spawner : ObjectiveSpawner
		{
			[Serialize, PortableHash]
			public List<ObjectiveSpawner> SubObjectives;

			[Serialize(Optional = true), PortableHash]
			public TierCombine TierCombineMode;

			[Serialize(Optional = true), PortableHash]
			public int TierOffset;

			/// <summary>
			/// A sub-spawner that finds nothing is skipped; invalid is set when any of them marks
			/// the mission invalid.
			/// </summary>
			protected List<Objective> CreateSubObjectives(SimRoot sim, Mission mission, Rand rand,
				SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				var result = new List<Objective>();
				invalid = false;
				foreach (ObjectiveSpawner spawner in SubObjectives)
				{
					// Each sub-spawner gets the same location, random source and spawned-object
					// collection, in list order.
					Objective sub = spawner.CreateObjective(sim, mission, rand, objects, loc, out bool subInvalid);
					// Invalid sticks once set, and the loop still runs the remaining spawners.
					invalid |= subInvalid;
					if (sub != null)
						result.Add(sub);
				}
				return result;
			}
		}
	}
}
