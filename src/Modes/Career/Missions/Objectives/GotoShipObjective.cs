/*
 * Defines a career mission objective to bring a tracked ship within sight of any human player's
 * team. It can optionally carry a point-of-interest doodad marking the ship's area, and a tier
 * range. The spawner resolves the tagged ship into an ObjectiveTargetShip, and it may add the POI
 * ID and a tier read from the tier field at the ship's location. While the objective is Inactive
 * and the target ship is present, a per-tick handler on the event hub checks visibility and
 * completes the objective when the ship is seen. The ship's Killed event fails it. Map markers and
 * camera focus use the ship once it is on the local player's radar, and otherwise fall back to an
 * explored POI.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Ships;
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
		SerialDerivedType(TypeName = "GotoShip"),
	]
	internal class GotoShipObjective : Objective
	{
		#region Data

		[Serialize]
		public ObjectiveTargetShip DestinationShip { get; private set; }

		[Serialize(Optional = true)]
		public ObjectID? POIDoodadID { get; set; }

		[Serialize(Optional = true)]
		public Range<int>? Tier { get; set; }

		#endregion

		#region Public Static Methods



		#endregion

		#region Properties

		public override string ScriptTypeName => "GotoShip";

		#endregion

		#region Methods

		public GotoShipObjective(ObjectiveTargetShip destShip)
		{
			if (destShip == null)
				throw new ArgumentNullException("destShip");

			this.DestinationShip = destShip;
		}

		#region Serialization



		#endregion

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			// Null values are hashed as defaults: a missing POI as default(ObjectID), and a
			// missing tier as min 0 and max 0.
			DestinationShip.GetIntegrityHash(iHash);
			(POIDoodadID ?? default(ObjectID)).GetIntegrityHash(iHash);
			(Tier?.Min ?? 0).GetIntegrityHash(iHash);
			(Tier?.Max ?? 0).GetIntegrityHash(iHash);
		}

		public override Range<int>? GetTierRange(SimRoot curSim)
		{
			return Tier;
		}

		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			lines.Add(new DisplayLine
			{
				Text = Strings.KeyStringFmt("Objectives/GotoShipFmt", DestinationShip.GetXmlTargetName(game.Sim)),
				State = Completion,
				CanFocus = CanFocusDisplayLine,
				OnFocused = OnDisplayLineFocused,
			});
		}

		public override bool CheckExpired(GameRoot game)
		{
			// A dead target ship expires the objective unless the objective was already completed.
			if (Completion != CompletionState.Completed && !DestinationShip.IsAlive)
				return true;
			return false;
		}

		public override MapNode GetFirstMapNode(GameRoot game)
		{
			return DestinationShip.MapNode;
		}

		public override Circle? GetAreaLocation(GameRoot game)
		{
			// An area marker is given only while Completion is Inactive.
			if (Completion != CompletionState.Inactive)
				return null;

			Ship destShip = DestinationShip.TargetShip;
			// Preference order: first the ship's bounding circle when the ship is on the local
			// radar, then an explored POI as a circle of its location and uniform scale, otherwise
			// null.
			if (destShip != null && destShip.IsWithinRadarOfLocalPlayer)
				return destShip.WorldBoundingCircle;

			if (POIDoodadID != null)
			{
				ObjectID poiDoodadID = POIDoodadID.Value;
				POIDoodad poiDoodad = game.Sim.Doodads[poiDoodadID] as POIDoodad;
				if (poiDoodad != null && poiDoodad.IsExplored)
					return new Circle(poiDoodad.WorldLocation, poiDoodad.WorldUniformScale);
			}

			return null;
		}

		public override bool IsShipAssociated(MetaShip ship)
		{
			if (Completion != CompletionState.Inactive)
				return false;

			return DestinationShip.TargetMetaShip == ship;
		}

		public override bool IsPOIAssociated(POIDoodad poi)
		{
			// The POI counts only while Inactive, only when its ID matches, and only while the
			// ship is off the local radar, so the marker moves from the area to the ship once the
			// ship is seen. With no POI ID the match always fails.
			if (Completion != CompletionState.Inactive ||
				poi.UniqueID != POIDoodadID ||
				DestinationShip.TargetShip?.IsWithinRadarOfLocalPlayer == true)
				return false;

			return true;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);

			args["dest_ship"] = DestinationShip.GetXmlTargetName(game.Sim);
		}

		public override bool OverridePrereqs(GameRoot game)
		{
			if (base.OverridePrereqs(game))
				return true;

			Ship destShip = DestinationShip.TargetShip;
			// Uses player state with deterministic set to false, whereas the tick check passes
			// true.
			return destShip != null &&
				IsWithinSightOfHumanPlayer(game, destShip, false);
		}

		private bool CanFocusDisplayLine(GameRoot game)
		{
			if (DestinationShip.CanFocus())
				return true;

			if (POIDoodadID != null)
			{
				ObjectID poiDoodadID = POIDoodadID.Value;
				POIDoodad poiDoodad = game.Sim.Doodads[poiDoodadID] as POIDoodad;
				if (poiDoodad != null && poiDoodad.IsExplored)
					return true;
			}

			return false;
		}

		private void OnDisplayLineFocused(GameRoot game)
		{
			// When OnFocused returns true the ship took the focus. Otherwise the explored POI, if
			// there is one, gets the camera.
			if (DestinationShip.OnFocused())
				return;

			if (POIDoodadID != null)
			{
				ObjectID poiDoodadID = POIDoodadID.Value;
				POIDoodad poiDoodad = game.Sim.Doodads[poiDoodadID] as POIDoodad;
				if (poiDoodad != null && poiDoodad.IsExplored)
					poiDoodad.FocusCamera();
			}
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			DestinationShip.ShipAdded += OnDestShipAdded;
			DestinationShip.ShipRemoved += OnDestShipRemoved;
			// Runs the added-ship handler for a ship already present at registration, so the tick
			// hook does not wait for a later ShipAdded event.
			if (DestinationShip.TargetShip != null)
				OnDestShipAdded(null, DestinationShip.TargetShip);

			DestinationShip.Killed += OnDestShipKilled;
			// A ship that is already dead fails the objective at once, except while loading.
			if (!isLoading && !DestinationShip.IsAlive)
				OnDestShipKilled(null, null);
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			DestinationShip.Killed -= OnDestShipKilled;
			DestinationShip.ShipAdded -= OnDestShipAdded;
			DestinationShip.ShipRemoved -= OnDestShipRemoved;
			// Mirrors registration by unhooking the tick handler for a ship that is still present.
			if (DestinationShip.TargetShip != null)
				OnDestShipRemoved(null, DestinationShip.TargetShip);
		}

		private void OnDestShipAdded(object sender, Ship e)
		{
			// The tick hook is added and removed only while Inactive. OnSimTick unhooks itself
			// before completing, so later removals find the objective no longer Inactive and skip
			// the unhook.
			if (Completion == CompletionState.Inactive)
				Mission.Game.EventHub.Tick += OnSimTick;
		}

		private void OnDestShipRemoved(object sender, Ship e)
		{
			if (Completion == CompletionState.Inactive)
				Mission.Game.EventHub.Tick -= OnSimTick;
		}

		private void OnSimTick(object sender, SimRoot e)
		{
			if (IsWithinSightOfHumanPlayer(Mission.Game, DestinationShip.TargetShip, true))
			{
				Mission.Game.EventHub.Tick -= OnSimTick;
				Complete();
			}
		}

		private static bool IsWithinSightOfHumanPlayer(GameRoot game, Ship ship, bool deterministic)
		{
			// Sight by the team of any one human player is enough. With no human player indexes
			// the result is false.
			foreach (int playerIndex in game.HumanPlayersIndexes)
			{
				int team = game.GetPlayerState(playerIndex, deterministic).Team;
				if (ship.IsWithinSightOfTeam(team))
					return true;
			}

			return false;
		}

		private void OnDestShipKilled(object sender, EventArgs e)
		{
			// Unhooks the tick under the same condition that hooked it, then fails the objective
			// whatever its state.
			if (Completion == CompletionState.Inactive && DestinationShip.TargetShip != null)
				Mission.Game.EventHub.Tick -= OnSimTick;
			Fail();
		}

		protected override int GetTypeIntegrityHash()
		{
			return 23875235;
		}

		#endregion

		#region Ops

		#endregion

		#region Nested Types

		[
			ReflectiveSerialization(Explicit = true),
			SerialDerivedType(TypeName = "GotoShip"),
			TrackMultipleReferences,
			ReflectivePortableHashing(Explicit = true),
		]
		public new class Spawner : ObjectiveSpawner
		{
			[Serialize, PortableHash]
			public SpawnedObjectSearch DestinationShipTag;

			[Serialize(Optional = true), PortableHash]
			public SpawnedObjectSearch DestinationShipAreaTag;

			[Serialize(Optional = true), PortableHash]
			public bool GetTierFromTierField;

			protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand,
				SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
			{
				SimSpawner.SpawnedObject destShip = objects.FindObject(DestinationShipTag, loc, rand);
				// UniqueID!.Value throws if the found object has no ID. The target ship is bound
				// to the current sim's map node.
				ObjectiveTargetShip destination = new ObjectiveTargetShip(sim.Game, sim.MapNode.UniqueID, destShip.UniqueID!.Value);
				GotoShipObjective objective = new GotoShipObjective(destination);
				if (DestinationShipAreaTag != null)
					objective.POIDoodadID = objects.FindObject(DestinationShipAreaTag, loc, rand).UniqueID;

				if (GetTierFromTierField)
					objective.Tier = TierFieldSpawner.GetTier(sim, destShip.Location.Center);

				// Creation is always reported as valid.
				invalid = false;
				return objective;
			}
		}

		#endregion
	}
}
