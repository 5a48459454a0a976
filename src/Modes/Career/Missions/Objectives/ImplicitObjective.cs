/*
 * Defines a hidden any-order objective that groups sub-objectives without showing itself anywhere.
 * It is marked Completed during construction, whether built fresh or read back, its prerequisites
 * are always met, and it cannot fail. Each display, reward, timing, location, association, fame,
 * allegiance and objective-query override here returns nothing, false or null. As a result, these
 * calls report neither this objective nor its sub-objectives through it. The nested spawner builds
 * the sub-objectives with the any-order spawner's helper and copies that spawner's tier settings.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System.Collections.Generic;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[
		ReflectiveSerialization(Explicit = true),
		SerialDerivedType(TypeName = "Implicit"),
	]
	internal class ImplicitObjective : AnyOrderObjective
	{
		#region Properties

		public override string ScriptTypeName => "Implicit";

		#endregion

		#region Methods

		public ImplicitObjective(IEnumerable<Objective> subObjectives)
			: base(subObjectives)
		{
			// Completed is set here and again in the reading constructor, so both creation paths
			// end as Completed.
			Completion = CompletionState.Completed;
		}

		#region Serialization

		[GenericConstructor]
		protected ImplicitObjective(GenericSerialReader reader)
			: base(reader)
		{
			// This is assigned after base(reader) has run, so a loaded instance is Completed
			// whatever the base read.
			Completion = CompletionState.Completed;
		}



		#endregion

		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			// Don't display
		}

		public override void RefreshDisplayLines(GameRoot game)
		{
			// Don't display
		}

		public override void GetRewardDisplayLines(List<(ITextProvider text, ITextProvider value)> lines, GameRoot game,
			Dictionary<int, int> implicitFame = null)
		{
			// Don't display
		}

		public override Time? GetTimeRemaining(GameRoot game)
		{
			return null;
		}

		public override bool CheckExpired(GameRoot game)
		{
			return false;
		}

		public override MapNode GetFirstMapNode(GameRoot game)
		{
			return null;
		}

		public override MapNode GetClosestMapNode(GameRoot game, out float closestDist)
		{
			// closestDist is zero only to satisfy the out parameter; the null node is what signals
			// that there is no result.
			closestDist = 0;
			return null;
		}

		public override Circle? GetAreaLocation(GameRoot game)
		{
			return null;
		}

		public override bool IsShipAssociated(MetaShip ship)
		{
			return false;
		}

		public override bool IsPOIAssociated(POIDoodad poi)
		{
			return false;
		}

		public override bool IsMapNodeAssociated(MapNode node)
		{
			return false;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			// Don't show
		}

		public override void GetImplicitFameReward(GameRoot game, Dictionary<int, int> implicitFame)
		{
		}

		public override void GetEnemyAllegiances(SimRoot sim, HashSet<int> enemyAllegiances)
		{
		}

		public override bool HasObjective(Predicate<Objective> condition, bool activeOnly = false)
		{
			// Returns false even when a sub-objective would match, so queries do not see into this
			// objective.
			return false;
		}

		public override void GetObjectives<TObjective>(List<TObjective> objectives, Predicate<Objective> condition = null,
			bool activeOnly = false)
		{
			// Don't include this
		}

		public override bool OverridePrereqs(GameRoot game)
		{
			// Always satisfied, without consulting the base class or the game state.
			return true;
		}

		/// <summary>
		/// The empty override means a call to Fail leaves the state unchanged.
		/// </summary>
		protected override void Fail()
		{
			// Hidden objectives cannot fail
		}

		protected override int GetTypeIntegrityHash()
		{
			return 3648617;
		}

		#endregion

		#region Ops

		#endregion

		#region Nested Types

		[
			ReflectiveSerialization(Explicit = true),
			SerialDerivedType(TypeName = "Implicit"),
			TrackMultipleReferences,
			ReflectivePortableHashing(Explicit = true),
		]
		public new class Spawner : AnyOrderObjective.Spawner
		{
			protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission,
				Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				// invalid is passed straight through from CreateSubObjectives.
				ImplicitObjective objective = new ImplicitObjective(
					CreateSubObjectives(sim, mission, rand, objects, loc, out invalid));

				// The tier settings are copied from the spawner, because the constructor does not
				// set them.
				objective.TierCombineMode = TierCombineMode;
				objective.TierOffset = TierOffset;
				return objective;
			}
		}

		#endregion
	}
}
