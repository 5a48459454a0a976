/*
 * Defines a career mission objective that completes when the player's fame reaches a fixed target.
 * The objective can also carry one optional tier. The nested spawner copies its Fame and Tier
 * fields into a new objective. Between RegisterEvents and UnregisterEvents, the objective listens
 * to the event hub's fame-change event and completes on a change to or above the target.
 * OverridePrereqs separately reports whether the fame held by career mode already meets it.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Simulation;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[
		ReflectiveSerialization(Explicit = true),
		SerialDerivedType(TypeName = "Fame"),
	]
	internal class FameObjective : Objective
	{
		#region Data

		/// <summary>
		/// Target fame. A value equal to it counts as reached, both in the event handler and in
		/// OverridePrereqs.
		/// </summary>
		[Serialize]
		public int Fame { get; private set; }

		/// <summary>
		/// Optional single tier. A null tier is hashed as -1 and returned as a null tier range.
		/// </summary>
		[Serialize(Optional = true)]
		public int? Tier { get; private set; }

		#endregion

		#region Public Static Methods



		#endregion

		#region Properties

		public override string ScriptTypeName => "Fame";

		#endregion

		#region Methods

		public FameObjective(int fame, int? tier)
		{
			Fame = fame;
			Tier = tier;
		}

		#region Serialization



		#endregion

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			// The hash order is base, then Fame, then tier, with a null tier fed in as -1.
			Fame.GetIntegrityHash(iHash);
			(Tier ?? -1).GetIntegrityHash(iHash);
		}

		public override Range<int>? GetTierRange(SimRoot curSim)
		{
			// Returns the single tier converted to a range, or null when no tier was set.
			return Tier;
		}

		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			lines.Add(new DisplayLine
			{
				Text = Strings.KeyStringFmt("Objectives/ReachFameFmt", Fame),
				State = Completion,
			});
		}

		public override MapNode GetFirstMapNode(GameRoot game)
		{
			return null;
		}

		public override Circle? GetAreaLocation(GameRoot game)
		{
			return null;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);
			args["target_fame"] = Fame;
		}

		public override bool OverridePrereqs(GameRoot game)
		{
			// Example: with Fame 500, a career mode at 499 fame gives false and one at 500 gives
			// true. Any mode that is not career mode gives false.
			if (base.OverridePrereqs(game))
				return true;

			CareerGameModeManager career = game.Mode as CareerGameModeManager;
			if (career == null || career.PlayerFame < Fame)
				return false;
			return true;
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			game.EventHub.PlayerFameChanged += OnPlayerFameChanged;
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			game.EventHub.PlayerFameChanged -= OnPlayerFameChanged;
		}

		private void OnPlayerFameChanged(object sender, ValueChangedEventArgs<int> e)
		{
			// Only changes reach this handler, so a fame already at the target when events
			// register does not complete the objective here.
			if (e.NewValue >= Fame)
				Complete();
		}

		protected override int GetTypeIntegrityHash()
		{
			// Fixed per-type constant that is fed to the integrity hash.
			return 3687415;
		}

		#endregion

		#region Ops

		#endregion

		#region Nested Types

		[
			ReflectiveSerialization(Explicit = true),
			SerialDerivedType(TypeName = "Fame"),
			TrackMultipleReferences,
			ReflectivePortableHashing(Explicit = true),
		]
		public new class Spawner : ObjectiveSpawner
		{
			[Serialize, PortableHash]
			public int Fame;

			[Serialize(Optional = true), PortableHash]
			public int? Tier;

			protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand,
				SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				// Creation always succeeds, and the sim, random source, spawned objects and
				// location are not used.
				invalid = false;
				return new FameObjective(Fame, Tier);
			}
		}

		#endregion
	}
}
