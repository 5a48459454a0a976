/*
 * Defines a career mission objective to travel to one galaxy map node. The node is stored by its
 * unique ID and resolved through the map's node table on each use. Between RegisterEvents and
 * UnregisterEvents it listens for simulation switches and completes once the game's current node
 * is the target. It also marks ships whose FTL gate leads there as associated. The node's name
 * appears in the display line and string args, and focusing the line moves the camera to the node.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Events;
using Halfling.Gui.Components.Text;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions.Objectives
{
	[
		ReflectiveSerialization(Explicit = true),
		SerialDerivedType(TypeName = "GotoNode"),
	]
	internal class GotoNodeObjective : Objective
	{
		#region Data

		/// <summary>
		/// Only the ID is kept, and every lookup goes through game.Map.Nodes by this ID.
		/// </summary>
		[Serialize]
		public ObjectID MapNodeID { get; private set; }

		#endregion

		#region Public Static Methods



		#endregion

		#region Properties

		public override string ScriptTypeName => "GotoNode";

		#endregion

		#region Methods

		public GotoNodeObjective(MapNode mapNode)
		{
			if (mapNode == null)
				throw new ArgumentNullException("mapNode");

			this.MapNodeID = mapNode.UniqueID;
		}

		#region Serialization



		#endregion

		public override void GetIntegrityHash(IntegrityHash iHash)
		{
			base.GetIntegrityHash(iHash);
			MapNodeID.GetIntegrityHash(iHash);
		}

		public override Range<int>? GetTierRange(SimRoot curSim)
		{
			MapNode node = curSim.Game.Map.Nodes[MapNodeID];
			// Assumes career mode, because the direct cast throws when the game mode is anything
			// else.
			return ((CareerGameModeManager)curSim.Game.Mode).GetMapNodeData(node).TierRange;
		}

		public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
		{
			MapNode node = game.Map.Nodes[MapNodeID];
			lines.Add(new DisplayLine
			{
				Text = Strings.KeyStringFmt("Objectives/GotoNodeFmt", node.Name),
				State = Completion,
				CanFocus = CanFocusDisplayLine,
				OnFocused = OnDisplayLineFocused,
			});
		}

		public override MapNode GetFirstMapNode(GameRoot game)
		{
			return game.Map.Nodes[MapNodeID];
		}

		public override bool IsShipAssociated(MetaShip ship)
		{
			// A ship is associated only when it has an FTL gate whose destination is this node. A
			// missing gate or destination gives null, so the method returns false.
			MetaFtlGate? gate = MetaFtlGate.GetGate(ship);
			ObjectID? shipMapNodeID = gate?.DestinationNode?.UniqueID;
			ObjectID destMapNodeID = MapNodeID;
			return shipMapNodeID != null && shipMapNodeID == destMapNodeID;
		}

		public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
		{
			base.GetStringArgs(args, game);

			args["dest_node"] = game.Map.Nodes[MapNodeID].Name;
		}

		public override bool OverridePrereqs(GameRoot game)
		{
			if (base.OverridePrereqs(game))
				return true;
			// Standing on the target node already satisfies the prerequisites.
			return game.CurrentMapNode.UniqueID == MapNodeID;
		}

		private static bool CanFocusDisplayLine(GameRoot game)
		{
			return true;
		}

		private void OnDisplayLineFocused(GameRoot game)
		{
			game.Map.Nodes[MapNodeID].FocusCamera();
		}

		protected override void RegisterEvents(GameRoot game, bool isLoading)
		{
			game.SwitchedSimulation += OnSwitchedSimulation;
		}

		protected override void UnregisterEvents(GameRoot game)
		{
			game.SwitchedSimulation -= OnSwitchedSimulation;
		}

		private void OnSwitchedSimulation(object sender, EventArgs e)
		{
			// This check runs only after a simulation switch. Arriving at the node completes the
			// objective, but already being there at registration does not trigger it here.
			if (Mission.Game.CurrentMapNode.UniqueID == MapNodeID)
				Complete();
		}

		protected override int GetTypeIntegrityHash()
		{
			return 43275023;
		}

		#endregion

		#region Ops

		#endregion

		#region Nested Types

		#endregion
	}
}
